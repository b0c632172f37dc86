/*
 * Hosts a self-hosted Web API service that uses a power-resources database and a LoRaWAN network
 * server, and keeps its configuration in static properties. Most setters write straight into
 * Settings.Default, and Default_SettingsSaving mirrors those values into a JSON file. Start
 * connects to the database, seeds default accounts, picks an IDigestAuthFixer for the configured
 * WAN protocol, starts the HTTP host and an optional uplink listener, then starts the queue
 * worker, the dimming timer and the scheduler worker in that order. Stoping undoes this and clears
 * the static connection state. Static callbacks such as the dimming timer reach the instance only
 * through the static This, which the constructor sets.
 */
using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.ComponentModel;
using System.Diagnostics;
using System.Diagnostics.CodeAnalysis;
using System.IO;
using System.Linq;
using System.Linq.Expressions;
using System.Net;
using System.Net.Http;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Http;
using System.Web.Http.ExceptionHandling;
using System.Windows.Forms;
using DevExpress.Xpo;
using DevExpress.Xpo.DB;
using MqttLib;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using PowerExt;
using PowerHttpServer.Controllers;
using PowerHttpServer.Models;
using PowerHttpServer.Properties;
using PowerHttpServer.Scheduler;
using Unity;
using Schedule = PowerHttpServer.Scheduler.Schedule;

namespace PowerHttpServer
{
    public partial class DravonexPowerHttpServer
    {
        internal static ConcurrentDictionary<long, LogData> ActionsLogs;

        internal static ConcurrentDictionary<int, int> ActiveDevList;
        /// <summary>
        ///     Тип обновлятора
        /// </summary>
        public static Type Updater = null;
        /// <summary>
        /// Holds only a URI scheme, "http" or "https", never a full address, because the Url setter
        /// reduces every value to one of these two.
        /// </summary>
        private static string url="";
        private static int port=80;

        /// <summary>
        /// Creates both workers and all lock objects before reading settings, because the Url
        /// setter and later Start calls depend on them. This is assigned last, so static timer
        /// callbacks see a fully built instance.
        /// </summary>
        public DravonexPowerHttpServer()
        {
            queueWorker = new BackgroundWorker();
            scheduleWorker = new BackgroundWorker();
            LockStg = new object();
            LockObj = new object();
            LockWan = new object();
            streamLock = new object();
            Lock4Answer = new object();
            components = null;

            ///Инициализация компонентов
            InitializeComponent();

            // Чтение Url и порта прослушивания
            Url = Settings.Default.Url;

            _twitch = new List<int>();
            MulticastControllers = new Dictionary<string, List<string>>();

            ///создание потоков для обработки очереди запросов
            queueWorker.DoWork += queueWorker_DoWork;
            // Cancellation must be enabled, otherwise the CancelAsync calls in StopQueue and
            // Stoping throw InvalidOperationException.
            queueWorker.WorkerSupportsCancellation = true;

            scheduleWorker.DoWork += ScheduleWorkerOnDoWork;
            scheduleWorker.WorkerSupportsCancellation = true;

            IsWorking = false;
            // Static code such as DoDimmingTimer raises instance events through This, so only the
            // most recently built instance receives them.
            This = this;
        }

        /// <summary>
        /// Chosen in Start from WanProtokol and cleared in Stoping. The queue worker exits at once
        /// while it is null.
        /// </summary>
        public static IDigestAuthFixer digest { get; set; }

        public static string Url
        {
            get { return url; }
            set
            {
                // Any value that starts with "https" in any letter case becomes "https", and
                // everything else becomes "http". A null value throws NullReferenceException from
                // ToLower before anything is stored.
                if (!value.ToLower().StartsWith("https")) url = "http"; else url = "https";

                Settings.Default.Url = url;
            }
        }

        /// <summary>
        ///     Порт httpListener
        /// </summary>
        public static int Port
        {
            get { return port; }
            // The field keeps the full int, but the setting is a ushort, so the cast keeps only
            // the low 16 bits: 70000 is stored as 4464 while Port still returns 70000.
            set
            {
                port = value;
                Settings.Default.Port = (ushort) port;
            }
        }

        private static DBInfo _dbId;

        /// <summary>
        ///     № БД
        /// </summary>
        public static DBInfo DbId
        {
            get { return _dbId; }
            set
            {
                // Setting null clears the field but leaves Settings.Default.DBId unchanged, so the
                // previous database id survives in the saved settings.
                _dbId = value;
                if (value != null) Settings.Default.DBId = _dbId.id;
            }
        }

        private static List<AuthUser> _sessionsList = new List<AuthUser>();

        public bool IsWorking { get; set; }

        /// <summary>
        ///     Таблица сессий пользователей
        /// </summary>
        public static List<AuthUser> SessionsList
        {
            get { return _sessionsList; }
            set { _sessionsList = value; }
        }

        /// <summary>
        ///     идентификатор базы данных Xpo
        /// </summary>
        public static IDataLayer Powerdb { get; set; }

        /// <summary>
        ///     идентификатор хранилища
        /// </summary>
        public static StorageNetExt Stg { get; set; }

        /// <summary>
        ///     Обработчик внешней очереди
        /// </summary>
        public event EventHandler<EventArgs> OnQueueChange;

        /// <summary>
        ///     Событие смены активности(записи или чтения данных)
        /// </summary>
        public event EventHandler<ActivityEventArgs> OnActivityChange;

        private static string _dbLogin = "";
        private static string _dbPass = "";

        private static LoraWanProtokol _wanProtokol = LoraWanProtokol.None;

        public static string DBLogin
        {
            get { return _dbLogin; }
            set
            {
                // The field may hold null, while the setting gets an empty string in its place.
                // DBPass below follows the same rule.
                _dbLogin = value;
                Settings.Default.DBLogin = value ?? "";
            }
        }

        public static string DBPass
        {
            get { return _dbPass; }
            set
            {
                _dbPass = value;
                Settings.Default.DBPass = value ?? "";
            }
        }

        public static LoraWanProtokol WanProtokol
        {
            get => _wanProtokol;
            set
            {
                _wanProtokol = value;
                // The enum is stored as a byte, so its underlying value must fit in 0..255 to
                // round-trip.
                Settings.Default.WanProtokol = (byte) _wanProtokol;
            }
        }

        private static string _wanLogin = "";

        public static string WanLogin
        {
            get => _wanLogin;
            set
            {
                _wanLogin = value;
                Settings.Default.WanLogin = _wanLogin;
            }
        }

        private static string _wanPass = "";

        public static string WanPass
        {
            get => _wanPass;
            set
            {
                _wanPass = value;
                Settings.Default.WanPass = _wanPass;
            }
        }

        private static string _wanConnect = "";

        public static string WanConnect
        {
            get => _wanConnect;
            set
            {
                _wanConnect = value;
                Settings.Default.WanConnect = _wanConnect;
            }
        }

        private static string _mqttTopic;

        /// <summary>
        ///     Топик отправки сообщений из поставленных на отправку
        /// </summary>
        public static string MqttTopic
        {
            get => _mqttTopic;
            set
            {
                _mqttTopic = value;
                Settings.Default.MqttTopic = _mqttTopic;
            }
        }

        private static string _smartReporter;

        public static string SmartReporterPath
        {
            get => _smartReporter;
            set
            {
                _smartReporter = value;
                Settings.Default.SmartReporter = _smartReporter;
            }
        }

        public static int DefinitionStartValueId
        {
            get => _definitionStartValueId;
            set
            {
                _definitionStartValueId = value;
                Settings.Default.DefinitionStartValueId = _definitionStartValueId;
            }
        }

        public static bool NoCrc
        {
            get => _NoCrc;
            // Only code in this assembly can change the flag. Each change is also written to
            // Settings.Default.NoCrc.
            internal set
            {
                _NoCrc = value;
                Settings.Default.NoCrc = _NoCrc;
            }
        }

        /// <summary>
        ///     Группы в которые решрешен twitch на матрице
        /// </summary>
        public static List<int> TwitchGroups
        {
            get => _twitch;
            set
            {
                _twitch = value;
                // Stores the list as semicolon-separated text, so [3, 7] becomes "3;7". Assigning
                // null throws inside Select, after the field has already been set to null.
                Settings.Default.TwitchGroups = string.Join(";", value.Select(v => v.ToString()).ToArray());
            }
        }

        /// <summary>
        ///     Проверка CRC запросов между сервером и LoraWAN
        /// </summary>
        public static bool CRCRequest
        {
            get => crc_request;
            set => crc_request = value;
        }


