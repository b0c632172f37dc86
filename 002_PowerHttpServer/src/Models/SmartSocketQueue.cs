using System;
using System.Linq;
using PowerHttpServer.Queue;

namespace PowerHttpServer.Models
{
    public partial class SmartSocketModel
    {
        /// <summary>
        /// Отправка очереди команд розеток на Lora-сервер. Команда остается в очереди, пока не
        /// придет ответ устройства (обработчик uplink записывает его в ResponseContent отправленной
        /// команды) или не выйдет время ожидания; групповые команды ответа не ждут.
        /// </summary>
        static void SendQueue()
        {
            while (true)
            {
                QueueItem item;
                lock (queue)
                {
                    if (queue.Count == 0)
                        return;
                    item = queue[0];
                }
                item.RequestTime = DateTime.Now;
                item.Requsts++;
                var sent = DravonexPowerHttpServer.digest != null &&
                    DravonexPowerHttpServer.digest.SendMessage(item);
                DravonexPowerHttpServer.This?.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, item.DevAddr, item.Port, item.Profile,
                    item.RequestData, 0, 1, !sent));
                if (sent && item.Port == 3)
                {
                    var end = item.RequestTime.Value.AddSeconds(item.WaitResponse > 0 ? item.WaitResponse : 30);
                    while (DateTime.Now < end)
                    {
                        if (item.ResponseContent != null)
                            break;
                        System.Threading.Thread.Sleep(100);
                    }
                }
                lock (queue)
                    queue.Remove(item);
            }
        }
    }
}
