/*
 * Drives a metering device over the Bin2 protocol through an IOStream. Each request frame carries
 * a function code, the destination NetAdress and DefPass as its crypto key, and each answer is
 * turned into properties or return values. Access is opened by a challenge: a first 0xA1 request
 * returns a status bit and a four-byte key, and CalcOpenPass derives from them the code sent back.
 * OpenExchange then stays true until a one-shot timer of AutoCloseAccess milliseconds clears it.
 * Most reads go through Query_Execution, which retries once after reopening the channel, and
 * several calls rewrite the shared NetAdress from answers.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.IO.Ports;
using System.Threading;

using System.Timers;
using System.Windows.Forms;
using Dravonex.Protocols;

namespace Dravonex.Devices.SmartOn
{
    /// <summary>
    /// Serializers that honour [NonSerialized] skip the map, timer, journals, open flag, password
    /// and init flag. Since the getters and setters create the timer lazily, the timer is built
    /// again the first time OpenExchange or AutoCloseAccess is set.
    /// </summary>
    [Serializable]
    public class SmartOn
    {
        /// <summary>
        /// Error values carried in an answer's Code byte. Callers treat Code 0 as success and any
        /// larger value as failure. Code 5 is also the trigger for the repeat loops in
        /// ActualReadings and GetFi.
        /// </summary>
        public enum ErrorCode : byte
        {
            Ok = 0,
            UnknownCommand = 0x01,
            IncorrectData = 0x02,
            //всегда возвращавшейся в ответ в случае записи в защищенный блок памяти EEPROM, длина которой отличается от длины заполнения этого блока;
            ImpossibleRun = 0x03,
            // “Данные отсутствуют” - возвращается при выполнении команд работы с журналами при отсутствии запрашиваемой информации 
            DataNot = 0x04,
            //когда невозможно выполнить запрашиваемое действие в связи с текущими условиями внутри устройства или по условиям функционирования прибора учета электрической энергии, например, запрошен отчет периодических параметров отсутствующего периода и т.п.; 
            ImpossibleRunOnThisTime = 0x05,
            // (“Неисправность оборудования”) формируется при любых неисправностях внутреннего контроллера; 
            BrokenDevice = 0x06,
            // (“Некорректная команда”) формируется в случае неизвестного текущему ПО КПУ кода команды; 
            IncorrectCommand = 0x07,
            // (“Недостаточный уровень доступа”) формируется в случае ошибочного пароля или отсутствия доступа к команде при текущем состоянии разрешительных признаков; 
            InsufficientAccess = 0x08,
            // (“Нет поддержки в данной версии ПО”) формируется в случае неподдерживаемых текущим ПО команд с кодом старше принятого. 
            Unsupported = 0x09
        }

        /// <summary>
        ///  Устанавливаемые значения для коррекции ПУ
        /// </summary>
        [Serializable]
        public enum CalibrType : byte
        {
            /// <summary>
            /// GetCalibration casts the first answer byte straight to this enum, so bytes outside
            /// 0..3 come back as unnamed values. Normal (0) is the value UnSetVerification writes
            /// back.
            /// </summary>
            Normal = 0x00,
            Active = 0x01,
            Reactive = 0x02,
            Rtc = 0x03
        }

        /// <summary>
        /// Its byte value is the single data byte of the first 0xA1 request in both OpenConnect
        /// overloads. A null AccType is printed as "Разраб." in the debug texts.
        /// </summary>
        [Serializable]
        public enum AccessType : byte
        {
            Пользователь = 0,
            Администратор = 1
        }

        /// <summary>
        /// Set by InitMeter from bit 0x08 of the device answer. variant_100A doubles the scale
        /// applied to readings 22 and 23 in ActualReadings.
        /// </summary>
        [Serializable]
        public enum DeviceKind
        {
            variant_60A,
            variant_100A
        }

        public delegate void DebugMsg(object sender, EventMsgArgs e);
        /// <summary>
        /// Raised only through callDebugMsg, which adds this device's Serial to every message.
        /// </summary>
        public event DebugMsg OnDebugMsg;

        [NonSerialized]
        Map _deviceMap;

        /// <summary>
        /// Created by whichever of the OpenExchange or AutoCloseAccess setters runs first.
        /// AutoReset is false, so each Start gives at most one Elapsed call.
        /// </summary>
        [NonSerialized]
        System.Timers.Timer _OpenCloseTimer;
        [NonSerialized]
        Journal[] _journals = new Journal[0];
        [NonSerialized]
        bool _openExchange = false;
        /// <summary>
        /// Hex text that is used both as the CryptoKey of most frames and as the password source
        /// for CalcOpenPass.
        /// </summary>
        [NonSerialized]
        string _passwords = string.Empty;
        /// <summary>
        /// True only while UseSecondaryAddress runs its nested InitMeter. In that window,
        /// ReadOSVersion and OpenConnect do not start another secondary binding when the device
        /// gives no answer.
        /// </summary>
        [NonSerialized]
        bool _secondaryInit = false;

        private Nullable<AccessType> _accType = null;
        /// <summary>
        /// Milliseconds before granted access is treated as closed; 58000 means 58 seconds.
        /// </summary>
        private uint _autoCloseAccess = 58000;
        public ProtocolType Protocol { get; set; }
        public uint Serial { get; set; }
        public Nullable<AccessType> AccType
        {
            get { return _accType; }
            set 
            {
                // Any real change of access type drops the open state, because access was granted
                // for the previous type. Assigning the same value leaves the state as it was.
                if (_accType != value)
                {
                    OpenExchange = false;
                }
                _accType = value; 
            }
        }
        /// <summary>
        /// When true, the broadcast address 255 is kept even if an answer names its own source
        /// address.
        /// </summary>
        public bool AlwaysFF { get; set; }
        /// <summary>
        /// Filled by ReadNet and set to 0 when that read fails. Restart and UnuseSecondaryAddress
        /// switch NetAdress to this value when it is usable.
        /// </summary>
        public byte NetOnSerial { get; private set; }
        /// <summary>
        /// Rewritten from answers by OpenConnect, ReadSerial, UseSecondaryAddress,
        /// UnuseSecondaryAddress and Restart, so every later frame follows the latest value.
        /// </summary>
        public byte NetAdress { get; set; }
        public string Version { get; set; }
        /// <summary>
        /// Reset to 0 at the start of each version read. GetFi needs at least 341 and ReadStatus
        /// needs at least 362, so a failed read disables both.
        /// </summary>
        public uint Revision { get; private set; }
        public bool OpenExchange
        {
            get { return _openExchange;}
            set 
            { 
                // Setting true starts the one-shot countdown and setting false stops it. When the
                // timer elapses, its handler sets this property back to false.
                _openExchange = value;
                if(_OpenCloseTimer == null)
                {
                    _OpenCloseTimer = new System.Timers.Timer { AutoReset = false };
                    _OpenCloseTimer.Interval = _autoCloseAccess;
                    _OpenCloseTimer.Elapsed += new ElapsedEventHandler(_OpenCloseTimer_Elapsed);
                }
                if (_openExchange)
                {
                    _OpenCloseTimer.Start();
                }
                else
                {
                    _OpenCloseTimer.Stop();
                }
            }
        }
        public DeviceKind Kind { get; private set; }
        public bool Have_IT { get; private set; }
        /// <summary>
        /// The value becomes the timer Interval in milliseconds. System.Timers.Timer rejects an
        /// Interval of 0 with an ArgumentException, so 0 cannot be used here.
        /// </summary>
        public uint AutoCloseAccess 
        {
            get { return _autoCloseAccess; }
            set
            {
                _autoCloseAccess = value;
                if (_OpenCloseTimer == null)
                {
                    _OpenCloseTimer = new System.Timers.Timer { AutoReset = false };
                    _OpenCloseTimer.Elapsed += new ElapsedEventHandler(_OpenCloseTimer_Elapsed);
                }
                _OpenCloseTimer.Interval = _autoCloseAccess;
            } 
        }
        /// <summary>
        /// An empty value makes CalcOpenPass return no code, so the password step of OpenConnect
        /// cannot succeed.
        /// </summary>
        public string DefPass
        {
            get { return _passwords; }
            set { _passwords = value; }
        }
        private Map DeviceMap
        {
            get { return _deviceMap; }
            set { _deviceMap = value; }
        }
        /// <summary>
        /// Массив названий показаний
        /// </summary>
        public readonly string[] IndicatorItems = {"Активная энергия (прямое направление)", 
            "Активная энергия (прямое направление, тариф 1)",
            "Активная энергия (прямое направление, тариф 2)",
            "Активная энергия (прямое направление, тариф 3)",
            "Активная энергия (прямое направление, тариф 4)",
            "Активная энергия (обратное направление)",
            "Активная энергия (обратное направление, тариф 1)",
            "Активная энергия (обратное направление, тариф 2)",
            "Активная энергия (обратное направление, тариф 3)",
            "Активная энергия (обратное направление, тариф 4)",

            "Реактивная энергия (прямое направление)", 
            "Реактивная энергия (прямое направление, тариф 1)",
            "Реактивная энергия (прямое направление, тариф 2)",
            "Реактивная энергия (прямое направление, тариф 3)",
            "Реактивная энергия (прямое направление, тариф 4)",
            "Реактивная энергия (обратное направление)",
            "Реактивная энергия (обратное направление, тариф 1)",
            "Реактивная энергия (обратное направление, тариф 2)",
            "Реактивная энергия (обратное направление, тариф 3)",
            "Реактивная энергия (обратное направление, тариф 4)",
            
            "Напряжение",
            "Ток",
            "Активная мощность",
            "Реактивная мощность",
            "Полная мощность",
            "Коэффициент мощности",
            "Частота",
            "Дата",
            "Время",
            "Текущий тариф",
            "Состояние датчиков безопасности",
            "Статус"};

        /// <summary>
        /// Order matters here. Setting AccType from null goes through the setter, which sets
        /// OpenExchange to false and so creates the timer with the 58000 default. AutoCloseAccess
        /// then sets the same interval again.
        /// </summary>
        public SmartOn()
        {
            Protocol = ProtocolType.BIN2;
            Kind = DeviceKind.variant_60A;
            Have_IT = false;
            AccType = AccessType.Пользователь;
            AutoCloseAccess = 58000;
        }
        
        /// <summary>
        /// Внутренняя функция для создания объекта типа Journal из описания журнала в Map'е
        /// </summary>
        /// <param name="bd">внутреннее описание журнала из массива</param>
        /// <returns></returns>
        Journal CreateJournal(Map.BD bd)
        {
            // Copies the map record into a Journal one field at a time. AccuracyOf is the header
            // length minus one, cast to Periods, so a header length of 1 gives Periods value 0.
            Journal journal = new Journal
            {
                BasePeriod = (Periods)bd.Type_Per,
                CountInBasePeriod = bd.CountByPer,
                RecLength = bd.LenRec,
                AccuracyOf = (Periods)(bd.LenHead - 1),
                Address = bd.Adr,
                RecCount = bd.CountAll
            };
            // The record's parameter string is handed to the Journal, which parses it into its own
            // parameter list.
            journal.AddParameters(bd.BString);
            return journal;
        }
        /// <summary>
        /// Расчет кода доступа к запросам
        /// </summary>
        /// <param name="type">Пользователь или администратор</param>
        /// <param name="key">Ключ, полученный при выполнении запроса 161</param>
        /// <returns></returns>
        protected byte[] CalcOpenPass(AccessType type, byte[] key)
        {
            byte[] sum = new byte[8];
            byte[] pass = new byte[0];
            // With no password no code can be formed, and an empty array is returned.
            if (_passwords.Length == 0) { return new byte[0]; }//ищем пароль пользователя или администратора

            int i = 0;
            byte[] bytes = new byte[_passwords.Length / 2];
            // Only a password whose length halves to 4 bytes, as with 8 hex characters, goes on;
            // any other length returns an empty array.
            if (bytes.Length != 4) { return new byte[0]; }
            for (int t = 0; t < bytes.Length; t++)
            {
                // Each pair of hex characters becomes one byte; Convert.ToByte throws a
                // FormatException on characters that are not hex.
                bytes[i] = Convert.ToByte(_passwords.Substring(t * 2, 2), 16);
                i++;
            }
            pass = bytes;
            //чтобы расчет кода доступа выполнялся успешно, неоходимо подготовить массив, включающий в себя ключ и код доступа, как указано в документации
            sum = new byte[] { key[0], key[1], key[2], key[3], pass[3], pass[2], pass[1], pass[0] };
            uint x = 0;
            int len = 32;
            for (int t = 0; t < sum.Length; t++)
            {
                // Each step rotates the 32-bit accumulator left by 9 bits and adds the next byte,
                // and overflow wraps because the arithmetic is unchecked. Example: bytes 01 then
                // 02 give x = 1 and then 0x200 + 2 = 0x202.
                x = (uint)sum[t] + ((x << 9) | (x >> (len - 9)));
            }
            // The four result bytes come out in the machine's byte order, which is low byte first
            // on little-endian hosts. Callers send them in exactly this order.
            return BitConverter.GetBytes(x);
        }
        /// <summary>
        /// Обработчик закрытия доступа к прибору по истечению определенного времени после открытия
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        void _OpenCloseTimer_Elapsed(object sender, ElapsedEventArgs e)
        {
            // System.Timers.Timer raises Elapsed on a thread-pool thread, so the open flag can
            // turn false between two calls made on another thread.
            OpenExchange = false;
        }
        #region Работа с запросами
        /// <summary>
        /// Универсальный метод для выполнения запросов
        /// </summary>
        /// <param name="io">Поток ввода-вывода, через который выполняется запрос</param>
        /// <param name="query">Сформированный запрос</param>
        /// <param name="wait_answer">Ждать ответа или нет</param>
        /// <param name="anotherNet">использование или нет адреса, указанного в свойстве NetAdress</param>
        /// <param name="destAdr">Конечная точка назначения</param>
        /// <returns></returns>
        public virtual IDravonexProtocol Query_Execution(IOStream io, Bin2 query, bool wait_answer = true, bool anotherNet = false, int destAdr = -1)
        {
            Bin2 answer;
            bool forceOpenEchange = false;
            // A missing answer is retried once after the channel is reopened; if that try gets no
            // answer either, or reopening fails, null is returned.
            while (true)
            {
                // The lock serializes exchanges made through this method on the same stream
                // object. Direct io.Query_Execution calls elsewhere in this class do not take it.
                lock (io)
                {
                    answer = (Bin2)(io.Query_Execution(query, wait_answer, anotherNet, destAdr, forceOpenEchange));                        
                }
                // Only a missing answer that was actually awaited, on the first try, leads to
                // reopening the channel. A second missing answer ends the loop and null is
                // returned.
                if (answer == null && wait_answer && !forceOpenEchange)
                {
                    callDebugMsg(DateTime.Now.ToString("O") + " Пробуем открыть канал");
                    // The five-second pause runs before the full OpenConnect handshake. Because
                    // Version is already known at this point, that handshake does not call
                    // ReadOSVersion again.
                    System.Threading.Thread.Sleep(5000);
                    if (!OpenConnect(io, out _)) { return null; }
                    forceOpenEchange = true;
                }
                else
                    break;
            }
            return answer;
        }
        /// <summary>
        /// Соединение с прибором - обертка
        /// </summary>
        /// <param name="answer">Запрос для проверки необходимости открытия соединения</param>
        /// <returns>Запрос для открытия соединения, если оно требуется</returns>
        public IEnumerable<byte[]> OpenConnect(IDravonexProtocol answer)
        {
            // This iterator runs lazily, and the caller sends each yielded frame. Checks made
            // after a yield read the same answer object that was passed in, so they see whatever
            // that object holds when enumeration resumes.
            Bin2 dravonexAnswer;

            dravonexAnswer = answer as Bin2;

            // Nothing is yielded when access is already open, or when the answer is null or is not
            // a Bin2.
            if (OpenExchange) //если соединение открыто, то не тратим времени на повторение команды
                yield break;

            if (dravonexAnswer == null) //если пришел пустой ответ, закрываемся
                yield break;

            // The first frame carries only the access-type byte and asks the device for its open
            // status and key.
            var buf = new Bin2()
            {
                CryptoKey = DefPass,
                DS = NetAdress,
                Code = 0xA1,
                Data = new[] { (byte)AccType }
            };

            yield return buf.GetBytes4Send();

            //проверка на нормальный ответ и правильную длину ответа (ответ в режиме краткой квитанции не проходит)
            if (dravonexAnswer.Len < 5 || dravonexAnswer.Code > 0)
            {
                OpenExchange = false;
                yield break;
            }

            // A device reached through broadcast address 255 is addressed from then on by the
            // source address in its answer, unless AlwaysFF keeps 255.
            if ((NetAdress == 255) && (dravonexAnswer.SS != 255) && !AlwaysFF)
                NetAdress = (byte)dravonexAnswer.SS;

            //переводим в строку данные для посимвольной работы
            string strAnswer = Convert.ToString(dravonexAnswer.Data[0], 2).PadLeft(8, '0');
            //определение - открыт или закрыт коннект
            if (strAnswer[7] == '1')
            {
                // strAnswer[7] is the lowest bit of Data[0]; for example, 0x05 becomes "00000101"
                // and its last character is '1'. A set bit means access is already open, so no
                // password frame is sent.
                OpenExchange = true;
                yield break;
            }

            // The four key bytes after the status byte feed the access-code calculation.
            var code = CalcOpenPass(
                (AccessType)AccType, 
                new[] { dravonexAnswer.Data[1], dravonexAnswer.Data[2], dravonexAnswer.Data[3], dravonexAnswer.Data[4] });

            buf.DS = NetAdress;
            buf.Code = 0xA1;
            buf.Data = new[] { code[0], code[1], code[2], code[3] };
            
            yield return buf.GetBytes4Send();

            if (dravonexAnswer.Code == 0)
                //в случае ответа об открытии OpenExchange не закрывается до тех пор, пока программный код не примет решение о закрытии
                OpenExchange = true;
            else
                OpenExchange = false;

            // The pause runs only when the caller resumes enumeration after the second frame.
            System.Threading.Thread.Sleep(100);
        }

        /// <summary>
        /// Открытие канала
        /// Наименования параметров: комбинированное ( S- в запросе не используется( только проверяется в ответе) )
        /// NSS  Q  SRC  [ S  STS  FLAG  Rk0 .. Rk3 ]  DST  DD  DATA  Crc  E
        /// </summary>
        /// <param name="io"></param>
        /// <returns></returns>
        public virtual bool OpenConnect(IOStream IOS, out string sMess)
        {
            // The handshake runs once. The loop repeats only through continue, after a secondary
            // address has been bound; every other path reaches the break.
            var bResult = false;
            sMess = string.Empty;
            Bin2 Request = null;
            // An unknown Version is read first. If that read fails, no access request is sent.
            if (string.IsNullOrEmpty(Version) && !ReadOSVersion(IOS))
            {
                sMess = "Соединение не установлено. Не прочитал версию.";
                callDebugMsg(string.Concat(DateTime.Now.ToString("O"), " -SmartOn- ", sMess, " - ", AccType != null ? AccType.ToString() : "Разраб."));
                return false;
            }
            while (true)
            {
                System.Threading.Thread.Sleep(100);
                Request = new Bin2
                            {
                                CryptoKey = DefPass,
                                DS = NetAdress,
                                Code = 0xA1,
                                Data = new[] { (byte)AccType }
                            };
                try
                {
                    // The request goes directly to the stream, without the lock and without the
                    // reopen retry in Query_Execution.
                    Bin2 answer = ((Bin2)(IOS.Query_Execution(Request, true, false)));
                    if (answer != null && answer.Len > 0)//проверяем ответ
                    {
                        // A usable status answer has exactly five data bytes: the status byte and
                        // a four-byte key.
                        if (answer.Data.Length == 5)
                        {
                            if (NetAdress == 255 && answer.SS != 255 && !AlwaysFF)
                            {
                                NetAdress = (byte)answer.SS;
                            }
                            //переводим в строку данные для посимвольной работы
                            BitArray bt = new BitArray(new[] { answer.Data[0] });
                            // bt[0] is the lowest bit of Data[0], the same open flag that the
                            // iterator overload tests.
                            if (!bt[0])//определение - открыт или закрыт коннект
                            {
                                // If CalcOpenPass returns an empty array, indexing code[0] throws,
                                // and the catch below ends with false.
                                byte[] code = CalcOpenPass((AccessType)AccType, new[] { answer.Data[1], answer.Data[2], answer.Data[3], answer.Data[4] }); //высчитываем код доступа
                                Request.DS = NetAdress;
                                Request.Code = 0xA1;
                                Request.Data = new[] { code[0], code[1], code[2], code[3] };
                                Thread.Sleep(100);
                                answer = ((Bin2)(IOS.Query_Execution(Request, true, false)));
                                if (answer != null)
                                {
                                    // Code 0 means the computed password was accepted. Any other
                                    // code is reported as a wrong password.
                                    if (answer.Code == 0)//если общий ответ верный                                
                                    {
                                        //2. В случае ответа об открытии OpenExchange не закрывается до тех пор, пока программный код не примет решение о закрытии
                                        sMess = "Соединение установлено";
                                        callDebugMsg(DateTime.Now.ToString("O") + " -SmartOn- открыт - " + (AccType != null ? AccType.ToString() : "Разраб."));
                                        OpenExchange = true;

                                        Thread.Sleep(100);
                                        // After access is granted, the network byte is read so
                                        // that Restart and UnuseSecondaryAddress have an address
                                        // to fall back on.
                                        ReadNet(IOS);
                                        bResult = true;
                                    }
                                    else
                                    {
                                        sMess = "Соединение не установлено. Пароль неверный.";
                                        callDebugMsg(string.Concat(DateTime.Now.ToString("O"), " -SmartOn- ", sMess, " - ", AccType != null ? AccType.ToString() : "Разраб."));

                                        OpenExchange = false;
                                        bResult = false;
                                    }
                                }
                                else
                                {
                                    bResult = false;

                                    sMess = "Соединение не установлено.";
                                    callDebugMsg(string.Concat(DateTime.Now.ToString("O"), " -SmartOn- ", sMess, " - ", AccType != null ? AccType.ToString() : "Разраб."));

                                }
                            }
                            else
                            {
                                // The device reports access as already open, so neither the
                                // password exchange nor ReadNet runs.
                                sMess = "Соединение установлено";
                                callDebugMsg(DateTime.Now.ToString("O") + " -SmartOn- уже открыт - " + (AccType != null ? AccType.ToString() : "Разраб."));

                                OpenExchange = true;
                                bResult = true;
                            }




                        }
                        else
                        {
                            sMess = "Соединение не установлено. Неверная длина ответа.";
                            callDebugMsg(string.Concat(DateTime.Now.ToString("O"), " -SmartOn- ", sMess, " - ", AccType != null ? AccType.ToString() : "Разраб."));

                            OpenExchange = false;
                            bResult = false;
                        }


                    }
                    else
                    {
                        // Addresses 248..253 are secondary addresses. No answer on one of them
                        // means the meter first has to be bound to that address by its serial
                        // number, unless this runs inside the binding's own InitMeter.
                        if (NetAdress > 247 && NetAdress < 254 && !_secondaryInit)
                        {
                            // On success NetAdress holds the bound secondary address, and continue
                            // repeats the access request to it.
                            if (!UseSecondaryAddress(IOS, Serial, NetAdress))
                            {
                                sMess = "Запрос на подключение - ошибка вторичной адресации";
                                callDebugMsg(string.Concat(DateTime.Now.ToString("O"), " -SmartOn- ", sMess, " - ", AccType != null ? AccType.ToString() : "Разраб."));

                                OpenExchange = false;
                                bResult = false;
                            }
                            else
                                continue;

                        }
                        else
                        {
                            sMess = "Нет ответа от устройства.";
                            callDebugMsg(string.Concat(DateTime.Now.ToString("O"), " -SmartOn- ", sMess, " - ", AccType != null ? AccType.ToString() : "Разраб."));

                            OpenExchange = false;
                            bResult = false;
                        }
                    }
                }
                catch
                {
                    // Any exception thrown during the exchange is reduced to a false result and a
                    // debug message.
                    sMess = "Запрос на подключение - ошибка!!!";
                    callDebugMsg(string.Concat(DateTime.Now.ToString("O"), " -SmartOn- ", sMess, " - ", AccType != null ? AccType.ToString() : "Разраб."));

                    OpenExchange = false;
                    bResult = false;
                }
                // Every path except a successful secondary binding leaves the loop here.
                break;
            }
            return bResult;
        }
        /// <summary>
        /// Чтение версии ОС и ревизии счётчика
        /// </summary>
        /// <param name="io"></param>
        /// <returns></returns>
        public virtual bool ReadOSVersion(IOStream io)
        {
            // Two requests with code 0x0A are made. The one without data returns the version text,
            // and the one with data byte 1 returns the revision.
            string iOSVer = null;
            Thread.Sleep(100);
            Bin2 bbb;
            Bin2 b;
            while (true)
            {
                // This first request goes directly to the stream, so a missing answer is handled
                // here and not by the reopen retry in Query_Execution.
                bbb = new Bin2()
                {
                    Code = 0x0A,
                    CryptoKey = DefPass,
                    DestAddress = (ulong)NetAdress,
                    SourceAddress = 0
                };
                b = ((Bin2)(io.Query_Execution(bbb, true, false)));
                if (b != null && !b.ErrorOnLoad && b.Code == 0)
                {
                    break;
                }
                else
                {
                    // After a successful secondary binding the loop sends the version request
                    // again to the new address. Outside 248..253, or during the nested call, a
                    // failed answer ends with false.
                    if (NetAdress > 247 && NetAdress < 254 && !_secondaryInit)
                    {
                        // UseSecondaryAddress calls InitMeter, which calls this method again;
                        // there a missing answer is not met with another binding.
                        if (!UseSecondaryAddress(io, Serial, NetAdress))
                        {
                            string sMess = "Запрос на подключение - ошибка вторичной адресации";
                            callDebugMsg(string.Concat(DateTime.Now.ToString("O"), " -SmartOn- ", sMess, " - ", AccType != null ? AccType.ToString() : "Разраб."));
                            OpenExchange = false;
                            return false;
                        }
                    }
                    else
                    {
                        return false;
                    }
                }
            }

            // The whole data block is decoded as ASCII and stored as Version, which makes later
            // OpenConnect calls skip the version read.
            iOSVer = Encoding.ASCII.GetString(b.Data);
            Version = iOSVer;
            // Revision is cleared before the second request, so a failed read leaves it at 0.
            Revision = 0;
            Thread.Sleep(100);
            bbb = new Bin2()
            {
                Code = 0x0A,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress,
                SourceAddress = 0,
                Data = new byte[] { 1 }
            };
            // This request uses Query_Execution, so a missing answer can reopen the channel once
            // before it gives up.
            b = ((Bin2)(Query_Execution(io, bbb)));
            if (b == null || b.ErrorOnLoad || b.Code != 0x00 || b.Data.Length < 4)
                return false;
            // The first four data bytes form the revision, read in host byte order.
            Revision = BitConverter.ToUInt32(b.Data, 0);
            return true;
        }
        /// <summary>
        /// Чтение значения сетевого адреса прибора при вторичной адресации, в противном случае возвращается 0
        /// </summary>
        /// <param name="io"></param>
        /// <returns></returns>
        public virtual void ReadNet(IOStream io)
        {
            // Code 0x05 with one zero data byte. The first byte of a successful answer becomes
            // NetOnSerial.
            Bin2 bbb = new Bin2()
            {
                Code = 0x05,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress,
                SourceAddress = 0,
                Data = new byte[1]
            };
            System.Threading.Thread.Sleep(200);
            Bin2 b = (Bin2)(Query_Execution(io, bbb));
            if (b == null || b.ErrorOnLoad || b.Code != 0)
            {
                // A failed or missing answer is recorded as 0, which Restart and
                // UnuseSecondaryAddress treat as no usable address.
                NetOnSerial = 0;
            }
            else
            {
                NetOnSerial = b.Data[0];
            }
        }
        /// <summary>
        /// Чтение серийного номера прибора
        /// </summary>
        /// <param name="io"></param>
        /// <returns></returns>
        public virtual bool ReadSerial(IOStream io)
        {
            Thread.Sleep(100);
            Bin2 bbb = new Bin2()
            {
                Code = 0x03,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress,
                SourceAddress = 0,
            };
            Bin2 b = (Bin2)(Query_Execution(io, bbb));
            if (b == null || b.ErrorOnLoad || b.Code != 0x00 || b.Data.Length < 4)
                return false;
            // The source address of the answer replaces NetAdress, so a device reached through
            // broadcast is addressed directly from then on.
            if (b.SourceAddress != NetAdress)
                NetAdress = (byte)b.SourceAddress;
            // Serial is taken from the first four data bytes in host byte order.
            Serial = BitConverter.ToUInt32(b.Data, 0);
            return true;
        }
        /// <summary>
        /// Чтение нескольких параметров одной командой
        /// </summary>
        /// <param name="io"></param>
        /// <returns></returns>
        public bool InitMeter(IOStream io)
        {
            // The version, serial and code 0x44 requests run in this order, and any failure stops
            // the sequence and returns false.
            if (!ReadOSVersion(io))
                return false;

            if (!ReadSerial(io))
                return false;

            var bbb = new Bin2
                {
                    Code = 0x44,
                    CryptoKey = DefPass,
                    DestAddress = (ulong)NetAdress,
                    SourceAddress = 0
                };

            Thread.Sleep(100);
            var answer = (Bin2)Query_Execution(io, bbb);
            if ((answer == null) || answer.ErrorOnLoad || (answer.Code != 0x00) || (answer.Data.Length == 0))
                return false;

            // Example: Data[0] = 0x0C has bit 0x08 set, giving variant_100A, and bit 0x04 set,
            // giving Have_IT = true.
            Kind = ((answer.Data[0] & 0x08) > 0) ? DeviceKind.variant_100A : DeviceKind.variant_60A;
            Have_IT = ((answer.Data[0] & 0x04) > 0);
            return true;
        }
        /// <summary>
        /// Определение текущего параметра калибровки прибора
        /// </summary>
        /// <param name="io"></param>
        /// <returns></returns>
        public virtual CalibrType? GetCalibration(IOStream io)
        {
            string strRes = string.Empty;
            Thread.Sleep(100);
            // A code 0x42 frame without data reads the current setting. SetVerification and
            // UnSetVerification use the same frame to read and then write.
            Bin2 bbb = new Bin2()
            {
                Code = 0x42,
                SourceAddress = 0,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress
            };
            Bin2 b = (Bin2)(Query_Execution(io, bbb));
            // Failure is judged by the stream's IsError flag and a nonzero Code; an empty data
            // block also gives null.
            if (b == null || io.IsError || (b.Code > (byte)ErrorCode.Ok) || b.Data.Length == 0)
                return null;
            return (CalibrType)b.Data[0];
        }
        /// <summary>
        /// Установка параметров калибровки прибора
        /// </summary>
        /// <param name="io"></param>
        /// <param name="calibr"></param>
        /// <returns></returns>
        public virtual bool SetVerification(IOStream io, CalibrType calibr)
        {
            bool bResult = false;
            string strRes = string.Empty;
            Bin2 bbb = new Bin2()
            {
                Code = 0x42,
                SourceAddress = 0,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress
            };
            Thread.Sleep(100);
            byte cal = (byte)calibr;
            Bin2 b = (Bin2)(Query_Execution(io, bbb));
            // The current value is read first. A write is sent only when it differs from the
            // requested one.
            if (b != null && !io.IsError && b.Code <= (byte)ErrorCode.Ok && b.Data.Length != 0)
            {
                if (b.Data[0] == cal)
                {
                    bResult = true;
                }
                else
                {
                    // The write reuses the read frame, adding one data byte that holds the new
                    // value.
                    bbb.Data = new byte[] { cal };
                    b = (Bin2)(Query_Execution(io, bbb));
                    // A write succeeds on any non-error code; no data is needed in its answer.
                    if (b != null && !io.IsError && b.Code <= (byte)ErrorCode.Ok)
                    {
                        bResult = true;
                    }
                }
            }
            return bResult;
        }

        /// <summary>
        /// Проверка регистрационного номера
        /// </summary>
        /// <param name="io"></param>
        /// <returns></returns>
        public virtual bool UnSetVerification(IOStream io)
        {
            bool bResult = false;
            // With no access type set, the method switches to administrator with a fixed password.
            // The AccType setter closes access both when switching in and when switching back.
            // Afterwards only AccType is restored to null, and DefPass keeps the value set here.
            bool needReset = !AccType.HasValue;
            if (needReset)
            {
                AccType = AccessType.Администратор; DefPass = "02020202";
            }
            string strRes = string.Empty;
            Thread.Sleep(100);
            // This frame is built after DefPass may have been replaced, so it is encrypted with
            // the password that is current at this point.
            Bin2 bbb = new Bin2()
            {
                Code = 0x42,
                SourceAddress = 0,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress
            };
            Bin2 b = (Bin2)(Query_Execution(io, bbb));
            if (b != null && !io.IsError && b.Code <= (byte)ErrorCode.Ok && b.Data.Length != 0)
            {
                // The target value is 0, the Normal calibration type, and the write is skipped
                // when the device already reports it.
                if (b.Data[0] == 0)
                {
                    bResult = true;
                }
                else
                {
                    bbb.Data = new byte[1];
                    Thread.Sleep(100);
                    b = (Bin2)(Query_Execution(io, bbb));
                    if (b != null && !io.IsError && b.Code <= (byte)ErrorCode.Ok)
                    {
                        bResult = true;
                    }
                }
            }
            if (needReset)
            {
                AccType = null;
            }
            return bResult;
        }
        /// <summary>
        /// Текущие показания прибора
        /// </summary>
        /// <param name="io"></param>
        /// <param name="pars">Необходимые параметры</param>
        /// <returns>коллекция с перечнем запрошенных параметров в соответствии с ActualReadings или null если в процессе возникла ошибка </returns>
        public virtual Dictionary<ActualReadings, decimal> ActualReadings(IOStream io, params ActualReadings[] pars)
        {
            Dictionary<ActualReadings, decimal> readings = null;
            string strRes = string.Empty;

            // Each requested reading sets the bit at its enum value in a 33-bit mask; an enum
            // value of 33 or more throws ArgumentOutOfRangeException.
            BitArray ba = new BitArray(33);
            int max = -1;
            foreach (ActualReadings ar in pars)
            {
                ba[(int)ar] = true;
                max = Math.Max((int)ar, max);
            }
            // The mask is cut down to the highest requested index plus one, so with no parameters
            // it has length 0.
            ba.Length = max + 1;

            byte[] bar = Extensions.ToByteArray(ba);
            Bin2 query = new Bin2()
            {
                Code = 0xC2,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress,
                SourceAddress = 0,
                Data = bar
            };
            Bin2 answer = (Bin2)(Query_Execution(io, query));
            // Code 5 starts up to three repeats 300 ms apart. They stop early on a null answer or
            // on code 0, and they go on through any other nonzero code.
            if ((answer != null) && (answer.Code == 5))
            {
                int count = 3;
                do
                {
                    callDebugMsg("Ошибка: " + answer.Code.ToString() + " выполняем повтор.");
                    Thread.Sleep(300);
                    answer = (Bin2)(Query_Execution(io, query));
                } while ((--count > 0) && (answer != null) && (answer.Code != 0));
            }
            if ((answer == null) || (io.IsError) || (answer.Code > (byte)ErrorCode.Ok))
            {
                return readings;
            }
            // Data[6] holds the length of the mask the device returns, and the mask starts at byte
            // 7. Example: a length of 1 puts the mask in Data[7] and the values from Data[8]
            // onward.
            int length = answer.Data[6];
            bar = new byte[length];
            Array.Copy(answer.Data, 7, bar, 0, length);
            int off = 7 + length;
            // BitArray takes bits from each byte lowest bit first, so bit i is bit i%8 of mask
            // byte i/8. The values are packed in the same order as the set bits.
            ba = new BitArray(bar);
            readings = new Dictionary<ActualReadings, decimal>();
            for (int i = 0; i < ba.Length; i++)
            {
                if (ba[i])
                {
                    decimal val = 0;
                    // Width depends on the index: indexes 0..20 take four bytes, 21..28 take two
                    // and 29 and above take one.
                    int ln = (i < 21) ? 4 : ((i < 29) ? 2 : 1);
                    byte[] bb = new byte[ln];
                    // If a value would run past the end of the data, the whole result is null and
                    // no partial dictionary is returned.
                    if (answer.Data.Length < off + ln)
                    {
                        return null;
                    }
                    Array.Copy(answer.Data, off, bb, 0, ln);

                    if (ln == 4)
                    {
                        // Index 0 stays as the raw count, while every other four-byte value is
                        // divided by 1000. Example: bytes 10 27 00 00 give 10000, or 10.000 when i
                        // > 0.
                        val = BitConverter.ToUInt32(bb, 0);
                        if (i > 0)
                            val = val * 0.001M;
                    }
                    else if (ln == 2)
                    {
                        // Two-byte scaling is as follows: 21 and 24 are unsigned ×0.01; 22 and 23
                        // are ×0.002 on variant_100A and ×0.001 otherwise (1000 gives 2.000 or
                        // 1.000); 25, 26 and 28 are signed ×0.001; 27 is unsigned ×0.001.
                        if (i == 21 || i == 24)
                            val = BitConverter.ToUInt16(bb, 0) * 0.01M;
                        else if (i == 22 || i == 23)
                            val = BitConverter.ToUInt16(bb, 0) * ((Kind == DeviceKind.variant_100A) ? 0.002M : 0.001M);
                        else if (i == 25 || i == 26 || i == 28)
                            val = BitConverter.ToInt16(bb, 0) * 0.001M;
                        else
                            val = BitConverter.ToUInt16(bb, 0) * 0.001M;
                    }
                    else
                    {
                        // One-byte values are returned unscaled.
                        val = bb[0];
                    }
                    off += ln;
                    readings.Add((ActualReadings)i, val);
                }

            }
            return readings;
        }

        /// <summary>
        /// Returns null without any request when Revision is below 341. Otherwise it returns two
        /// values taken from a code 0xC5 answer.
        /// </summary>
        public float[] GetFi(IOStream io)
        {
            if (Revision < 341)
                return null;
            else
            {
                Thread.Sleep(100);
                Bin2 bbb = new Bin2()
                {
                    Code = 0xC5,
                    CryptoKey = DefPass,
                    DestAddress = (ulong)NetAdress,
                    SourceAddress = 0
                };

                Bin2 result = (Bin2)(Query_Execution(io, bbb));
                // Uses the same code-5 repeat loop as ActualReadings.
                if ((result != null) && (result.Code == 5))
                {
                    int count = 3;
                    do
                    {
                        callDebugMsg("Ошибка: " + result.Code.ToString() + " выполняем повтор.");
                        Thread.Sleep(300);
                        result = (Bin2)(Query_Execution(io, bbb));
                    } while ((--count > 0) && (result != null) && (result.Code != 0));
                }
                if ((result == null) || result.ErrorOnLoad || (result.Code != 0x00) || (result.Data.Length < 6))
                    return null;

                Bin2 b = ((Bin2)result);
                // The first value is the raw signed 16-bit number at bytes 0..1. The second is the
                // signed 32-bit number at bytes 2..5 divided by 1000 and rounded to four places;
                // for example, 1500 gives 1.5.
                return new float[] { BitConverter.ToInt16(b.Data, 0), (float)Math.Round(BitConverter.ToInt32(b.Data, 2) / 1000f, 4) };
            }
        }
        /// <summary>
        /// Команда перезапуска прибора
        /// </summary>
        /// <param name="io"></param>
        /// <returns></returns>
        public virtual bool Restart(IOStream io)
        {
            // Code 0xA5 is sent first. Afterwards the method waits for the device to answer
            // version requests again.
            Bin2 bbb = new Bin2()
            {
                Code = 0xA5,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress,
                SourceAddress = 0
            };
            Bin2 b = (Bin2)(Query_Execution(io, bbb));
            if (b == null || b.ErrorOnLoad || b.Code != 0x00)
                return false;
            // When a network byte was read earlier, the device is addressed through it after the
            // restart.
            if (NetOnSerial > 0)
                NetAdress = NetOnSerial;

            // Access is treated as closed after the five-second pause. The device must then be
            // reopened by the next OpenConnect.
            Thread.Sleep(5000);
            OpenExchange = false;
            Utils.DoEvents();
            var start = DateTime.Now;
            // Version reads are retried for about 55 seconds, with no pause of their own between
            // tries. Each try may itself trigger a secondary binding.
            do
            {
                if (ReadOSVersion(io))
                    return true;
            }
            while ((DateTime.Now - start).TotalMilliseconds <= 55000);
            return false;
        }
        /// <summary>
        /// Команда чтения статуса прибора
        /// </summary>
        /// <param name="io"></param>
        /// <param name="status"></param>
        /// <param name="reason"></param>
        /// <returns></returns>
        public uint ReadStatus(IOStream io, out byte[] status, out byte reason)
        {
            // status stays all zeros and reason stays 0 on every failure path.
            status = new byte[4];
            reason = 0;
            // A return of 0 is the failure value, so a device value of 0 cannot be told apart from
            // a failure.
            if (Revision < 362)
                return 0;
            string sMess;
            // Access is reopened before every status read.
            if (!(OpenConnect(io, out sMess)))
                return 0;

            Bin2 query = new Bin2()
            {
                Code = 0xC6,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress,
                SourceAddress = 0
            };
            Bin2 result = (Bin2)(Query_Execution(io, query));

            if ((result == null) || result.ErrorOnLoad || (result.Code != 0x00) || (result.Data.Length < 9))
                return 0;
            // Bytes 0..3 are copied to status, bytes 4..7 form the returned number and byte 8 is
            // reason; this needs at least 9 data bytes.
            Array.Copy(result.Data, 0, status, 0, 4);
            uint time = BitConverter.ToUInt32(result.Data, 4);
            reason = result.Data[8];
            return time;
        }
        /// <summary>
        /// Выполняет команду использования вторичной сетевой адресации, проверяет ответ. В случае успеха возвращает TRUE 
        /// </summary>
        /// <param name="io"></param>
        /// <param name="serial">Серийный номер</param>
        /// <param name="net">Устанавливаемый сетевой адрес (вторичный) 253 - по умолчанию</param>
        /// <returns></returns>
        public bool UseSecondaryAddress(IOStream io, uint serial, byte net = 253)
        {
            bool secondTry = false;
            Bin2 bbb;
            while (true)
            {
                // The binding request goes to broadcast address 0xFF with anotherNet set, so the
                // device is picked out by the serial number in the data and not by its address.
                bbb = new Bin2()
                {
                    Code = 0x04,
                    CryptoKey = DefPass,
                    DestAddress = (ulong)0xFF,
                    SourceAddress = 0
                };
                List<byte> data = new List<byte>();
                data.Add(net);
                data.Add(0x32);
                // The data is the new address, the byte 0x32 and the serial in host byte order;
                // for example, serial 0x01020304 is sent as 04 03 02 01 on little-endian hosts.
                data.AddRange(BitConverter.GetBytes(serial));
                bbb.Data = data.ToArray();
                bbb = (Bin2)(io.Query_Execution(bbb, true, true));
                // Codes 0 and 0x02 are accepted. After a first failure the current address is
                // released with UnuseSecondaryAddress, and one more try is made.
                if ((bbb != null) && (!bbb.ErrorOnLoad) && (bbb.Code == 0 || bbb.Code == 0x02))
                    break;
                else
                {
                    if (secondTry) return false;
                    UnuseSecondaryAddress(io);
                    secondTry = true;
                }
            }
            // With code 0x02, the binding counts only if the answer comes from the requested
            // address.
            if ((bbb.Code == 0x02) && (bbb.SS != net))
                return false;
            NetAdress = net;
            Thread.Sleep(100);
            // The flag stops the nested InitMeter from starting another binding, and the finally
            // block clears it even when InitMeter throws.
            _secondaryInit = true;
            try
            {
                if (!InitMeter(io))
                    return false;
            }
            finally { _secondaryInit = false; }
            return true;
        }
        /// <summary>
        /// Выполнение команды отключения всех приборов от вторичной сетевой адресации
        /// </summary>
        /// <param name="io"></param>
        public static void UnuseAllSecondaryAddress(IOStream io)
        {
            // The static broadcast variant is sent with no crypto key and does not wait for an
            // answer.
            Bin2 bbb = new Bin2()
            {
                Code = 0x04,
                CryptoKey = null,
                DestAddress = (ulong)0xFF,
                SourceAddress = 0
            };
            io.Query_Execution(bbb, false, true);
        }
        /// <summary>
        /// Выполнение команды отключения от вторичной сетевой адресации
        /// </summary>
        /// <param name="io"></param>
        public void UnuseSecondaryAddress(IOStream io)
        {
            // The release request is addressed to the current NetAdress and is sent without the
            // lock or retry of Query_Execution.
            Bin2 bbb = new Bin2()
            {
                Code = 0x04,
                CryptoKey = DefPass,
                DestAddress = (ulong)NetAdress,
                SourceAddress = 0
            };
            bbb = (Bin2)(io.Query_Execution(bbb, true, true));
            if ((bbb == null) || bbb.ErrorOnLoad || (bbb.Code != 0x00))
            {
                // If the release fails, NetAdress changes only when NetOnSerial is a usable
                // primary address in the range 1..247.
                if (NetOnSerial > 0 && NetOnSerial < 248)
                {
                    NetAdress = NetOnSerial;
                }
            }
            else
            {
                // After a successful release the device is addressed by the source address in its
                // answer, and access is treated as closed.
                NetAdress = bbb.SS;
                OpenExchange = false;
            }
        }
        /// <summary>
        /// Установка времени
        /// </summary>
        /// <param name="io"></param>
        /// <param name="pass"></param>
        /// <returns></returns>
        public DateTime? SetDateTime(IOStream io, string pass = "")
        {
            string sMess;
            // Access is opened before the time is written; the pass parameter takes no part in the
            // exchange.
            if (!(OpenConnect(io, out sMess)))
                return null;

            // This frame sets no CryptoKey, unlike most other requests.
            Bin2 bbb = new Bin2()
                {
                    Code = 0x02,
                    DestAddress = (ulong)NetAdress
                };

            // The time is taken one second ahead, and the year is stored as an offset from 2000 in
            // a single byte.
            var softdt = DateTime.Now.AddSeconds(1);
            byte[] bDtTmp = {
                (byte)(softdt.Year - 2000),
                (byte)softdt.Month,
                (byte)softdt.Day,
                (byte)softdt.Hour,
                (byte)softdt.Minute,
                (byte)softdt.Second};

            bbb.Data = Utils.BytesToBCD(bDtTmp);
            Bin2 answer = (Bin2)(Query_Execution(io, bbb));
            if ((answer == null) || answer.ErrorOnLoad || (answer.Code != 0x00))
                return null;
            // The value returned is the local time that was sent, not a time read back from the
            // device.
            return softdt;
        }

        #endregion
        protected virtual void callDebugMsg(String msg)
        {
            // The handler list is copied to a local first, so an unsubscribe between the null
            // check and the call cannot leave a null delegate.
            DebugMsg tmp = OnDebugMsg;
            if (tmp != null)
                tmp(this, new EventMsgArgs(msg, Serial));
        }
    }
}