        /// <summary>
        ///     Текущая очередь Lora
        /// </summary>
        public static Queue.Queue CurrentQueue { get; set; } = new Queue.Queue();

        /// <summary>
        /// The default, midnight of year 1, makes TimeQueueFrom and TimeQueueTo equal until
        /// settings load. The code here uses only the TimeOfDay part of either value.
        /// </summary>
        private static DateTime _timeQueueFrom = new DateTime(1, 1, 1);

        /// <summary>
        ///     время с которого формируется очередь
        /// </summary>
        public static DateTime TimeQueueFrom
        {
            get => _timeQueueFrom;
            set
            {
                _timeQueueFrom = value;
                Settings.Default.TimeQueueFrom = _timeQueueFrom;
            }
        }

        private static DateTime _timeQueueTo = new DateTime(1, 1, 1);

        /// <summary>
        ///     Время по которое формируется очередь
        /// </summary>
        public static DateTime TimeQueueTo
        {
            get => _timeQueueTo;
            set
            {
                _timeQueueTo = value;
                Settings.Default.TimeQueueTo = _timeQueueTo;
            }
        }

        private static ushort _waitResponce = 0;

        /// <summary>
        ///     Время ожидания между шагами итераций
        /// </summary>
        public static ushort WaitResponce
        {
            get => _waitResponce;
            set
            {
                _waitResponce = value;
                Settings.Default.WaitResponce = _waitResponce;
            }
        }

        private static ushort _wanCounts = 0;

        /// <summary>
        ///     Количество попыток обращения
        /// </summary>
        public static ushort WanCounts
        {
            get => _wanCounts;
            set
            {
                _wanCounts = value;
                Settings.Default.WanCounts = _wanCounts;
            }
        }

        /// <summary>
        /// Set to true by ScheduleWorkerOnDoWork while its polling loop runs, and back to false
        /// when the loop ends or fails.
        /// </summary>
        public static bool scheduleIsWork { get; set; }

        /// <summary>
        ///     Использование диммирования
        /// </summary>
        public static bool UseLightness
        {
            get => _useLightness;
            set
            {
                _useLightness = value;
                Settings.Default.UseLightness = _useLightness;
            }
        }

        /// <summary>
        ///     Использовать multicast для передачи диммирования
        /// </summary>
        public static bool UseMulticastDevice
        {
            get => _usemulicastdevice;
            set
            {
                _usemulicastdevice = value;
                Settings.Default.UseMulticastDevice = _usemulicastdevice;
            }
        }

        private static bool _useLightness = false;
        private static bool _useMulticastLightness = false;
        private static TcpListener _listener;
        private IDisposable server;

        /// <summary>
        ///     Использовать multicast для передачи диммирования
        /// </summary>
        public static bool UseMulticastLightness
        {
            get => _useMulticastLightness;
            set
            {
                _useMulticastLightness = value;
                Settings.Default.UseMulticastLightness = _useMulticastLightness;
            }
        }

        private static int _lightnessInterval;

        /// <summary>
        ///     Интервал диммирования (в течение которого контроллер исключает диммирований при
        ///     использовании датчика движения)
        /// </summary>
        public static int LightnessInterval
        {
            get => _lightnessInterval;
            set
            {
                _lightnessInterval = value;
                // Stored as short, so values above 32767 do not round-trip. The same applies to
                // LightnessWait below.
                Settings.Default.LightnessInterval = (short) _lightnessInterval;
            }
        }

        private static int _lightnessWait;

        /// <summary>
        ///     Диммирование распостраняется в LightnessWait минут после вкл. фонаря
        /// </summary>
        public static int LightnessWait
        {
            get => _lightnessWait;
            set
            {
                _lightnessWait = value;
                Settings.Default.LightnessWait = (short) _lightnessWait;
            }
        }

        private static bool _lightnessTwice = false;

        /// <summary>
        ///     Диммирование распостраняется как до, так и после таймера
        /// </summary>
        public static bool LightnessTwice
        {
            get => _lightnessTwice;
            set
            {
                _lightnessTwice = value;
                Settings.Default.LightnessTwice = _lightnessTwice;
            }
        }

        /// <summary>
        ///     Сохранение игнорящихся режимов
        /// </summary>
        public static void SaveIgnoreProfiles()
        {
            // Serializes the current IgnoreProfiles list to JSON. LoadIgnoreProfiles reads the
            // same text back.
            Settings.Default.IgnoreProfiles = JsonConvert.SerializeObject(IgnoreProfiles);
        }

        /// <summary>
        ///     Загрузка игнорящихся режимов
        /// </summary>
        public static void LoadIgnoreProfiles()
        {
            // A missing or empty setting gives an empty list rather than null, so callers can
            // enumerate the result without a null check.
            if (string.IsNullOrEmpty(Settings.Default.IgnoreProfiles))
                IgnoreProfiles = new List<LoraProfiles>();
            else
                IgnoreProfiles =
                    JsonConvert.DeserializeObject<List<LoraProfiles>>(Settings.Default.IgnoreProfiles);
        }

        /// <summary>
        ///     Сохранение коэфициентов диммирования
        /// </summary>
        public static void SaveLightnessDimming()
        {
            Settings.Default.LightnessDimming = JsonConvert.SerializeObject(SetLightnessDimming);
            // MulticastControllers is written only when it has at least one entry, so an empty
            // dictionary leaves the previously stored setting as it was.
            if (MulticastControllers.Values.Any())
                Settings.Default.MulticastControllers = JsonConvert.SerializeObject(MulticastControllers);
        }

        /// <summary>
        ///     Загрузка коэфициентов диммирования
        /// </summary>
        public static void LoadLightnessDimming()
        {
            // An empty setting gives a zero-length array, and the dimming code then has no
            // corrections to apply.
            if (string.IsNullOrEmpty(Settings.Default.LightnessDimming))
                SetLightnessDimming = new LightnessDimming[0];
            else
                SetLightnessDimming = JsonConvert.DeserializeObject<LightnessDimming[]>(
                    Settings.Default.LightnessDimming);
            // MulticastControllers is rebuilt the same way. An empty setting gives an empty
            // dictionary, which DoDimmingTimer treats as "no multicast group has members".
            if (string.IsNullOrEmpty(Settings.Default.MulticastControllers))
                MulticastControllers = new Dictionary<string, List<string>>();
            else
                MulticastControllers =
                    JsonConvert.DeserializeObject<Dictionary<string, List<string>>>(
                        Settings.Default.MulticastControllers);
        }

        public static bool UseLightnessBS
        {
            get => _UseLightnessBS;
            set => _UseLightnessBS = value;
        }

        public static Dictionary<string, List<string>> LightnessMAC
        {
            get => _LightnessMAC;
            set => _LightnessMAC = value;
        }

        public static bool UseMotionSens
        {
            get => _UseMotionSens;
            set => _UseMotionSens = value;
        }

        public static Dictionary<string, List<object>> MotionMAC { get; set; }

        public static StreamWriter log_stream { get; set; }
        public static Dictionary<string, List<string>> MulticastControllers { get; set; }

        /// <summary>
        /// Runs when Settings.Default is saved and writes the same values as one-line JSON to
        /// config.cfg under the common application-data folder. The directory is created first, so
        /// File.WriteAllText cannot fail on a missing path.
        /// </summary>
        private void Default_SettingsSaving(object sender, CancelEventArgs e)
        {
            string appData = Environment.GetFolderPath(Environment.SpecialFolder.CommonApplicationData);
            if (!Directory.Exists(Path.Combine(appData, "Northbridge Labs", "APIServer")))
                Directory.CreateDirectory(Path.Combine(appData, "Northbridge Labs", "APIServer"));

            // Each key comes from the property getters rather than from Settings.Default, so the
            // file reflects the in-memory values at save time. A null DbId writes a JSON null for
            // DBId.
            var cfg = new JObject
            {
                {"Url", Url},
                {"Port", Port},
                {"DBId", DbId?.id},
                {"DBLogin", DBLogin},
                {"DBPass", DBPass},
                {"WanConnect", WanConnect},
                {"WanLogin", WanLogin},
                {"WanPass", WanPass},
                {"WanProtokol", (int) WanProtokol},
                {"TimeQueueFrom", TimeQueueFrom},
                {"TimeQueueTo", TimeQueueTo},
                {"WaitResponce", WaitResponce},
                {"WanCounts", WanCounts},
                {"MqttTopic", MqttTopic},
                {"MulticastDefaults", (JToken) Settings.Default.MulticastDefaults},
                {"UseLightness", UseLightness},
                {"UseMulticastDevice", UseMulticastDevice},
                {"UseMulticastLightness", UseMulticastLightness},
                {"LightnessInterval", LightnessInterval},
                {"LightnessWait", LightnessWait},
                {"LightnessTwice", LightnessTwice},
                {"UseLightnessBS", UseLightnessBS},
                {"LightnessMAC", (JToken) Utils.GetLightSensorMac(LightnessMAC)},
                {"UseMotionSens", UseMotionSens},
                {"MotionMAC", (JToken) Utils.GetMotionSensor(MotionMAC)},
                {"SmartReporter", SmartReporterPath},
                {"DefinitionStartValueId", DefinitionStartValueId},
                {"NoCrc", NoCrc},
                {"crc_request", CRCRequest},
                {"TwitchGroups", new JArray(TwitchGroups.ToArray())}
            };
            // The ignore profiles and dimming corrections are added to cfg by these helpers before
            // the write, so they end up in the same file.
            Utils.JSaveIgnoreProfiles(cfg);
            Utils.JSaveLightnessDimming(cfg);
            // Formatting.None writes the whole configuration on a single line, replacing any
            // earlier file.
            File.WriteAllText(Path.Combine(appData, "Northbridge Labs", "APIServer", "config.cfg"),
                cfg.ToString(Formatting.None));
        }

