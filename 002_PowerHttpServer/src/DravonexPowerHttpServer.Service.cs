/*
 * Runs the service side of the server: a licence check, loading settings from the settings store
 * and an optional JSON config file, and the downlink queue. RunQueue sends items from a
 * priority-ordered snapshot of CurrentQueue over MQTT or the network-server connection, resends
 * them after a wait and removes them through CompleteItem. When an uplink arrives,
 * OnOnActivityChange marks the oldest sent item for that device as answered, and the next RunQueue
 * pass completes it. The queue list itself is read and changed under LockObj.
 */
using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration;
using System.Dynamic;
using System.IO;
using System.Linq;
using System.ServiceProcess;
using Newtonsoft.Json.Linq;
using PowerHttpServer.Properties;
using PowerHttpServer.Queue;

namespace PowerHttpServer
{
    /// <summary>
    ///     Служба DravonexApiServer: настройки, очередь Lora, события активности
    /// </summary>
    public partial class DravonexPowerHttpServer : ServiceBase
    {
        /// <summary>
        ///     Сообщение об отказе лицензии (то же, что в MainForm.Main_Load)
        /// </summary>
        public const string LicenceRefusal = "Модуль не зарегистрирован в ключе Энергоресурсов.";

        private BackgroundWorker queueWorker;
        private BackgroundWorker scheduleWorker;
        private BackgroundWorker _threadUplink;

        /// <summary>
        /// Kept static so LoadSettings can detach the previous handler before attaching again,
        /// which leaves at most one subscription after repeated loads.
        /// </summary>
        private static SettingsSavingEventHandler _savingHandler;

        /// <summary>
        ///     Запуск службы с параметрами командной строки (/url: /port: /dbid:)
        /// </summary>
        public DravonexPowerHttpServer(string url, int port, string dbId) : this()
        {
            // A null url keeps the earlier Url; a dbId that matches no database gives
            // FirstOrDefault's default for DbId.
            if (url != null) Url = url;
            Port = port;
            DbId = DBInfo.enumAvalDBs().FirstOrDefault(d => d.id == dbId);
        }

        /// <summary>
        ///     Строки таблицы профилей настроек (Use, profile, devaddr) в JSON; devaddr - групповой адрес профиля
        /// </summary>
        public static string DefaultProfiles
        {
            get => Settings.Default.MulticastDefaults;
            // Setting the JSON also applies each row's group address to the matching profile at
            // once.
            set
            {
                Settings.Default.MulticastDefaults = value;
                ApplyDefaultProfiles();
            }
        }

        private static void ApplyDefaultProfiles()
        {
            if (string.IsNullOrEmpty(Settings.Default.MulticastDefaults)) return;
            foreach (JObject row in JArray.Parse(Settings.Default.MulticastDefaults).OfType<JObject>())
            {
                // Rows match profiles by their ToString name. Unknown names are skipped, and a row
                // without devaddr sets an empty address; for example,
                // {"profile":"P","devaddr":"0A"} sets P's DefaultGroupDevAddr to "0A".
                ProfileDevice prof = profiles.FirstOrDefault(p => p.profile.ToString() == (string) row["profile"]);
                if (prof != null) prof.DefaultGroupDevAddr = (string) row["devaddr"] ?? "";
            }
        }

        /// <summary>
        ///     Проверка ключа: компонент 2910 или ключ без ограничений. null - лицензия есть
        /// </summary>
        public static string CheckLicence()
        {
            // The refusal text is returned only when component 2910 is absent and the key also has
            // limits; either condition alone grants the licence.
            var info = new MSSQLDrvDotNet.PowerDistributeInfo();
            MSSQLDrvDotNet.SoftSupportComponents comp = info.Key.IncludedCompsByID(2910);
            return comp == null && info.Key.NoSoftLimit == false ? LicenceRefusal : null;
        }

        protected override void OnStart(string[] args)
        {
            string refusal = CheckLicence();
            if (refusal != null)
            {
                // Throwing with a non-zero exit code stops startup before any settings are loaded.
                ExitCode = 1;
                throw new InvalidOperationException(refusal);
            }

            LoadSettings();
            Start();
        }

