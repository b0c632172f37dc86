using System.Linq;
using PowerExt;

namespace PowerHttpServer.Controllers
{
    public partial class SmartSocketsController
    {
        /// <summary>
        /// Действующее (последнее по дате) расписание группы устройства; null - нет группы или расписания.
        /// </summary>
        private schedules ReadSchedule(acc_RealDevice device)
        {
            return device.group == null ? null : device.group.schedulesCollection.OrderByDescending(s => s.date).FirstOrDefault();
        }
    }
}