        /// <summary>
        ///     Предопределённые профили LoraWAN контроллеров
        /// </summary>
        public static readonly ProfileDevice[] profiles = new ProfileDevice[]
        {
            new ProfileDevice(LoraProfiles.ixlavia_nema_v2, "{199149C1-09AE-4D68-B72C-C3929B08E3BF}"),
            new ProfileDevice(LoraProfiles.ixlavia_nema, "{199149C1-09AE-4D68-B72C-C3929B08E3BF}"),
            new ProfileDevice(LoraProfiles.pulse_lr_as, "{000F1790-6068-4294-B32E-06FC9550CA11}"),
            new ProfileDevice(LoraProfiles.pulse_counter, "{000F1790-6068-4294-B32E-06FC9550CA11}"),
            new ProfileDevice(LoraProfiles.uart_comm_ee1, "{00B09D69-DF63-4BED-933B-06BCA43B6D43}"),
            new ProfileDevice(LoraProfiles.ixlavia_cml, "{BF56CAB0-9867-4CB4-AF0A-3A22A2A45DFA}"),
            new ProfileDevice(LoraProfiles.uart_comm_ttr, "{8264D043-5F1F-4881-88E8-16B762D82E92}"),
            new ProfileDevice(LoraProfiles.uart_comm_elf, "{FD49E6A8-A4A0-4677-876D-3FEA99BA8EDB}"),
            new ProfileDevice(LoraProfiles.uart_comm_vte, "{21CD5D3F-0BD2-4591-8727-5564AD4183CB}"),
            new ProfileDevice(LoraProfiles.bs, "{0F020AA0-8292-4DEE-9C4E-F148EC1DCD87}"),
            new ProfileDevice(LoraProfiles.uart_comm_neva, "{A5F9CF14-035A-457E-9C4D-2EC0D5D16C33}"),
            new ProfileDevice(LoraProfiles.mfca, "{69015AAB-D6FC-49B1-9136-322F30C7CD63}"),
            new ProfileDevice(LoraProfiles.smart_socket, "{04058D73-AACD-4912-B726-1B9436534C7D}"),
            new ProfileDevice(LoraProfiles.pulse_stk, "{2023666B-9529-46E5-949B-EA884A0EEF50}"),
            new ProfileDevice(LoraProfiles.pulse_tub4, "{F5EF0E2E-ADE1-4217-8B77-70CEC7F4E6C3}"),
            new ProfileDevice(LoraProfiles.wristband, "{0341FD43-5FB0-44AF-905A-BD736CF17F50}"),
            new ProfileDevice(LoraProfiles.lartech_counter, "{B74E2AA4-3237-49A3-949F-FB99C9155A55}")
        };

        /// <summary>
        ///     Регистры умной розетки (только РЧ модели)
        /// </summary>
        public static readonly Registers smartRegisters = new Registers
        {
            new Register(0, 4, 4, 1, "0000", false, false, true),
            new Register(2, 2, 4, 1, "0002", false, false, true),
            new Register(4, 1, 4, 0.001, "0000", false, false, true),
            new Register(6, -1, 4, 0.001, "0000", false, false, true),
            new Register(8, 0, 4, 1, "0000", false, false, true),
            new Register(10, 3, 2, 0.0625, "0000", false, false, true),
            new Register(11, -1, 2, 1, "0000", false, false, true)
        };

        /// <summary>
        /// Register table used for one kind of metering device. Entries give the numeric layout
        /// passed to the Register constructor, and their meaning is defined by Register.
        /// </summary>
        public static readonly Registers ElfMRegisters = new Registers
        {
            new Register(0, -1, 4, 1, "0000", false, true, true),
            new Register(2, 11, 2, 1, "0002", false, false, true),
            new Register(3, 0, 4, 0.0000001, "0003", false, false, true),
            new Register(5, 1, 4, 0.001, "0005", false, false, true),
            new Register(7, 2, 4, 0.001, "0007", false, false, true),
            new Register(9, 3, 4, 0.001, "0009", false, false, true),
            new Register(11, 4, 4, 0.001, "000B", false, false, true),
            new Register(13, 5, 4, 0.001, "000D", false, false, true),
            new Register(15, 6, 2, 0.001, "000F", false, false, true),
            new Register(16, 7, 2, 100, "0010", false, false, true),
            new Register(17, 8, 2, 0.1, "0011", false, false, true),
            new Register(18, 9, 2, 0.1, "0012", false, false, true),
            new Register(19, 10, 4, 1, "0013", false, false, true),
            new Register(21, 12, 4, 1, "0015", false, false, true),
            new Register(23, 13, 4, 1, "0017", false, false, true)
        };

        /// <summary>
        ///     Значения для заполнения при регистре -1
        /// </summary>
        public static readonly int[] ElfMDefaultRegistrs =
        {
            0, 3, 5, 17, 18, 15, 21, 7, 9, 11,
            13
        };


        /// <summary>
        /// Register table for the mfca profile. Every first argument in MFCADefaultRegisters below
        /// appears as a first argument here.
        /// </summary>
        public static readonly Registers MFCA = new Registers
        {
            new Register(0, 0, 4, 1, "", false, false, false),
            new Register(4, 1, 2, 1, "", false, false, false),
            new Register(6, 2, 2, 1, "", false, false, false),
            new Register(8, 3, 2, 1, "", false, false, false),
            new Register(10, 4, 2, 1, "", false, false, false),
            new Register(12, 5, 2, 0.001, "", false, false, false),
            new Register(14, 6, 2, 0.01, "", true, false, false),
            new Register(16, 7, 2, 1, "", false, false, false),
            new Register(18, 8, 2, 1, "", false, false, false),
            new Register(20, 9, 2, 1, "", false, false, false),
            new Register(22, 10, 2, 1, "", false, false, false),
            new Register(24, 11, 4, 1, "", false, false, false),
            new Register(28, 12, 4, 1, "", false, false, false)
        };

        /// <summary>
        /// Each value matches the first argument of an entry in MFCA, and all thirteen entries are
        /// listed.
        /// </summary>
        public static readonly int[] MFCADefaultRegisters =
        {
            0, 4, 6, 8, 10, 12, 14, 16, 18, 20, 22,
            24, 28
        };

        /// <summary>
        ///     Регистры Новы
        /// </summary>
        public static readonly Registers Neva3Registers = new Registers
        {
            new Register(0, -1, 4, 1, "", false, false, false),
            new Register(2, 0, 4, 1, "", false, false, true),
            new Register(4, 0, 4, 1, "", false, false, true),
            new Register(6, 1, 4, 0.001, "", false, false, true),
            new Register(8, 2, 4, 0.001, "", false, false, true),
            new Register(10, 3, 4, 0.001, "", false, false, true),
            new Register(12, 4, 4, 0.001, "", false, false, true),
            new Register(14, 5, 4, 0.001, "", false, false, true),
            new Register(16, 28, 4, 0.0001, "", false, false, true),
            new Register(18, 29, 4, 0.0001, "", false, false, true),
            new Register(20, 30, 4, 0.0001, "", false, false, true),
            new Register(22, 31, 2, 0.01, "", false, false, true),
            new Register(23, 32, 2, 0.01, "", false, false, true),
            new Register(24, 33, 2, 0.01, "", false, false, true),
            new Register(25, 43, 2, 1, "", false, false, true)
        };