        protected override void OnStop()
        {
            Stoping();
            Settings.Default.Save();
        }

        /// <summary>
        ///     Заполнение настроек сервера из Settings и config.cfg, подписка на сохранение настроек
        /// </summary>
        public void LoadSettings()
        {
            Settings s = Settings.Default;
            Url = s.Url;
            Port = s.Port;
            if (!string.IsNullOrEmpty(s.DBId))
                DbId = DBInfo.enumAvalDBs().FirstOrDefault(d => d.id == s.DBId);
            DBLogin = s.DBLogin;
            DBPass = s.DBPass;
            WanProtokol = (LoraWanProtokol) s.WanProtokol;
            WanLogin = s.WanLogin;
            WanPass = s.WanPass;
            WanConnect = s.WanConnect;
            MqttTopic = s.MqttTopic;
            SmartReporterPath = s.SmartReporter;
            DefinitionStartValueId = s.DefinitionStartValueId;
            NoCrc = s.NoCrc;
            // The value is a semicolon list of integers: "3;;7" gives [3, 7], and a non-numeric
            // entry throws FormatException.
            TwitchGroups = (s.TwitchGroups ?? "").Split(new[] {';'}, StringSplitOptions.RemoveEmptyEntries)
                .Select(int.Parse).ToList();
            TimeQueueFrom = s.TimeQueueFrom;
            TimeQueueTo = s.TimeQueueTo;
            WaitResponce = s.WaitResponce;
            WanCounts = s.WanCounts;
            UseLightness = s.UseLightness;
            UseMulticastDevice = s.UseMulticastDevice;
            UseMulticastLightness = s.UseMulticastLightness;
            LightnessInterval = s.LightnessInterval;
            LightnessWait = s.LightnessWait;
            LightnessTwice = s.LightnessTwice;

            LoadIgnoreProfiles();
            LoadLightnessDimming();
            ApplyDefaultProfiles();

            // то, что хранится только в config.cfg
            LightnessMAC = new Dictionary<string, List<string>>();
            // Both maps are rebuilt on every load; without config.cfg they stay empty and the
            // three config flags keep their earlier values.
            MotionMAC = new Dictionary<string, List<object>>();
            string cfgFile = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData),
                "Northbridge Labs", "APIServer", "config.cfg");
            if (File.Exists(cfgFile))
            {
                // Missing flags read as false. Each entry maps sensor address "ls" to its "macs",
                // a later duplicate address overwrites an earlier one, and motion MACs are kept as
                // dynamic objects.
                JObject cfg = JObject.Parse(File.ReadAllText(cfgFile));
                UseLightnessBS = (bool?) cfg["UseLightnessBS"] ?? false;
                UseMotionSens = (bool?) cfg["UseMotionSens"] ?? false;
                CRCRequest = (bool?) cfg["crc_request"] ?? false;
                foreach (JObject ls in (cfg["LightnessMAC"] as JArray ?? new JArray()).OfType<JObject>())
                    LightnessMAC[(string) ls["ls"]] = ls["macs"].ToObject<List<string>>();
                foreach (JObject ms in (cfg["MotionMAC"] as JArray ?? new JArray()).OfType<JObject>())
                    MotionMAC[(string) ms["ls"]] = ms["macs"].Select(m => (object) m.ToObject<ExpandoObject>()).ToList();
            }