        /// <summary>
        /// Each value matches the first argument of an entry in Neva3Registers. The entries whose
        /// first argument is 4, 12 or 14 are not listed.
        /// </summary>
        public static readonly int[] Neva3DefaultRegistrs =
        {
            0, 2, 6, 8, 10, 16, 18, 20, 22,
            23, 24, 25
        };

        /// <summary>
        /// Register table whose fifth arguments are four-digit hexadecimal strings.
        /// SmartOnDefaultRegistrs below picks ten of its entries by first argument.
        /// </summary>
        public static readonly Registers SmartOnRegisters = new Registers
        {
            new Register(0, 0, 2, 0.01, "0100", false, false, true),
            new Register(2, 1, 2, 0.001, "0101", false, false, true),
            new Register(4, 2, 2, 0.001, "0102", false, false, true),
            new Register(6, 3, 2, 0.01, "0103", false, false, true),
            new Register(8, 4, 2, 0.001, "0104", false, false, true),
            new Register(10, 5, 2, 0.001, "0105", true, false, true),
            new Register(12, 6, 2, 0.001, "0106", true, false, true),
            new Register(14, 7, 2, 0.001, "0107", false, false, true),
            new Register(16, 8, 4, 0.01, "0110", false, false, true),
            new Register(20, 9, 4, 0.01, "0112", false, false, true),
            new Register(24, 10, 4, 0.01, "0114", false, false, true),
            new Register(28, 11, 4, 0.01, "0116", false, false, true),
            new Register(32, 12, 4, 0.01, "0118", false, false, true),
            new Register(36, 13, 4, 0.01, "0120", false, false, true),
            new Register(40, 14, 4, 0.01, "0122", false, false, true),
            new Register(44, 15, 4, 0.01, "0124", false, false, true),
            new Register(48, 16, 4, 0.01, "0126", false, false, true),
            new Register(52, 17, 4, 0.01, "0128", false, false, true),
            new Register(56, 18, 4, 0.01, "0130", false, false, true),
            new Register(60, 19, 4, 0.01, "0132", false, false, true),
            new Register(64, 20, 4, 0.01, "0134", false, false, true),
            new Register(68, 21, 4, 0.01, "0136", false, false, true),
            new Register(72, 22, 4, 0.01, "0138", false, false, true),
            new Register(76, 23, 4, 0.01, "0140", false, false, true),
            new Register(80, 24, 4, 0.01, "0142", false, false, true),
            new Register(84, 25, 4, 0.01, "0144", false, false, true),
            new Register(88, 26, 4, 0.01, "0146", false, false, true),
            new Register(92, 27, 4, 0.01, "0148", false, false, true),
            new Register(96, 28, 4, 1, "0150", false, false, true),
            new Register(100, 29, 4, 1, "0152", false, false, true),
            new Register(104, 30, 2, 1, "0154", false, false, true)
        };

        /// <summary>
        /// The values are not in ascending order, and each one matches the first argument of an
        /// entry in SmartOnRegisters.
        /// </summary>
        public static readonly int[] SmartOnDefaultRegistrs =
        {
            96, 16, 20, 24, 28, 100, 104,
            10, 12, 0
        };

        /// <summary>
        /// Register table for the pulse_stk profile. Its first entry has -1 as the second argument,
        /// like the first entry of ElfMRegisters.
        /// </summary>
        public static readonly Registers PulseSTKRegisters = new Registers
            {
                new Register(0, -1, 4, 1, "", false, true, false),
                new Register(2, 1, 4, 1, "", false, false, false),
                new Register(4, 4, 4, 1, "", false, false, false),
                new Register(6, 2, 4, 1, "", false, false, false),
                new Register(8, 3, 4, 1, "", false, false, false),
                new Register(10, 5, 2, 0.01, "", false, false, false),
                new Register(11, 6, 2, 0.01, "", false, false, false),
                new Register(12, 9, 4, 1, "", false, false, false)
            };

        /// <summary>
        /// Lists all eight first arguments of PulseSTKRegisters in ascending order.
        /// </summary>
        public static readonly int[] PulseSTKDefaultRegistrs =
        {
            0, 2, 4, 6, 8, 10, 11, 12
        };

        /// <summary>
        /// Set by the constructor. Static callbacks use it to raise OnActivityChange, so it must be
        /// set before StartDimming runs.
        /// </summary>
        public static DravonexPowerHttpServer This;


        /// <summary>
        ///     Блочный контроллер диммирования
        /// </summary>
        public static Lightness LightnessWork = new Lightness();

        /// <summary>
        ///     Коррекция диммирования
        /// </summary>
        public static LightnessDimming[] SetLightnessDimming = new LightnessDimming[0];

        /// <summary>
        ///     Список игнорящихся профилей
        /// </summary>
        public static List<LoraProfiles> IgnoreProfiles = new List<LoraProfiles>();

        /// <summary>
        ///     Таймер диммирования
        /// </summary>
        private static System.Threading.Timer dimmingTimer = new System.Threading.Timer(DoDimmingTimer);

        /// <summary>
        /// Shared lock objects that are public so other code can synchronize on them. None of them
        /// is taken inside this file.
        /// </summary>
        public object LockStg;
        public object LockObj;
        public object LockWan;
        public object streamLock;

        public object Lock4Answer;

        /// <summary>
        /// Created by ErTelecomListenerStart and nulled by ErTelecomListenerStop. The uplink
        /// callback checks it for null to detect that the listener was stopped.
        /// </summary>
        private HttpListener _uplink;
        public static  SmartReport SmartReporter = null;
        private static bool _usemulicastdevice;

        /// <summary>
        /// Starts at -1 until settings assign a value.
        /// </summary>
        private static int _definitionStartValueId = -1;

        private static bool _NoCrc = false;

        private static List<int> _twitch;
        private static bool crc_request = false;

        /// <summary>
        ///     Использовать диммирование по блочному контроллеру
        /// </summary>
        private static bool _UseLightnessBS = false;

        /// <summary>
        ///     Использовать диммирование по датчику движения
        /// </summary>
        private static bool _UseMotionSens = false;

        private static Dictionary<string, List<string>> _LightnessMAC = new Dictionary<string, List<string>>();

        /// <summary>
        ///     Контроллер очереди датчиков
        /// </summary>
        public static MotionSens MotionQueue = new MotionSens();

        /// <summary>
        /// When true, failed dimming sends are reported through OnActivityChange. Otherwise those
        /// failures pass silently.
        /// </summary>
        public static bool Logs = false;

        public const SslProtocols _Tls12 = SslProtocols.Tls12;
        public const SecurityProtocolType Tls12 = SecurityProtocolType.Tls12;
		
        private System.ComponentModel.IContainer components;

        /// <summary>
        /// Calls the stored procedure Records_Enum_ValuesEx and turns its two result sets into one
        /// PowerDBRecord per timestamp, each holding one double per requested parameter. Returns
        /// null when the first result set has no rows.
        /// </summary>
        public static PowerDBRecord[] Records_Enum_ValuesEx(dbPowerExtDataContext db, int adapterID,
            DateTime begdate, DateTime enddate, int[] paramIDs)
        {
            // Packs every parameter id as eight uppercase hex digits with no separator, so { 1,
            // 255 } becomes "00000001000000FF". Nothing else delimits the ids.
            string prs = "";
            foreach (int i in paramIDs)
                prs += i.ToString("X8");

            SelectedData res = db.ExecuteSprocParametrized("Records_Enum_ValuesEx",
                new SprocParameter("id_adap", adapterID), new SprocParameter("fromtim", begdate),
                new SprocParameter("totime", enddate), new SprocParameter("paramsID", prs));

            // The row count of the first result set fixes the size of the output array. Its rows
            // carry a one-based record index and a timestamp.
            int rows = res.ResultSet[0].Rows.Length;
            if (rows == 0) return null;

            var flt = new PowerDBRecord[rows];
            int prmscount = paramIDs.Length;

            foreach (SelectStatementResultRow row in res.ResultSet[0].Rows)
            {
                // The one-based index becomes a zero-based slot. This loop does not check the
                // range, so the index must lie in 1..rows or the assignment throws.
                int i = (int) row.Values[0] - 1;
                flt[i].datetime = (DateTime) row.Values[1];
                flt[i].data = new double[prmscount];
            }

            // Second result set: each row holds a parameter position, a one-based record index and
            // a value. Rows that cannot be placed are skipped, not treated as errors.
            foreach (SelectStatementResultRow row in res.ResultSet[1].Rows)
            {
                // Rows with fewer than three columns cannot supply all three fields, so they are
                // ignored.
                if (row.Values.Length < 3) continue;

                // A record index of 0 or above the row count falls outside flt, so the row is
                // dropped.
                int i = (int) row.Values[1] - 1;
                if (i < 0 || i >= rows) continue;

                // The position indexes into paramIDs order. For two requested ids only 0 and 1 are
                // accepted.
                int p = (int) row.Values[0];
                if (p < 0 || p >= prmscount) continue;

                // A slot that the first result set never filled has no data array, so values for
                // it are discarded.
                if (flt[i].data == null) continue;
                flt[i].data[p] = (double) row.Values[2];
            }

            return flt;
        }

        /// <summary>
        /// Brings the whole server up in a fixed order: database, default accounts, logging, WAN
        /// client, HTTP host, optional uplink listener, status log, queue, dimming, scheduler. The
        /// early returns leave IsWorking false, so Stoping skips teardown.
        /// </summary>
        public void Start()
        {
            // Turns off the thread-safe data-access layer for the contexts created from here on.
            PowerExt.dbPowerExtDataContext.UseThreadSafeDAL = false;

            DBInfo[] dbs = DBInfo.enumAvalDBs();
            // Looks up the saved database id among the databases currently available. An id that
            // is no longer present gives null.
            DbId = dbs.FirstOrDefault(d => d.id == Settings.Default.DBId);

            // Without a matching database the user gets an error box and nothing else starts, so
            // no workers or listeners are left running.
            if (string.IsNullOrEmpty(Settings.Default.DBId) || DbId == null)
            {
                MessageBox.Show(@"Нет подключения к БД Энергоресурсов. Сервер не запущен.", @"Ошибка БД",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            string err;
            /// Выставляем настройки подключения к БД
            Stg = StorageNetExt.Connect2DB(out err, DbId.id, DBLogin, true, DBPass, DbId.settings, DbId.clsid, true);

            // Connect2DB reports failure by returning null. The error text goes into err, which is
            // not shown to the user.
            if (Stg == null)
            {
                MessageBox.Show(@"Нет подключения к БД Энергоресурсов. Сервер не запущен.", @"Ошибка БД",
                    MessageBoxButtons.OK, MessageBoxIcon.Error);
                return;
            }

            dbPowerExtDataContext db = Stg.StorageContext;
            // Powerdb exposes the Xpo data layer of the storage context to other code.
            Powerdb = db.DataLayer;

            // The report helper is created only when a SmartReporter path is configured. Otherwise
            // SmartReporter stays null.
            if (!string.IsNullOrEmpty(SmartReporterPath))
                SmartReporter = new SmartReport();

            //Уведомление о запуске сервера
            using (dbPowerExtDataContext dbcontex = dbPowerExtDataContext.PowerExt(Stg))
            {
                var ConnectAttempt = new api_logging(dbcontex) {
                    date_send = DateTime.Now,
                    data = "Запускаем сервер"
                };
                #region Create default user accounts

                // Matches logins after trimming and lowering case, so "ROOT " counts as an
                // existing root account and no duplicate is created.
                if (!dbcontex.QueryInTransaction<user_accounts>().Any(u => u.Login.Trim().ToLower() == "root"))
                {
                    // The password is stored as the Base64 text of the MD5 digest of its ASCII
                    // bytes. Any login check must hash input the same way.
                    var tmp = new user_accounts(dbcontex)
                    {
                        account_type = 3, Login = "Root",
                        Password =
                            Convert.ToBase64String(
                                MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("<root-password>")))
                    };
                    tmp.Save();
                }

                if (!dbcontex.QueryInTransaction<user_accounts>().Any(u => u.Login.Trim().ToLower() == "admin"))
                {
                    var tmp = new user_accounts(dbcontex)
                    {
                        account_type = 1, Login = "Admin",
                        Password =
                            Convert.ToBase64String(MD5.Create().ComputeHash(Encoding.ASCII.GetBytes("<admin-password>")))
                    };
                    tmp.Save();
                }

                #endregion

                // One commit saves both new accounts at once.
                dbcontex.CommitChanges();
            }

            // Ensures no queue worker from an earlier run is still active before the log file is
            // rotated and a new worker starts.
            StopQueue();

            // Rotates the previous log before anything below can write through AddLog.
            StartLogging();
                
            // Each WAN protocol gets its own client implementation. None, or any value not listed,
            // leaves digest null, which keeps the queue worker idle.
            switch (WanProtokol)
            {
                case LoraWanProtokol.DravonexLoraWAN:
                    digest = new DigestAuthFixer();
                    break;
                case LoraWanProtokol.ERTelecom:
                    digest = new ERAuthFixer();
                    break;
                case LoraWanProtokol.DravonexApi:
                    digest = new DravonexApiOnLora();
                    break;
                default:
                    digest = null;
                    break;
            }

            // The returned IDisposable is the running host. Stoping disposes it to stop listening.
            server = Unity.SelfHostWebApiOwin.Startup.StartServer(Url + "://+:" + Port);

            IsWorking = true;

            // This protocol pushes uplinks by HTTP POST, so a separate listener is opened on port
            // 8080 for every host name.
            if (WanProtokol == LoraWanProtokol.ERTelecom)
                ErTelecomListenerStart("http://+:8080/");

            #region Загружаем статусы
            using (dbPowerExtDataContext dbcontex = dbPowerExtDataContext.PowerExt(Stg))
            {
                var ConnectAttempt = new api_logging(dbcontex) {
                    date_send = DateTime.Now,
                    data = "Cервер запущен."
                };
                ConnectAttempt.Save();

                // When there is no WAN client, no connection status is logged at all. Otherwise
                // the result of Init decides which status line is saved.
                if(digest!=null)
                if (!digest.Init(WanConnect, WanLogin, WanPass))
                {
                    ConnectAttempt = new api_logging(dbcontex) {
                        date_send = DateTime.Now,
                        data = "Lora-сервер - нет подключения"
                    };
                    ConnectAttempt.Save();
                }
                else
                {
                    ConnectAttempt = new api_logging(dbcontex) {
                        date_send = DateTime.Now,
                        data = "Lora-сервер подключен."
                    };
                    ConnectAttempt.Save();
                }

                dbcontex.CommitChanges();
            }
            #endregion

            // The default reset=true stops any running worker before starting a new one.
            StartQueue();
            StartDimming();

            RunScheduler();
        }

        /// <summary>
        /// With reset true, a running worker is stopped and restarted. With reset false, a worker
        /// is started only if none is busy, so repeated calls never start a second worker.
        /// </summary>
        public void StartQueue(bool reset = true)
        {
            if (reset)
            {
                StopQueue();
                queueWorker.RunWorkerAsync();
            }
            else
            {
                // RunWorkerAsync throws if the worker is already busy, so the IsBusy check
                // prevents that.
                if (!queueWorker.IsBusy)
                    queueWorker.RunWorkerAsync();
            }
        }

        /// <summary>
        /// Blocks until the queue worker has fully finished, not just been asked to stop.
        /// </summary>
        public void StopQueue()
        {
            // IsBusy turns false only after RunWorkerCompleted is dispatched, which on a UI thread
            // needs message pumping, so DoEvents keeps this loop from waiting forever.
            while (queueWorker.IsBusy)
            {
                queueWorker.CancelAsync();
                Application.DoEvents();
            }
        }

        /// <summary>
        /// Must run only after ErTelecomListenerStart, because it uses both fields without null
        /// checks.
        /// </summary>
        public void ErTelecomListenerStop()
        {
            // CancelAsync only raises the flag. The polling loop sees it within about 100 ms and
            // ends.
            _threadUplink.CancelAsync();
            _uplink.Stop();
            // Clearing the field lets a callback that fires after the stop return early at its
            // null check.
            _uplink = null;

            _threadUplink.Dispose();
        }

        public void ErTelecomListenerStart(params string[] prefixes)
        {
            _uplink = new HttpListener();
            foreach (string s in prefixes)
            {
                _uplink.Prefixes.Add(s);
            }

            // A new worker per start, so a stopped and disposed worker is never reused.
            _threadUplink = new BackgroundWorker();
            _threadUplink.WorkerSupportsCancellation = true;
            _threadUplink.DoWork += UplinkThreadWork;
            _threadUplink.RunWorkerAsync();
        }

        /// <summary>
        /// Starts the listener and keeps at most one BeginGetContext outstanding, checking every
        /// 100 ms until cancellation is requested.
        /// </summary>
        private void UplinkThreadWork(object sender, DoWorkEventArgs e)
        {
            // Starting here rather than in ErTelecomListenerStart means a failure to bind the
            // prefixes ends this worker instead of throwing to the caller.
            _uplink.Start();

            IAsyncResult restul = null;
            while (!_threadUplink.CancellationPending)
            {
                //If Processing is busy, just continue.
                if (restul == null)
                {
                    // ErTelecomUplink runs on a thread-pool thread when a request arrives. The
                    // worker object is passed as the async state.
                    restul = _uplink.BeginGetContext(ErTelecomUplink, _threadUplink);
                }

                // Once the request has arrived, the handle is cleared so the next pass issues a
                // new BeginGetContext for the next request.
                if (restul.IsCompleted)
                    restul = null;

                // The sleep bounds polling cost and also bounds how long cancellation takes to
                // notice.
                Thread.Sleep(100);
            }
        }

        /// <summary>
        /// Completes one uplink request. Only POST bodies are forwarded, and every handled request
        /// gets 204 No Content with an empty body.
        /// </summary>
        private void ErTelecomUplink(IAsyncResult result)
        {
            // Reads the field once, so a concurrent ErTelecomListenerStop cannot null it between
            // the check and its use.
            HttpListener uplink = _uplink;
            if (uplink == null)
                return;

            HttpListenerContext context;
            try
            {
                // EndGetContext throws when the listener was stopped or disposed while waiting.
                // Those two cases are treated as a normal shutdown.
                context = uplink.EndGetContext(result);
            }
            catch (Exception ex) when (ex is HttpListenerException || ex is ObjectDisposedException)
            {
                return; // слушатель остановлен, пока ждал запрос
            }
            HttpListenerRequest request = context.Request;
            //получаем объект ответа
            HttpListenerResponse response = context.Response;

            // если запросы были не через POST, то возвращаем сообщение с кодом        
            if (request.HttpMethod != "POST")
            {
                // Non-POST requests still get a reply, so clients do not wait for a timeout.
                response.StatusCode = (int) HttpStatusCode.NoContent;
                response.Close();
                result.AsyncWaitHandle.WaitOne();
                return;
            }

            string data;
            // Decodes the body with the encoding the request declares and reads it completely
            // before forwarding.
            using (var reader = new StreamReader(request.InputStream, request.ContentEncoding))
                data = reader.ReadToEnd();

            // The raw body text is handed to UplinkController. An exception from it escapes this
            // callback before any response is sent.
            UplinkController.ErTelecomPost(data);

            response.StatusCode = (int) HttpStatusCode.NoContent;
            response.Close();
            // The async operation has already completed when this callback runs, so the wait
            // returns at once.
            result.AsyncWaitHandle.WaitOne();
        }

        /// <summary>
        /// Moves any previous current_log.log into the logs folder under a timestamped name, then
        /// opens a fresh current_log.log for writing.
        /// </summary>
        private void StartLogging()
        {
            // An existing log is archived only when the file is present. A first run just creates
            // the new file.
            if (File.Exists(Path.Combine(Application.StartupPath,"current_log.log")))
            {
                if (log_stream != null)
                    log_stream.Close();

                if (!Directory.Exists(Path.Combine(Application.StartupPath, "logs")))
                    Directory.CreateDirectory(Path.Combine(Application.StartupPath, "logs"));

                // The copy overwrites an archive with the same name. The timestamp uses "hh", a
                // 12-hour clock.
                File.Copy(Path.Combine(Application.StartupPath,"current_log.log"),Path.Combine(Application.StartupPath,"logs","log_"+DateTime.Now.ToString("dd_MM_yy hh_mm_ss")+".log"), true);
                File.Delete(Path.Combine(Application.StartupPath, "current_log.log"));
            }
            // FileMode.Create truncates any leftover file. FileShare.Read lets other processes
            // read the log while the server writes it.
            log_stream = new StreamWriter(new FileStream(Path.Combine(Application.StartupPath,"current_log.log"), FileMode.Create, FileAccess.Write, FileShare.Read));
        }

        /// <summary>
        /// Does nothing before StartLogging or after Stoping, since log_stream is null then.
        /// </summary>
        public static void AddLog(string value)
        {
            if (log_stream == null) return;
            // Each line is the current time in the culture's general date/time format, then " : ",
            // then the text.
            log_stream.WriteLine("{0} : {1}",DateTime.Now.ToString("G"),value);
        }

        /// <summary>
        /// Tears down what Start set up and clears the shared connection state. It can be called
        /// more than once, and after a failed Start.
        /// </summary>
        public void Stoping()
        {
            // IsWorking is set only after the HTTP host starts, so when Start stops early, server
            // is never disposed here.
            if (IsWorking)
            {
                StopScheduler();
                // Unlike StopQueue, this only requests cancellation and does not wait for the
                // worker to finish.
                queueWorker.CancelAsync();
                StopDimming();
                server.Dispose();

                if (_uplink != null)
                    ErTelecomListenerStop();
            }

            // The stop message is written only when a storage connection exists.
            if (Stg != null)
            {
                using (dbPowerExtDataContext dbcontex = dbPowerExtDataContext.PowerExt(Stg))
                {
                    var ConnectAttempt = new api_logging(dbcontex) {
                        date_send = DateTime.Now,
                        data = "Сервер остановлен."
                    };
                    dbcontex.CommitChanges();
                }
            }
            // Clearing digest makes any queue worker that starts later exit immediately.
            digest = null;

            if (log_stream!= null)
            {
                log_stream.Close();
                log_stream = null;
            }
            
            // These are reset after the log is closed, so a later Start begins from the same state
            // as a fresh process.
            IsWorking = false;
            Powerdb = null;
            Stg = null;
        }

        /// <summary>
        /// Loads the error-reporting type from updater.exe by reflection. Marker files store the
        /// user's yes/no answer, so the question is asked only once.
        /// </summary>
        public void InitUpdater()
        {
            // With no updater present, or with an earlier "no" recorded, Updater stays null and
            // Feedback does nothing.
            if (!File.Exists("updater.exe")) return;
            if (File.Exists("nofeedback")) return;

            // Assembly.LoadFrom resolves the file name against the current directory, as do all
            // the marker-file checks.
            Assembly a = Assembly.LoadFrom("updater.exe");
            Updater = a.GetType("Updater.Updater");
            if (Updater == null) return;

            // A "feedback" marker means the user already agreed, so the loaded type is kept
            // without asking.
            if (File.Exists("feedback"))
            {
            }
            else
            {
                DialogResult res =
                    MessageBox.Show(
                        "Хотите, чтобы ошибки отправлялись разработчику по сети интернет?\nНичего кроме ошибок не отправляется.", "Внимание",
                        MessageBoxButtons.YesNo);
                // Declining clears Updater for this run and records the answer for later runs.
                if (res == DialogResult.No)
                {
                    Updater = null;
                    File.Create("nofeedback");
                }
                else
                {
                    File.Create("feedback");
                }
            }
        }

        /// <summary>
        /// Sends an error report through Updater.SendFeedback when an updater is loaded. The
        /// message contains the serial number, the exception message, the current call stack and
        /// the exception's own stack trace.
        /// </summary>
        public static void Feedback(Exception e)
        {
            if (Updater == null) return;
            var st = new StackTrace(true);

            // Skip(1) drops this method's own frame, so the trace starts at the caller.
            IEnumerable<string> tr = st.GetFrames().Skip(1).Select(t => t.ToString());

            // Only a public static SendFeedback is looked up. If the updater has none, method is
            // null and nothing is sent.
            MethodInfo method = Updater.GetMethod("SendFeedback", BindingFlags.Static | BindingFlags.Public);
            string msg = MainForm.SerialNumber + "\r\n" +
                         e.Message + "\n" +
                         string.Join("", tr) + "======================================\n" +
                         e.StackTrace;
            object methodRes = method?.Invoke(null, new object[] {"PowerHttpServer", msg});
        }

        /// <summary>
        /// Web API variant: reports the failing request's method and URI, and for anything other
        /// than GET also the request body.
        /// </summary>
        internal static void Feedback(ExceptionHandlerContext context)
        {
            if (Updater == null) return;
            MethodInfo method = Updater.GetMethod("SendFeedback", BindingFlags.Static | BindingFlags.Public);
            string msg = string.Format("{0}\r\nMessage: {1}\r\nrequest:{2} {3}\r\n",MainForm.SerialNumber, context.Exception.Message,
               context.Request.Method, context.Request.RequestUri);

            // The body is read synchronously through .Result, which blocks this thread until the
            // content has been read.
            if (context.Request.Method != HttpMethod.Get)
                msg += context.Request.Content.ReadAsStringAsync().Result + "\r\n";
            msg += "==========================================\r\n" + context.Exception.StackTrace;

            object methodRes = method?.Invoke(null, new object[] {"PowerHttpServer", msg});
        }

        /// <summary>
        /// Stops the dimming controller and disables the timer. A due time and period of -1 mean
        /// Timeout.Infinite.
        /// </summary>
        public void StopDimming()
        {
            LightnessWork.Stop();
            dimmingTimer.Change(-1, -1);
        }

        /// <summary>
        /// Same as Stoping.
        /// </summary>
        public void Close()
        {
            Stoping();
        }

        /// <summary>
        /// Restarts the scheduler worker, but only when at least one enabled schedule row exists.
        /// </summary>
        public void RunScheduler()
        {
            // Waits for any running scheduler to finish, pumping messages for the same reason as
            // StopQueue.
            while (scheduleWorker.IsBusy)
            {
                scheduleWorker.CancelAsync();
                Application.DoEvents();
            }

            // If the database is not connected, stl stays false and no scheduler starts.
            bool stl = false;
            using (dbPowerExtDataContext db = dbPowerExtDataContext.PowerExt(Stg))
            {
                if (db.IsConnected)
                {
                    stl = db.QueryInTransaction<api_Scheduler>().Any(s => s.enable);
                }
            }

            if (stl)
                scheduleWorker.RunWorkerAsync();
        }

        /// <summary>
        /// Same wait loop as in RunScheduler. It always returns true once the worker is idle.
        /// </summary>
        public bool StopScheduler()
        {
            while (scheduleWorker.IsBusy)
            {
                scheduleWorker.CancelAsync();
                Application.DoEvents();
            }

            return true;
        }

        /// <summary>
        /// Queue loop: once per calendar day it resets the LoRa connectors, then processes
        /// CurrentQueue whenever it has items, pausing one second between passes.
        /// </summary>
        private void queueWorker_DoWork(object sender, DoWorkEventArgs e)
        {
            var work = (BackgroundWorker) sender;

            // With no WAN client the worker ends at once, and RunQueue is never reached.
            if (digest == null) return;
			
            // MinValue makes the reset fire on the first pass.
            var lastQueryToday = DateTime.MinValue;

            while (!work.CancellationPending)
            {
                // With TimeQueueFrom 18:00, the first pass sets the mark to today 18:01. Later
                // passes compare today 18:00 against it and do nothing, until the date changes and
                // today's 18:00 is later than yesterday's 18:01.
                if (lastQueryToday < DateTime.Today.Add(TimeQueueFrom.TimeOfDay))
                {
                    // The extra minute puts the mark after today's threshold, so the comparison
                    // stays false for the rest of the day.
                    lastQueryToday = DateTime.Today.Add(TimeQueueFrom.TimeOfDay.Add(TimeSpan.FromMinutes(1)));
                    ResetLoraConnectors();
                }

                // An exception from RunQueue is reported and the loop continues, so one failing
                // pass does not stop the queue.
                if (CurrentQueue.Count > 0)
                    try
                    {
                        RunQueue(work);
                    }
                    catch (Exception ex)
                    {
                        Feedback(ex);
                    }

                // The one-second sleep sets the polling rate and how quickly cancellation is
                // noticed.
                Application.DoEvents();
                Thread.Sleep(1000);
            }
        }

        /// <summary>
        /// Scheduler loop: loads all schedules once, computes each next run time, then checks them
        /// every second and runs those that are due.
        /// </summary>
        private void ScheduleWorkerOnDoWork(object sender, DoWorkEventArgs doWorkEventArgs)
        {
            var work = (BackgroundWorker) sender;

            var sl = new List<Schedule>();

            using (dbPowerExtDataContext db = dbPowerExtDataContext.PowerExt(Stg))
            {
                if (db.IsConnected)
                {
                    // Rows are read only when the context is connected. Otherwise the list stays
                    // empty and the loop just idles.
                    sl.AddRange(db.QueryInTransaction<api_Scheduler>().Select(j => new Schedule(j)));
                }

                // Each schedule's next run time must be computed before the first due-time
                // comparison.
                sl.ForEach(j => j.RecalcNextExec());
                // From here until the loop ends or fails, scheduleIsWork reports true.
                scheduleIsWork = true;
                try
                {
                    while (!work.CancellationPending)
                    {
                        DateTime nw = DateTime.Now;

                        foreach (Schedule j in sl)
                        {
                            j.Refresh();
                            if (!j.Enable) continue;
                            // Skips In_Timeon jobs outside the queue window. With From 18:00 and
                            // To 06:00 a job is skipped at 12:00 (18:00 > 12:00 and 06:00 <=
                            // 12:00) but runs at 20:00. When From equals To, nothing is skipped.
                            if (j.In_Timeon && TimeQueueFrom.TimeOfDay > nw.TimeOfDay &&
                                TimeQueueTo.TimeOfDay <= nw.TimeOfDay && TimeQueueFrom.TimeOfDay != TimeQueueTo.TimeOfDay)
                                continue;

                            // && binds tighter than ||. Daily jobs are due on the date of
                            // Next_Execute once its time of day has passed, and periodic jobs are
                            // due from Next_Execute onward.
                            if (j.Periodic == JobPeriodicType.Dayly && nw.Date == j.Next_Execute.Date &&
                                nw.TimeOfDay >= j.Next_Execute.TimeOfDay || j.Periodic == JobPeriodicType.Periodic && nw >= j.Next_Execute)
                                if (!j.Run())
                                {
                                    // When Run returns false, the next run time is recomputed
                                    // here. When it returns true, this loop does not recompute it.
                                    j.RecalcNextExec();
                                }
                        }

                        Application.DoEvents();
                        Thread.Sleep(1000);
                    }
                }
                catch (Exception ex)
                {
                    // Any exception ends the whole loop after being reported. The scheduler stays
                    // stopped until RunScheduler is called again.
                    Feedback(ex);
                }
            }

            // Cleared both on cancellation and after an exception.
            scheduleIsWork = false;
        }

        /// <summary>
        /// Arms the dimming timer when a WAN protocol is set, dimming is enabled and the server is
        /// running. Otherwise the timer is disabled.
        /// </summary>
        public void StartDimming()
        {
            // Without a WAN protocol, dimming commands cannot be sent, so only the timer is
            // disabled and LightnessWork is left as it is.
            if (WanProtokol == LoraWanProtokol.None) dimmingTimer.Change(-1, -1);
            else if (UseLightness && IsWorking)
            {
                // Multicast groups are built before the first tick, which DoDimmingTimer may read.
                LightnessWork.FillMulticasts();

                TimeSpan ts = TimeSpan.FromMinutes(LightnessWait);
                // A due time of 0 fires the first tick at once, then every LightnessWait minutes.
                // The callbacks run on thread-pool threads.
                dimmingTimer.Change(0, (int) ts.TotalMilliseconds);
            }
            else
                StopDimming();
        }

        /// <summary>
        /// Timer callback that either pauses dimming outside the queue window or starts a measuring
        /// period. When a period is already running, it computes a level per controller, sends it,
        /// and starts the next period.
        /// </summary>
        private static void DoDimmingTimer(object state)
        {
            TimeSpan now = DateTime.Now.TimeOfDay;
            TimeSpan qFrom = TimeQueueFrom.TimeOfDay;
            TimeSpan qTo = TimeQueueTo.TimeOfDay;
            TimeSpan wt = TimeSpan.FromMinutes(LightnessWait);
            TimeSpan lt = TimeSpan.FromMinutes(LightnessInterval);
            // Only true for a window that crosses midnight. With From 18:00, To 06:00 and now
            // 10:00, dimming stops and the next tick is set 8 hours ahead, 28,800,000 ms.
            if (now > qTo && now < qFrom)
            {
                LightnessWork.Stop();
                // The tick lands at the window start, then repeats every LightnessWait minutes.
                dimmingTimer.Change((int)(qFrom - now).TotalMilliseconds, (int) wt.TotalMilliseconds);
                return;
            }

            // With LightnessTwice set, dimming applies only within LightnessInterval after From
            // and before To. With From 18:00, To 06:00 and a 30-minute interval, 20:00 stops
            // dimming, while 18:10 and 05:45 fall through to the else branch.
            if ((now > qFrom || now < qTo) && LightnessTwice && (now > qFrom.Add(lt) || now < qTo.Add(-lt)))
            {
                if (LightnessWork.Working)
                {
                    LightnessWork.Stop();
                    This.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, "", 0, LoraProfiles.bs,
                        "Остановлено диммирование", 0, 0, false));
                    // After a stop, the timer checks once per minute.
                    dimmingTimer.Change(60000, 60000);
                }
            }
            else
            {
                // Reaching this branch clears AutoStatus, which marks the run as timer-driven
                // rather than automatic.
                LightnessWork.AutoStatus = false;
                if (!LightnessWork.Working)
                {
                    This.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, "", 0, LoraProfiles.bs,
                        "Начато диммирование", 0, 0, false));
                    // The first tick only starts a measuring period. Levels are sent on a later
                    // tick, after LightnessWait minutes.
                    LightnessWork.Start(LightnessWait);
                    // Sets the due time and period to the period length, so the next tick comes
                    // when this period ends.
                    dimmingTimer.Change((int) wt.TotalMilliseconds, (int) wt.TotalMilliseconds);
                }
                else
                {
                    // Multicast mode uses the groups from FillMulticasts. Otherwise controllers
                    // are deduplicated with the comparer that LightnessItem provides.
                    IEnumerable<LightnessItem> controllers = UseMulticastLightness
                                    ? LightnessWork.Multicasts
                                    : LightnessWork.Controllers.Distinct(new LightnessItem());
                    if (UseLightnessBS)
                    {
                        // With block-controller dimming, only controllers whose upper-case id is a
                        // key of LightnessMAC are kept, so the lookup below always finds an entry.
                        controllers = controllers.Where(l => LightnessMAC.ContainsKey(l.Id.ToUpper()));
                    }
                    foreach (LightnessItem con in controllers)
                    {
                        // A multicast group is skipped unless MulticastControllers has it with at
                        // least one member.
                        if (UseMulticastLightness)
                        {
                            if (!MulticastControllers.ContainsKey(con.Id))
                                continue;
                            if (!MulticastControllers[con.Id].Any())
                                continue;
                        }

                        float lvl;
                        // GetDimming returns the computed dimming and the measured average light
                        // level through lvl, and SetDimming stores it on the item before it is
                        // sent.
                        LightnessWork.SetDimming(LightnessWork.GetDimming(con.Id, out lvl), con.Id);
                        try
                        {
                            This.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, con.Id, 0, LoraProfiles.bs,
                                $"Рассчитанная сред. освещ: {lvl:N2} диммирование: {con.Dimming:N}",
                                0, 1, false));

                            // Without block-controller mode the level goes to the controller id
                            // with the ixlavia_nema_v2 profile. Otherwise it goes to every MAC
                            // listed for that id with the bs profile.
                            if (!UseLightnessBS)
                                Ixlavia_DeviceController.SendDimm(con.Id, (byte)con.Dimming, true, false, LoraProfiles.ixlavia_nema_v2, true, true, false);
                            else
                            {
                                foreach (var BS in LightnessMAC[con.Id.ToUpper()])
                                {
                                    Ixlavia_DeviceController.SendDimm(BS, (byte)con.Dimming, true, false, LoraProfiles.bs, true, true, true);
                                }
                            }
                        }
                        catch
                        {
                            // A failed send is swallowed so the remaining controllers still get
                            // their values. It is reported only when Logs is on.
                            if (Logs)
                                This.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, "010ED67F", 0, "",
                                    "Ошибка при пердаче данных",
                                    0, 0, true));
                        }
                    }

                    // Starts the next measuring period after all sends, so levels are always
                    // computed from a finished period.
                    LightnessWork.Start(LightnessWait);
                }
            }
        }

        /// <summary>
        /// Loop-based variant of the dimming cycle: wait for the next start time, run one measuring
        /// period, then send a level to each controller using the bs profile. Cancellation at any
        /// wait stops dimming and clears AutoStatus.
        /// </summary>
        private void DimmingWorkerOnDoWork(object sender, DoWorkEventArgs e)
        {
            var work = (BackgroundWorker) sender;

            while (!work.CancellationPending)
            {
                // Each cycle begins with the time LightnessWork reports as the next start.
                DateTime next = LightnessWork.GetNextTime();
                TimeSpan qFrom = TimeQueueFrom.TimeOfDay;
                TimeSpan qTo = TimeQueueTo.TimeOfDay;

                while (DateTime.Now < next)
                {
                    // A change of the queue window after the cycle began makes the start time be
                    // recomputed on the following checks.
                    if (qFrom != TimeQueueFrom.TimeOfDay || qTo != TimeQueueTo.TimeOfDay)
                        next = LightnessWork.GetNextTime();
                    Application.DoEvents();
                    Thread.Sleep(500);
                    // Cancellation is checked every 500 ms, so stopping takes at most about half a
                    // second.
                    if (work.CancellationPending)
                    {
                        LightnessWork.Stop();
                        LightnessWork.AutoStatus = false;
                        return;
                    }
                }

                // Start returns the end of the period, and the loop below waits for it, checking
                // cancellation every 100 ms.
                next = LightnessWork.Start(LightnessWait);
                while (DateTime.Now < next)
                {
                    Application.DoEvents();
                    Thread.Sleep(100);
                    if (work.CancellationPending)
                    {
                        LightnessWork.Stop();
                        LightnessWork.AutoStatus = false;
                        return;
                    }
                }

                // Setting AutoStatus to true marks levels sent at the end of this loop as
                // automatic, unlike DoDimmingTimer, which clears it.
                LightnessWork.Stop();
                LightnessWork.AutoStatus = true;

                // Controllers are chosen the same way as in DoDimmingTimer, but without the
                // LightnessMAC filter.
                IEnumerable<LightnessItem> controllers = UseMulticastLightness
                    ? LightnessWork.Multicasts
                    : LightnessWork.Controllers.Distinct(new LightnessItem());

                foreach (LightnessItem con in controllers)
                {
                    if (UseMulticastLightness) {
                        if (!MulticastControllers.ContainsKey(con.Id))
                            continue;
                        if (!MulticastControllers[con.Id].Any())
                            continue;
                    }

                    float lvl;
                    LightnessWork.SetDimming(LightnessWork.GetDimming(con.Id, out lvl), con.Id);
                    try
                    {
                        This.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, con.Id, 0, LoraProfiles.bs,
                            $"Рассчитанная сред. освещ: {lvl:N2} диммирование: {con.Dimming:N}",
                            0, 1, false));

                        // Every send here uses the bs profile with the controller id as the
                        // address.
                        Ixlavia_DeviceController.SendDimm(con.Id, (byte)con.Dimming, true, false, LoraProfiles.bs, true, true, true);
                    }
                    catch
                    {
                        if (Logs)
                            This.OnOnActivityChange(new ActivityEventArgs(DateTime.Now, "010ED67F", 0, "",
                                "Ошибка при пердаче данных",
                                0, 0, true));
                    }
                }
            }

            // Reached when cancellation is noticed at the top of the loop, and leaves the same
            // state as the early returns.
            LightnessWork.Stop();
            LightnessWork.AutoStatus = false;
        }
		
        /// <summary>
        /// Publishes a queued request to the MQTT broker on the WAN host, adding the device address
        /// to the JSON body. Returns false when the connection cannot be made.
        /// </summary>
        private bool MqttPublish(Queue.QueueItem item)
        {
            // RequestData must be a JSON object. JObject.Parse throws for anything else.
            JObject js = JObject.Parse(item.RequestData); // json content of body
            // JObject.Add throws if the body already has a "devaddr" property.
            js.Add("devaddr", item.DevAddr); //добавление в тело devaddr для получателя сообщения

            string srv = WanConnect.Replace("http://", "tcp://").Replace(":8080","");

            // Each call creates its own client with the client id "API" and disconnects
            // afterwards, so nothing is kept open between publishes.
            IMqtt mqttcl = MqttClientFactory.CreateClient(srv + ":1883", "API");
            mqttcl.Connect(false);

            // QoS AtLeastOnce means the broker may receive duplicates. The retain flag is false,
            // so the broker keeps no copy for later subscribers.
            if (mqttcl.IsConnected)
                mqttcl.Publish(MqttTopic, js.ToString(Formatting.None), QoS.AtLeastOnce, false);
            else
            {
                return false;
            }

            // Only reached after a publish. On a failed connect the method returns without calling
            // Disconnect.
            mqttcl.Disconnect();

            return true;
        }

        /// <summary>
        ///     Сгенерировать события OnQueueChange
        /// </summary>
        /// <param name="e"></param>
        public virtual void OnOnQueueChange(EventArgs e)
        {
            // Copying the delegate first means an unsubscribe from another thread between the
            // check and the call cannot cause a null invocation.
            EventHandler<EventArgs> handler = OnQueueChange;
            if (handler != null) handler(this, e);
        }
		
        /// <summary>
        /// Sets the service name used when the process is registered and run as a service.
        /// </summary>
        private void InitializeComponent()
        {
            this.ServiceName = "DravonexApiServer";
        }
    }
}