            if (_savingHandler != null) s.SettingsSaving -= _savingHandler;
            _savingHandler = Default_SettingsSaving;
            s.SettingsSaving += _savingHandler;
        }

        /// <summary>
        ///     Отправка очереди: элементы по приоритету уходят через MQTT (если задан топик) или
        ///     Lora-сервер; без ответа за WaitResponse сек. повторяются до WanCounts раз
        /// </summary>
        private void RunQueue(BackgroundWorker work)
        {
            // A snapshot taken under the lock lets the sends below run without holding LockObj.
            QueueItem[] items;
            lock (LockObj)
                items = CurrentQueue.OrderByDescending(q => q.Priority).ToArray();

            foreach (QueueItem item in items)
            {
                IDigestAuthFixer lora = digest;
                // The connection is re-read for each item; cancellation or a missing connection
                // ends the pass and leaves the remaining items for the next one.
                if (work.CancellationPending || lora == null) return;

                if (item.ResponseContent != null)
                {
                    CompleteItem(item, true);
                    continue;
                }

                if (item.RequestTime.HasValue)
                {
                    // A sent item waits the larger of WaitResponse and WaitNextRequest seconds. It
                    // is then resent, or failed once Requsts reaches WanCounts (at least 1):
                    // WanCounts 3 with waits of 30 and 10 sends at 0, 30 and 60 s and fails at 90
                    // s.
                    if (DateTime.Now < item.RequestTime.Value.AddSeconds(Math.Max(item.WaitResponse, item.WaitNextRequest)))
                        continue;
                    if (item.Requsts >= Math.Max((int) WanCounts, 1))
                    {
                        CompleteItem(item, false);
                        continue;
                    }
                }

                // A set MQTT topic replaces the server connection; the attempt is counted and
                // timed even when sending fails.
                bool sent = string.IsNullOrEmpty(MqttTopic) ? lora.SendMessage(item) : MqttPublish(item);
                item.Requsts++;
                item.RequestTime = DateTime.Now;
                // Direction 1 keeps OnOnActivityChange from taking this as an answer. Afterwards a
                // one-off item completes with the send result, while a multicast item completes
                // only when sent, so a failed multicast is retried.
                OnOnActivityChange(new ActivityEventArgs(item.RequestTime.Value, item.DevAddr, item.Port, item.Profile,
                    item.RequestData, 0, 1, !sent));

                // ответа на multicast и разовую отправку не ждём
                if (item.once || item.IsMulticast && sent)
                    CompleteItem(item, sent);
                else
                    OnOnQueueChange(EventArgs.Empty);
            }
        }

        private void CompleteItem(QueueItem item, bool success)
        {
            // Removing the item and queueing its Send_on_end follow-up share one lock; the
            // follow-up is queued only on success.
            lock (LockObj)
            {
                CurrentQueue.Remove(item);
                if (success && item.Send_on_end != null)
                    CurrentQueue.Add(item.Send_on_end);
            }

            if (!success)
                OnOnActivityChange(new ActivityEventArgs(DateTime.Now, item.DevAddr, item.Port, item.Profile,
                    "Нет ответа: " + item.RequestData, 0, 1, true));
            OnOnQueueChange(EventArgs.Empty);
        }

        /// <summary>
        ///     Начало суток очереди (TimeQueueFrom): временные элементы удаляются, подключение к
        ///     Lora-серверу устанавливается заново
        /// </summary>
        private void ResetLoraConnectors()
        {
            // Only Nonvolatile items survive the reset.
            lock (LockObj)
                CurrentQueue.RemoveAll(q => !q.Nonvolatile);

            IDigestAuthFixer lora = digest;
            // A failed re-init is only logged, together with the connection's error.
            if (lora != null && !lora.Init(WanConnect, WanLogin, WanPass))
                AddLog("Lora-сервер - нет подключения: " + lora.Error);
            OnOnQueueChange(EventArgs.Empty);
        }

        /// <summary>
        ///     Сгенерировать событие OnActivityChange; принятый пакет (Dir 0) от устройства - ответ
        ///     на первый отправленный ему элемент очереди
        /// </summary>
        public virtual void OnOnActivityChange(ActivityEventArgs e)
        {
            // Only error-free incoming packets with an address count. The earliest sent,
            // unanswered item for that address (compared case-insensitively) gets the data. Null
            // data becomes an empty string, so RunQueue still sees a response and completes the
            // item.
            if (e.Dir == 0 && !e.Error && !string.IsNullOrEmpty(e.DevAddr))
                lock (LockObj)
                {
                    QueueItem item = CurrentQueue
                        .Where(q => q.RequestTime.HasValue && q.ResponseContent == null &&
                                    string.Equals(q.DevAddr, e.DevAddr, StringComparison.OrdinalIgnoreCase))
                        .OrderBy(q => q.RequestTime).FirstOrDefault();
                    if (item != null) item.ResponseContent = e.Data ?? "";
                }

            // Subscribers are notified after the queue update, outside the lock.
            OnActivityChange?.Invoke(this, e);
        }
    }
}
