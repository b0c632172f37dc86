/*
 * Reads a device configuration image from a byte array into the Block_0 to Block_F settings
 * objects held by Map. Constructing a Map also fills the event-text and parameter-description
 * lists. The detailed parse checks the size and checksum of the main block and reads its fixed
 * offsets. It then takes each optional block's address and length from the table at bytes 48 to 95
 * and checks that block's trailing checksum before reading it. A main-block failure stops the
 * parse, while a failure in blocks A to F becomes a message and the next block is still tried.
 */
using System;
using System.Collections;
using System.Collections.Generic;

using System.Linq;
using System.Text;
using Dravonex.Checksums;

namespace Dravonex.Devices.SmartOn
{
    public partial class Map
    {
        /// <summary>
        /// Fills the four lookup lists in a fixed order, and an entry has no key other than its
        /// position, so inserting or removing a line shifts every later index. JurEventList gets 16
        /// texts, one per bit of a 16-bit mask as the trailing hex comments show. JurPKEList gets
        /// 8, BDPar 78 (positions 0 to 77) and CurValues 33 (0 to 32). The 78 BDPar entries match
        /// the 78 characters kept in each archive bit string read from block E. The Block_0 to
        /// Block_F field initializers run before this body.
        /// </summary>
        public Map()
        {
            #region load journales

            // The first two texts are the same event, once for journal 1 (mask 0001) and once for
            // journal 2 (mask 0002). Removing either one would move every later text to a
            // different bit position from the one its comment gives.
            JurEventList.Add("Отключение питания"); // для журнала 1 - 0001
            JurEventList.Add("Отключение питания"); // для журнала 2 - 0002
            JurEventList.Add("Открытие крышки"); //0004
            JurEventList.Add("Отключение нагрузки");//0008
            // This text has no mask comment. By its position it is the fifth entry, mask 0010,
            // between 0008 and 0020.
            JurEventList.Add("Параметризация счетчика (только коды событий с битом 7 = 1)");
            JurEventList.Add("Воздействие на счетчик магнитного поля");//0020
            JurEventList.Add("Превышение разности токов в фазном и нулевом проводе предельного значения");//0040
            JurEventList.Add("Установка часов");//0080
            JurEventList.Add("Изменение состояния линий АСУНО");//0100
            JurEventList.Add("Обработка интерфейсной команды");//0200
            JurEventList.Add("Изменение регистра флагов");//0400
            JurEventList.Add("Изменение сокращенного статуса");//0800
            JurEventList.Add("Обработка интерфейсной команды через UART1");//1000
            JurEventList.Add("Обработка интерфейсной команды через UART2");//2000
            JurEventList.Add("Обработка интерфейсной команды через UART3");//4000
            // Sixteenth and last event text, mask 8000, the top bit of the 16-bit mask. The count
            // of 16 matches the 16 characters of each journal bit string BS1 and BS2.
            JurEventList.Add("Попытка несанкционированного доступа");//8000

            #endregion
            #region load pke_jur
            // Eight power-quality event texts. Positions 0 to 3 cover voltage and 4 to 7
            // frequency, each as an upper/lower pair for two limit kinds, so order matters just as
            // in JurEventList.
            JurPKEList.Add("Выход значения напряжения за верхний предел НДЗ");
            JurPKEList.Add("Выход значения напряжения за нижний предел НДЗ");
            JurPKEList.Add("Выход значения напряжения за верхний предел ПДЗ");
            JurPKEList.Add("Выход значения напряжения за нижний предел ПДЗ");
            JurPKEList.Add("Выход значения частоты за верхний предел НДЗ");
            JurPKEList.Add("Выход значения частоты за нижний предел НДЗ");
            JurPKEList.Add("Выход значения частоты за верхний предел ПДЗ");
            JurPKEList.Add("Выход значения частоты за нижний предел ПДЗ");
            #endregion

            #region load правила разбора статистики из устройства

            #region load BD satistiki unit 4
            //EnergyHistory
            //0
            BDPar.Add(
            new BDDescriber(
                "Статус счетчика (полный)",
                4, 1.0, "", false, false, 1, 2, 0, 0));
            //1
            BDPar.Add(
            new BDDescriber(
                "Статус счетчика (краткий)",
                1, 1.0, "", false, false, 1, 2, 0, 0));
            //2
            BDPar.Add(
            new BDDescriber(
                "A+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //3
            BDPar.Add(
            new BDDescriber(
                "A1+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //4
            BDPar.Add(
            new BDDescriber(
                "A2+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //5
            BDPar.Add(
            new BDDescriber(
                "A3+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //6
            BDPar.Add(
            new BDDescriber(
                "A4+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //7
            BDPar.Add(
            new BDDescriber(
                "A-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //8
            BDPar.Add(
            new BDDescriber(
                "A1-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //9
            BDPar.Add(
            new BDDescriber(
                "A2-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //10
            BDPar.Add(
            new BDDescriber(
                "A3-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //11
            BDPar.Add(
            new BDDescriber(
                "A4-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //12
            BDPar.Add(
            new BDDescriber(
                "R+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //13
            BDPar.Add(
            new BDDescriber(
                "R1+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //14
            BDPar.Add(
            new BDDescriber(
                "R2+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //15
            BDPar.Add(
            new BDDescriber(
                "R3+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //16
            BDPar.Add(
            new BDDescriber(
                "R4+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //17
            BDPar.Add(
            new BDDescriber(
                "R-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //18
            BDPar.Add(
            new BDDescriber(
                "R1-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //19
            BDPar.Add(
            new BDDescriber(
                "R2-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //20
            BDPar.Add(
            new BDDescriber(
                "R3-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //21
            BDPar.Add(
            new BDDescriber(
                "R4-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //EnergyDiffHistory
            //22
            BDPar.Add(
            new BDDescriber(
                "Приращение A+",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //23
            BDPar.Add(
            new BDDescriber(
                "Приращение A1+",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //24
            BDPar.Add(
            new BDDescriber(
                "Приращение A2+",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //25
            BDPar.Add(
            new BDDescriber(
                "Приращение A3+",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //26
            BDPar.Add(
            new BDDescriber(
                "Приращение A4+",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //27
            BDPar.Add(
            new BDDescriber(
                "Приращение A-",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //28
            BDPar.Add(
            new BDDescriber(
                "Приращение A1-",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //29
            BDPar.Add(
            new BDDescriber(
                "Приращение A2-",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //30
            BDPar.Add(
            new BDDescriber(
                "Приращение A3-",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //31
            BDPar.Add(
            new BDDescriber(
                "Приращение A4-",
                4, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //32
            BDPar.Add(
            new BDDescriber(
                "Приращение R+",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //33
            BDPar.Add(
            new BDDescriber(
                "Приращение R1+",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //34
            BDPar.Add(
            new BDDescriber(
                "Приращение R2+",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //35
            BDPar.Add(
            new BDDescriber(
                "Приращение R3+",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //36
            BDPar.Add(
            new BDDescriber(
                "Приращение R4+",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //37
            BDPar.Add(
            new BDDescriber(
                "Приращение R-",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //38
            BDPar.Add(
            new BDDescriber(
                "Приращение R1-",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //39
            BDPar.Add(
            new BDDescriber(
                "Приращение R2-",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //40
            BDPar.Add(
            new BDDescriber(
                "Приращение R3-",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //41
            BDPar.Add(
            new BDDescriber(
                "Приращение R4-",
                4, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //EnergyDiffHistoryINT
            //42
            BDPar.Add(
            new BDDescriber(
                "Приращение A+",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //43
            BDPar.Add(
            new BDDescriber(
                "Приращение A1+",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //44
            BDPar.Add(
            new BDDescriber(
                "Приращение A2+",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //45
            BDPar.Add(
            new BDDescriber(
                "Приращение A3+",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //46
            BDPar.Add(
            new BDDescriber(
                "Приращение A4+",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //47
            BDPar.Add(
            new BDDescriber(
                "Приращение A-",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //48
            BDPar.Add(
            new BDDescriber(
                "Приращение A1-",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //49
            BDPar.Add(
            new BDDescriber(
                "Приращение A2-",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //50
            BDPar.Add(
            new BDDescriber(
                "Приращение A3-",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //51
            BDPar.Add(
            new BDDescriber(
                "Приращение A4-",
                2, 0.001, "кВт·ч", false, false, 3, 2, 2, 9));
            //52
            BDPar.Add(
            new BDDescriber(
                "Приращение R+",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //53
            BDPar.Add(
            new BDDescriber(
                "Приращение R1+",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //54
            BDPar.Add(
            new BDDescriber(
                "Приращение R2+",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //55
            BDPar.Add(
            new BDDescriber(
                "Приращение R3+",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //56
            BDPar.Add(
            new BDDescriber(
                "Приращение R4+",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //57
            BDPar.Add(
            new BDDescriber(
                "Приращение R-",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //58
            BDPar.Add(
            new BDDescriber(
                "Приращение R1-",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //59
            BDPar.Add(
            new BDDescriber(
                "Приращение R2-",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //60
            BDPar.Add(
            new BDDescriber(
                "Приращение R3-",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //61
            BDPar.Add(
            new BDDescriber(
                "Приращение R4-",
                2, 0.001, "кВар·ч", false, false, 3, 2, 2, 13));
            //StatisticHistory
            //62
            BDPar.Add(
            new BDDescriber(
                "Напряжение, среднее значение",
                2, 0.01, "В", false, false, 4, 2, 11, 0));
            //63
            BDPar.Add(
            new BDDescriber(
                "Напряжение, минимальное значение",
                2, 0.01, "В", false, false, 0, 2, 11, 0));
            //64
            BDPar.Add(
            new BDDescriber(
                "Напряжение, максимальное значение",
                2, 0.01, "В", false, false, 0, 2, 11, 0));
            //65
            BDPar.Add(
            new BDDescriber(
                "Ток в фазном проводе, среднее значение",
                2, 0.001, "А", true, false, 4, 2, 10, 0));
            //66
            BDPar.Add(
            new BDDescriber(
                "Ток в фазном проводе, минимальное значение",
                2, 0.001, "А", true, false, 0, 2, 10, 0));
            //67
            BDPar.Add(
            new BDDescriber(
                "Ток в фазном проводе, максимальное значение",
                2, 0.001, "А", true, false, 0, 2, 10, 0));
            //68
            BDPar.Add(
            new BDDescriber(
                "Ток в нулевом проводе, среднее значение",
                2, 0.001, "А", true, false, 4, 2, 10, 0));
            //69
            BDPar.Add(
            new BDDescriber(
                "Ток в нулевом проводе, минимальное значение",
                2, 0.001, "А", true, false, 0, 2, 10, 0));
            //70
            BDPar.Add(
            new BDDescriber(
                "Ток в нулевом проводе, максимальное значение",
                2, 0.001, "А", true, false, 0, 2, 10, 0));
            //71
            BDPar.Add(
            new BDDescriber(
                "Частота, среднее значение",
                2, 0.01, "Гц", false, false, 4, 2, 13, 0));
            //72
            BDPar.Add(
            new BDDescriber(
                "Частота, минимальное значение",
                2, 0.01, "Гц", false, false, 0, 2, 13, 0));
            //73
            BDPar.Add(
            new BDDescriber(
                "Частота, максимальное значение",
                2, 0.01, "Гц", false, false, 0, 2, 13, 0));
            //74
            BDPar.Add(
            new BDDescriber(
                "Среднее значение разностей СКЗ токов",
                2, 0.01, "%", false, false, 4, 2, 0, 0));
            //75
            BDPar.Add(
            new BDDescriber(
                "Среднее значение активной мощности",
                2, 0.001, "кВт", false, true, 4, 2, 8, 1));
            //76
            BDPar.Add(
            new BDDescriber(
                "Среднее значение реактивной мощности",
                2, 0.001, "кВар", false, true, 4, 2, 8, 5));
            //77
            BDPar.Add(
            new BDDescriber(
                "Среднее значение коэффициента мощности",
                2, 0.001, "", false, false, 4, 2, 0, 0));
            #endregion
            #region load polya tekushih znacheniy
            //0
            CurValues.Add(
            new BDDescriber(
                "Статус счетчика (полный)",
                4, 1.0, "", false, false, 1, 2, 0, 0));
            //1
            CurValues.Add(
            new BDDescriber(
                "A+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //2
            CurValues.Add(
            new BDDescriber(
                "A1+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //3
            CurValues.Add(
            new BDDescriber(
                "A2+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //4
            CurValues.Add(
            new BDDescriber(
                "A3+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //5
            CurValues.Add(
            new BDDescriber(
                "A4+",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //6
            CurValues.Add(
            new BDDescriber(
                "A-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //7
            CurValues.Add(
            new BDDescriber(
                "A1-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //8
            CurValues.Add(
            new BDDescriber(
                "A2-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //9
            CurValues.Add(
            new BDDescriber(
                "A3-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //10
            CurValues.Add(
            new BDDescriber(
                "A4-",
                4, 0.001, "кВт·ч", false, false, 2, 2, 2, 9));
            //11
            CurValues.Add(
            new BDDescriber(
                "R+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //12
            CurValues.Add(
            new BDDescriber(
                "R1+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //13
            CurValues.Add(
            new BDDescriber(
                "R2+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //14
            CurValues.Add(
            new BDDescriber(
                "R3+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //15
            CurValues.Add(
            new BDDescriber(
                "R4+",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //16
            CurValues.Add(
            new BDDescriber(
                "R-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //17
            CurValues.Add(
            new BDDescriber(
                "R1-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //18
            CurValues.Add(
            new BDDescriber(
                "R2-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //19
            CurValues.Add(
            new BDDescriber(
                "R3-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //20
            CurValues.Add(
            new BDDescriber(
                "R4-",
                4, 0.001, "кВар·ч", false, false, 2, 2, 2, 13));
            //21
            CurValues.Add(
            new BDDescriber(
                "Напряжение, СКЗ",
                2, 0.01, "В", false, false, 1, 2, 11, 0));
            //22
            CurValues.Add(
            new BDDescriber(
                "Ток в фазном проводе, СКЗ ",
                2, 0.001, "А", true, false, 1, 2, 10, 0));
            //23
            CurValues.Add(
            new BDDescriber(
                "Ток в нулевом проводе, СКЗ",
                2, 0.001, "А", true, false, 1, 2, 10, 0));
            //24
            CurValues.Add(
            new BDDescriber(
                "Частота",
                2, 0.01, "Гц", false, false, 1, 2, 13, 0));
            //25
            CurValues.Add(
            new BDDescriber(
                "Активная мощность",
                2, 0.001, "кВт", false, true, 1, 2, 8, 1));
            //26
            CurValues.Add(
            new BDDescriber(
                "Реактивная мощность",
                2, 0.001, "кВар", false, true, 1, 2, 8, 5));
            //27
            CurValues.Add(
            new BDDescriber(
                "Полная мощность",
                2, 0.001, "кВА", false, false, 1, 2, 8, 9));
            //28
            CurValues.Add(
            new BDDescriber(
                "Коэффициент мощности",
                2, 0.001, "", false, false, 1, 2, 0, 0));
            //29
            CurValues.Add(
            new BDDescriber(
                "Индекс сезона",
                1, 1, "", false, true, 1, 2, 0, 0));
            //30
            CurValues.Add(
            new BDDescriber(
                "Тип дня",
                1, 1, "", false, false, 1, 2, 0, 0));
            //31
            CurValues.Add(
            new BDDescriber(
                "Индекс текущего тарифа",
                1, 1, "", false, false, 1, 2, 0, 0));
            //32
            CurValues.Add(
            new BDDescriber(
                "Регистр флагов",
                1, 1, "", false, false, 1, 2, 0, 0));
            #endregion

            #endregion
        }

        #region utils and serv class

        /// <summary>
        /// Builds an uppercase hex string with two digits per byte, in array order. {0x01, 0xAB}
        /// gives "01AB" and an empty array gives an empty string. The main-block password fields
        /// and the frame address and mask bytes go through this.
        /// </summary>
        private static string BytesToHexString(byte[] bbs)
        {
            string Hex = string.Empty;
            foreach (byte b in bbs)
                Hex += b.ToString("X2");
            return Hex;
        }
        /// <summary>
        /// Returns the byte as exactly 8 binary characters, most significant bit first, padded with
        /// leading zeros, so 5 gives "00000101". All the bit-field slicing by Substring below
        /// relies on this fixed width and order.
        /// </summary>
        private static string Byte2Bin(byte b)
        {
            return Convert.ToString(b, 2).PadLeft(8, '0');
        }
        /// <summary>
        /// Parses a binary string back to a byte, so "0101" gives 5. Characters other than 0 and 1
        /// make Convert.ToByte throw a FormatException, which the block try/catch would report.
        /// </summary>
        private static byte Bin2Byte(string s)
        {
            return Convert.ToByte(s, 2);
        }

        /// <summary>
        /// Converts each packed BCD byte to its decimal value, so 0x59 gives 59. A byte with either
        /// nibble above 9, such as 0x5A, becomes 0. The output has the same length as the input.
        /// </summary>
        private static byte[] BCDToBytes(byte[] Data)
        {
            byte[] res = new byte[Data.Length];
            for (int i = 0; i < Data.Length; i++)
            {
                int hb = (Data[i] & 0xf0) / 0x10;
                int lb = (Data[i] & 0x0f);
                if ((hb > 9) || (lb > 9))
                {
                    res[i] = 0x00;
                }
                else
                {
                    res[i] = (byte)((hb * 10) + lb);
                }
            }
            return res;
        }

        /// <summary>
        /// Checks a region whose checksum byte directly follows its data. The bytes from adr_beg up
        /// to but not including adr_CRC go to DravonexCRC8, and its result is compared with
        /// map[adr_CRC]. For the main block (0, 130) that is bytes 0 to 129 against byte 130, so
        /// the array needs at least 131 bytes.
        /// </summary>
        public bool Check_CRC(byte[] map, uint adr_beg, uint adr_CRC)
        {
            // Rejects a reversed or empty range and a checksum address past the end before any
            // copying, so a bad address table yields false instead of an exception. A block of
            // length 1 gives adr_beg equal to adr_CRC and also returns false.
            if ((adr_beg >= adr_CRC) || (map.Length <= adr_CRC) || ((map.Length < adr_beg)))
            {
                return false;
            }
            // The buffer holds exactly the covered bytes. Its length adr_CRC - adr_beg is positive
            // here because of the check above.
            byte[] bf = new byte[adr_CRC - adr_beg];
            Array.Copy(map, adr_beg, bf, 0, adr_CRC - adr_beg);
            if (new DravonexCRC8(bf).getResult() == map[adr_CRC])
            {
                return true;
            }
            return false;
        }

        #endregion serv functions
        #region DeCompil Block

        /// <summary>
        /// Returns true only when the detailed parse produced no messages. The parsed values are
        /// stored into the block objects either way.
        /// </summary>
        public bool DeCompil(byte[] map)
        {
            return DeCompilDetail(map).Count == 0;
        }

        /// <summary>
        /// Returns the list of problems found; an empty list means every present block matched its
        /// checksum and was read without an exception. Values are written straight into Bl_0 to
        /// Bl_F as they are read, so after a failure the objects hold a mix of new and previous
        /// values. Blocks A to F are handled in that order. A block whose length field is zero is
        /// skipped without a message and keeps what it held before.
        /// </summary>
        public List<string> DeCompilDetail(byte[] map)
        {
            List<string> decomilInfo = new List<string>();
            // Images shorter than 104 bytes stop here with one message. An image of 104 to 130
            // bytes passes this test but then gets the checksum message, because the main-block
            // check needs byte 130 to exist.
            if (map.Length < 104)
            {
                decomilInfo.Add("Размер конфигурации меньше минимального. Разбор прерван.");
                return decomilInfo;
            }
            // The main-block checksum covers bytes 0 to 129 and sits at byte 130. Once it passes,
            // every fixed offset read below, up to 130, is inside the array.
            if (!Check_CRC(map, 0, 130))
            {
                decomilInfo.Add("Не совпадает контрольная сумма основного блока. Разбор прерван.");
                return decomilInfo;
            }
            // Any exception while reading the main block aborts the whole parse with a single
            // message. Bl_0 fields already assigned keep their new values.
            try
            {
                Bl_0.NetAdr = map[0];
                string s;
                // Each UART byte (byte 1 for UART1, 2 for UART2, 3 for UART3) is split through its
                // binary text. The top 2 bits go to _P, the next 2 to _F and the low 4 to _S. For
                // example 0x45 is 01000101, giving P = 1, F = 0, S = 5.
                s = Byte2Bin(map[1]);
                Bl_0.UART1_P = Bin2Byte(s.Substring(0, 2));
                Bl_0.UART1_F = Bin2Byte(s.Substring(2, 2));
                Bl_0.UART1_S = Bin2Byte(s.Substring(4, 4));

                s = Byte2Bin(map[2]);
                Bl_0.UART2_P = Bin2Byte(s.Substring(0, 2));
                Bl_0.UART2_F = Bin2Byte(s.Substring(2, 2));
                Bl_0.UART2_S = Bin2Byte(s.Substring(4, 4));

                s = Byte2Bin(map[3]);
                Bl_0.UART3_P = Bin2Byte(s.Substring(0, 2));
                Bl_0.UART3_F = Bin2Byte(s.Substring(2, 2));
                Bl_0.UART3_S = Bin2Byte(s.Substring(4, 4));

                // Bytes 4 to 11 are copied one to one into the eight bank_ properties, in the
                // order the property names run.
                Bl_0.bank_a0a1 = map[4];
                Bl_0.bank_a2a3 = map[5];
                Bl_0.bank_a4a5 = map[6];
                Bl_0.bank_a6a7 = map[7];
                Bl_0.bank_a8a9 = map[8];
                Bl_0.bank_aaab = map[9];
                Bl_0.bank_acad = map[10];
                Bl_0.bank_aeaf = map[11];
                // BitConverter reads in the host byte order, which is little-endian on common
                // platforms, so byte 12 is the low byte of ramfram. The same holds for every
                // multi-byte field read below.
                Bl_0.ramfram = BitConverter.ToUInt16(map, 12);
                Bl_0.ADE7953 = map[14];
                // Summer/winter time switching counts as present only when both month bytes are
                // nonzero: byte 25 for summer and byte 28 for winter. Each group runs hour, day,
                // month: summer at 23 to 25, then winter at 26 to 28. This is not the order in
                // which the properties are declared.
                if ((map[25] != 0) && (map[28] != 0))
                {
                    try
                    {
                        Bl_0.Plv_h = map[23];
                        Bl_0.Plv_d = map[24];
                        Bl_0.Plv_m = map[25];
                        Bl_0.Pzv_h = map[26];
                        Bl_0.Pzv_d = map[27];
                        Bl_0.Pzv_m = map[28];
                        Bl_0.SummerWinter = true;
                    }
                    catch
                    {
                        Bl_0.SummerWinter = false;
                    }
                }
                else
                {
                    // With either month zero, the six Plv_/Pzv_ values are not touched. They keep
                    // the Block_0 defaults or whatever an earlier parse stored.
                    Bl_0.SummerWinter = false;
                }
                // Encoding.Default is the system ANSI code page on .NET Framework but UTF-8 on
                // .NET Core and later. The same name bytes can therefore decode differently
                // depending on the runtime.
                Encoding cce = Encoding.Default;
                Bl_0.Len_ASCII = map[22];
                Bl_0.Adr_ASCII = BitConverter.ToUInt32(map, 18);
                if (Bl_0.Len_ASCII != 0)
                {
                    // The name is read from the absolute image address in bytes 18 to 21, with the
                    // length from byte 22, so it may lie outside the 131-byte main block. An
                    // address plus length past the array end throws and aborts the parse through
                    // the outer catch. With length zero, PointName is left unchanged.
                    Bl_0.PointName = cce.GetString(map, (int)Bl_0.Adr_ASCII, (int)Bl_0.Len_ASCII);
                }
                Bl_0.PowerOut = map[29];
                Bl_0.Lim_Energi = BitConverter.ToUInt16(map, 30);
                Bl_0.Lim_Power = BitConverter.ToUInt16(map, 32);
                Bl_0.ControlIO = map[121];
                // Bytes 122 to 125 and 126 to 129 each become an 8-character uppercase hex string,
                // first byte first. For example, bytes 01 02 0A FF give "01020AFF".
                Bl_0.Pass1 = BytesToHexString(new byte[] { map[122], map[123], map[124], map[125] });
                Bl_0.Pass2 = BytesToHexString(new byte[] { map[126], map[127], map[128], map[129] });

                // Bytes 48 to 95 hold six address/length pairs of 4 bytes each, one pair per
                // block: 48/52 for A, 56/60 for B, and so on up to 88/92 for F. The block readers
                // below take these values from the image again, not from Bl_0. The int cast is
                // unchecked by default, so a stored value above 2147483647 becomes negative.
                Bl_0.adr_a = (int)BitConverter.ToUInt32(map, 48);
                Bl_0.len_a = (int)BitConverter.ToUInt32(map, 52);
                Bl_0.adr_b = (int)BitConverter.ToUInt32(map, 56);
                Bl_0.len_b = (int)BitConverter.ToUInt32(map, 60);
                Bl_0.adr_c = (int)BitConverter.ToUInt32(map, 64);
                Bl_0.len_c = (int)BitConverter.ToUInt32(map, 68);
                Bl_0.adr_d = (int)BitConverter.ToUInt32(map, 72);
                Bl_0.len_d = (int)BitConverter.ToUInt32(map, 76);
                Bl_0.adr_e = (int)BitConverter.ToUInt32(map, 80);
                Bl_0.len_e = (int)BitConverter.ToUInt32(map, 84);
                Bl_0.adr_f = (int)BitConverter.ToUInt32(map, 88);
                Bl_0.len_f = (int)BitConverter.ToUInt32(map, 92);
                // AdrBufPower comes from bytes 104 to 107, just past the address table, and
                // UART_Access from byte 108.
                Bl_0.AdrBufPower = BitConverter.ToUInt32(map, 104);

                Bl_0.UART_Access = map[108];
            }
            catch (Exception e)
            {
                // Ends the parse. The main-block failure is the only message reported, and blocks
                // A to F are not attempted.
                decomilInfo.Add("Исключительная ситуация при разборе основного блока конфигурации. Разбор прерван. Ошибка: " + e.Message);
                return decomilInfo;
            }

            // Block A is present only when its 4-byte length at offset 52 is nonzero. A block
            // occupies len_block bytes from its address, and its last byte is the checksum over
            // the bytes before it. For example, address 200 with length 50 checks bytes 200 to 248
            // against byte 249. Every later block follows the same pattern.
            uint len_block = BitConverter.ToUInt32(map, 52);
            if (len_block != 0)
            {
                int adr = (int)BitConverter.ToUInt32(map, 48);
                // A checksum mismatch or an out-of-range block adds a message and skips only this
                // block. Parsing goes on with block B.
                if (!Check_CRC(map, (uint)adr, (uint)(adr + len_block - 1)))
                {
                    decomilInfo.Add("Не совпадает контрольная сумма блока А-описание тарификации.");
                }
                else
                {
                    try
                    {
                        // The stored checksum is saved first, while adr still holds the block
                        // start.
                        Bl_A.CRC = map[adr + len_block - 1];

                        // adr moves on after each read. The header is: tariff count, season count
                        // and day-type count at offsets 0 to 2; md1 to md8 at 3 to 10; then the
                        // switch maximum, holiday count and special-day count at 11 to 13.
                        Bl_A.Tarif_Count = map[adr++];
                        Bl_A.Sesons_Count = map[adr++];
                        Bl_A.Typeday_Count = map[adr++];


                        // Each md value is stored in the image one lower than the value kept in
                        // Bl_A, so a stored 0 becomes 1. The byte cast wraps, so a stored 255
                        // becomes 0.
                        Bl_A.md1 = (byte)(map[adr++] + 1);
                        Bl_A.md2 = (byte)(map[adr++] + 1);
                        Bl_A.md3 = (byte)(map[adr++] + 1);
                        Bl_A.md4 = (byte)(map[adr++] + 1);
                        Bl_A.md5 = (byte)(map[adr++] + 1);
                        Bl_A.md6 = (byte)(map[adr++] + 1);
                        Bl_A.md7 = (byte)(map[adr++] + 1);
                        Bl_A.md8 = (byte)(map[adr++] + 1);
                        Bl_A.Switch_Tarif_Max = map[adr++];
                        Bl_A.Holiday_Count = map[adr++];
                        Bl_A.SpecialDay_Count = map[adr++];
                        // The season, holiday and special-day lists follow as two-byte pairs, in
                        // that order, with counts taken from the header. The lists are appended to
                        // and not cleared here.
                        for (int i = 0; i < Bl_A.Sesons_Count; i++)
                        {
                            // C# evaluates arguments left to right, so the first byte of each pair
                            // becomes M and the second becomes D.
                            SHSD ss = new SHSD(map[adr++], map[adr++]);
                            Bl_A.LSesons.Add(ss);
                        }
                        for (int i = 0; i < Bl_A.Holiday_Count; i++)
                        {
                            SHSD ss = new SHSD(map[adr++], map[adr++]);
                            Bl_A.LHoliday.Add(ss);
                        }
                        for (int i = 0; i < Bl_A.SpecialDay_Count; i++)
                        {
                            SHSD ss = new SHSD(map[adr++], map[adr++]);
                            Bl_A.LSpecialDay.Add(ss);
                        }
                        byte TF1, TF2;
                        string BinS, BinT, BinTD;
                        int VK;
                        Tariffing tt;

                        // The tariff table has one two-byte entry per season, day type and switch
                        // slot, nested in that order, with one season pass when the season count
                        // is zero. Its size is VK × Typeday_Count × Switch_Tarif_Max × 2 bytes;
                        // for example, 2 seasons, 3 day types and 4 switches take 48 bytes. Seson
                        // and TypeDay in each result are these 1-based loop counters.
                        VK = Bl_A.Sesons_Count == 0 ? 1 : Bl_A.Sesons_Count;
                        for (int i = 1; i <= VK; i++)
                        {
                            //сезоны
                            for (int j = 1; j <= Bl_A.Typeday_Count; j++)
                            {
                                //типы дней
                                for (int k = 1; k <= Bl_A.Switch_Tarif_Max; k++)
                                {
                                    //тарифы
                                    TF1 = map[adr++];
                                    TF2 = map[adr++];
                                    // An entry with either byte equal to 0xFF is left out of
                                    // LTariffing but still uses up its two bytes. This keeps every
                                    // following entry aligned to its season, day type and slot.
                                    if ((TF1 != 0xFF) && (TF2 != 0xFF))
                                    {
                                        tt = new Tariffing();
                                        tt.Seson = (byte)i;
                                        tt.TypeDay = (byte)j;
                                        // The two bytes form a 16-character bit string, first byte
                                        // high. Characters 0 to 2 (top 3 bits of the first byte)
                                        // give the tariff. Characters 5 to 9 (low 3 bits of the
                                        // first byte and top 2 of the second) give the hour.
                                        // Characters 10 to 15 (low 6 bits of the second) give the
                                        // minute, and characters 3 and 4 are not read. For
                                        // example, 0x43 0x5E is 0100001101011110: tariff 010 = 2,
                                        // kept as 3; hour 01101 = 13; minute 011110 = 30.
                                        string BinAll = Byte2Bin(TF1) + Byte2Bin(TF2);
                                        BinT = BinAll.Substring(10, 6);
                                        BinS = BinAll.Substring(5, 5);
                                        BinTD = BinAll.Substring(0, 3);
                                        tt.HH = Bin2Byte(BinS);
                                        tt.MM = Bin2Byte(BinT);
                                        // The tariff field is zero-based in the image and kept
                                        // one-based here, so its 3 bits give tariffs 1 to 8.
                                        tt.Tarif = (byte)(Bin2Byte(BinTD) + 1);

                                        Bl_A.LTariffing.Add(tt);
                                    }
                                }
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        // Exceptions, such as reads past the array end when the counts overrun the
                        // data, are reported and parsing moves on to block B. Entries added before
                        // the failure stay in the lists.
                        decomilInfo.Add("Исключительная ситуация при разборе конфигурации (блок А-описание тарификации ). Ошибка: " + e.Message);
                    }
                }
            }
            // Block B: length at offset 60, address at 56, with the same presence and checksum
            // rule as block A.
            len_block = BitConverter.ToUInt32(map, 60);
            if (len_block != 0)
            {
                int adr = (int)BitConverter.ToUInt32(map, 56);
                if (!Check_CRC(map, (uint)adr, (uint)(adr + len_block - 1)))
                {
                    decomilInfo.Add("Не совпадает контрольная сумма блока В-дискретные выходы.");
                }
                else
                {
                    try
                    {
                        Bl_B.CRC = map[adr + len_block - 1];
                        // lenData excludes the schedule header byte and the trailing checksum
                        // byte, leaving only the size of the switch entries. It is read again from
                        // offset 60, so it equals len_block - 2.
                        int lenData = (int)BitConverter.ToUInt32(map, 60) - 2;
                        // The header byte's binary text splits into the schedule type (top 2 bits)
                        // and the switch count (low 6 bits). For example, 0x84 is 10000100: type
                        // 2, count 4.
                        string s = Byte2Bin(map[adr]);
                        Bl_B.Count_switch = Bin2Byte(s.Substring(2));
                        Bl_B.Type_Schedule = Bin2Byte(s.Substring(0, 2));
                        int troika;

                        // troika is the number of sub-schedules to read: 1 for type 0, 31 for type
                        // 2 and 366 for type 3. Type 1 is the only other value two bits can give,
                        // and it takes the default branch.
                        switch (Bl_B.Type_Schedule)
                        {
                            case 0:
                                {
                                    troika = 1;
                                    break;
                                }
                            case 2:
                                {
                                    troika = 31;
                                    break;
                                }
                            case 3:
                                {
                                    troika = 366;
                                    break;
                                }
                            default:
                                {
                                    // Type 1 uses the day-type count from block A, which is why
                                    // block A is parsed first. If block A was absent or skipped,
                                    // the Block_A default of 1 is used, or whatever value was read
                                    // before a failure.
                                    troika = Bl_A.Typeday_Count;
                                    break;
                                }
                        }
                        // When the size does not fit the first reading, a second layout is tried:
                        // count from the low 5 bits and type from bits 6 and 5. The check still
                        // uses the troika from the first reading. For example, header 0xA3
                        // (10100011) first reads as type 2, troika 31, count 35, which needs 2170
                        // bytes. With 186 bytes of data, the second reading gives count 3, and 3 ×
                        // 2 × 31 = 186, so count 3 and type 1 are stored.
                        if (lenData != Bl_B.Count_switch * 2 * troika)
                        {
                            byte cntDU = Bin2Byte(s.Substring(3));
                            if (lenData == cntDU * 2 * troika)
                            {
                                Bl_B.Count_switch = cntDU;
                                Bl_B.Type_Schedule = Bin2Byte(s.Substring(1, 2));
                            }
                        }
                        // Entries are read only when the size fits one of the two readings.
                        // Otherwise nothing is added and a mismatch message is reported.
                        if (lenData == Bl_B.Count_switch * 2 * troika)
                        {
                            // IndDay numbers the sub-schedule and starts at 1, while index counts
                            // entries within the current sub-schedule. The adr++ below steps past
                            // the header byte to the first entry.
                            UInt16 IndDay = 1;
                            int index = 1;
                            int TS = Bl_B.Count_switch * troika;
                            adr++;
                            for (int i = 0; i < TS; i++)
                            {
                                byte b1 = map[adr];
                                byte b2 = map[adr + 1];
                                DOUT d = new DOUT();
                                d.IndDay = IndDay;
                                // The BitArray is built from the unmasked first byte, before the &
                                // 0x1F below strips the flag bits. BitArray indexes from the least
                                // significant bit, so ba[5], ba[6] and ba[7] are the IO1, IO2 and
                                // relay states. The hour is the low 5 bits and the minute is the
                                // whole second byte. For example, 0xAD 0x1E (10101101) gives relay
                                // on, IO2 off, IO1 on, hour 13, minute 30.
                                BitArray ba = new BitArray(new byte[] { b1 });

                                b1 = (byte)(b1 & 0x1F);
                                d.OnOff_IO1 = ba[5];
                                d.OnOff_IO2 = ba[6];
                                d.OnOff_Rel = ba[7];
                                d.HH = b1;
                                d.MM = b2;
                                Bl_B.LDOUT.Add(d);

                                // After every Count_switch entries the next sub-schedule begins.
                                // With a count of 3, entries 1 to 3 get IndDay 1, entries 4 to 6
                                // get IndDay 2, and so on up to troika.
                                if (++index > Bl_B.Count_switch)
                                {
                                    index = 1;
                                    IndDay++;
                                }
                                adr = adr + 2;
                            }
                        }
                        else
                        {
                            // Reported when neither reading of the header matches the data length.
                            // LDOUT gets nothing from this block, but the header fields and CRC
                            // are already set.
                            decomilInfo.Add("Обнаружено несоответствие в структуре расписания дискретного выхода");
                        }
                    }
                    catch (Exception e)
                    {
                        decomilInfo.Add("Исключительная ситуация при разборе конфигурации (блок В-дискретные выходы). Ошибка: " + e.Message);
                    }
                }
            }
            // Block C: length at offset 68, address at 64.
            len_block = BitConverter.ToUInt32(map, 68);
            if (len_block != 0)
            {
                int adr = (int)BitConverter.ToUInt32(map, 64);
                if (!Check_CRC(map, (uint)adr, (uint)(adr + len_block - 1)))
                {
                    decomilInfo.Add("Не совпадает контрольная сумма блока C-измеритель ПКЭ.");
                }
                else
                {
                    try
                    {
                        Bl_C.CRC = map[adr + len_block - 1];
                        // Block C is 18 two-byte values at offsets 0x00 to 0x22, read in order.
                        // The reads do not depend on len_block, so only the array end raises an
                        // exception for a short block.
                        Bl_C.Cx00 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx02 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx04 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx06 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx08 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx0a = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx0c = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx0e = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx10 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx12 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx14 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx16 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx18 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx1a = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx1c = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx1e = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx20 = BitConverter.ToUInt16(map, (adr));
                        adr = adr + 2;
                        Bl_C.Cx22 = BitConverter.ToUInt16(map, (adr));
                    }
                    catch (Exception e)
                    {
                        decomilInfo.Add("Исключительная ситуация при разборе конфигурации (блок C-измеритель ПКЭ ). Ошибка: " + e.Message);
                    }
                }
            }
            // Block D: length at offset 76, address at 72.
            len_block = BitConverter.ToUInt32(map, 76);
            if (len_block != 0)
            {
                int adr = (int)BitConverter.ToUInt32(map, 72);
                if (!Check_CRC(map, (uint)adr, (uint)(adr + len_block - 1)))
                {
                    decomilInfo.Add("Не совпадает контрольная сумма блока D-настройки индикации.");
                }
                else
                {
                    try
                    {
                        Bl_D.CRC = map[adr + len_block - 1];
                        // Block D holds the 4-byte Indicator at offset 0 and the TimeShow byte at
                        // offset 4.
                        Bl_D.Indicator = BitConverter.ToUInt32(map, (adr));
                        Bl_D.TimeShow = map[adr + 4];
                    }
                    catch (Exception e)
                    {
                        decomilInfo.Add("Исключительная ситуация при разборе конфигурации (блок D-настройки индикации). Ошибка: " + e.Message);
                    }
                }
            }
            // Block E: length at offset 84, address at 80.
            len_block = BitConverter.ToUInt32(map, 84);
            if (len_block != 0)
            {
                int adr = (int)BitConverter.ToUInt32(map, 80);
                if (!Check_CRC(map, (uint)adr, (uint)(adr + len_block - 1)))
                {
                    decomilInfo.Add("Не совпадает контрольная сумма блока Е-описание архивов.");
                }
                else
                {
                    // Unlike blocks A to D, the checksum is stored outside the try, so Bl_E.CRC is
                    // set even when reading the contents throws.
                    Bl_E.CRC = map[adr + len_block - 1];
                    try
                    {
                        // Reads archives and journals into Bl_E. Any exception, such as a count
                        // that runs past the array, becomes one block message, and records added
                        // before it stay.
                        Decompil_Block_E(map, adr, len_block);
                    }
                    catch (Exception e)
                    {
                        decomilInfo.Add("Исключительная ситуация при разборе конфигурации (блок Е-описание архивов). Ошибка: " + e.Message);
                    }
                }
            }
            // Block F: length at offset 92, address at 88, with the same checksum rule.
            len_block = BitConverter.ToUInt32(map, 92);
            if (len_block != 0)
            {
                int adr = (int)BitConverter.ToUInt32(map, 88);
                if (!Check_CRC(map, (uint)adr, (uint)(adr + len_block - 1)))
                {
                    decomilInfo.Add("Не совпадает контрольная сумма блока F-описание рассылки.");
                }
                else
                {
                    Bl_F.CRC = map[adr + len_block - 1];
                    try
                    {
                        // Reads the send settings and frames into Bl_F. Frames added before an
                        // exception remain in LFrame.
                        Decompil_Block_F(map, adr, len_block);
                    }
                    catch (Exception e)
                    {
                        decomilInfo.Add("Исключительная ситуация при разборе конфигурации (блок F-описание рассылки). Ошибка: " + e.Message);
                    }
                }
            }
            // Empty when the main block and every present block passed their checksums and were
            // read without an exception.
            return decomilInfo;
        }
        /// <summary>
        /// Reads block E starting at adr: two count bytes, then BD_Count archive records of 18
        /// bytes each, then J_Count journal records of 10 bytes each, all back to back. Each
        /// record's Ind is its position in its list. The trailing checksum is not read here; the
        /// caller stores it.
        /// </summary>
        public void Decompil_Block_E(byte[] map, int adr, uint Len_Block)
        {
            Bl_E.BD_Count = map[adr++];
            Bl_E.J_Count = map[adr++];
            for (int i = 0; i < Bl_E.BD_Count; i++)
            {
                // Archive record layout: Type_Per (1 byte), CountByPer (1), CountAll (2), LenRec
                // (1), LenHead (1), Adr (4), then a 10-byte bit mask, 18 bytes in all.
                BD bd = new BD();
                bd.Ind = (byte)i;
                bd.Type_Per = map[adr++];
                bd.CountByPer = map[adr++];
                bd.CountAll = BitConverter.ToUInt16(map, adr);
                adr = adr + 2;
                bd.LenRec = map[adr++];
                bd.LenHead = map[adr++];
                bd.Adr = BitConverter.ToUInt32(map, adr);
                adr = adr + 4;
                // Each of the ten mask bytes is turned into its 8 binary characters and reversed
                // so the least significant bit comes first. It is then passed with the running
                // array to Utils.ConcatChars, whose result becomes the new running array. With the
                // characters appended in byte order, character n stands for bit n mod 8 of mask
                // byte n / 8. For example, a first byte 0x05 (00000101) contributes 10100000,
                // marking bits 0 and 2.
                Char[] bb = new Char[0];
                for (int ii = 0; ii < 10; ii++)
                {
                    var cc = Byte2Bin(map[adr++]).ToCharArray();
                    Array.Reverse(cc);
                    bb = Utils.ConcatChars(ref bb, cc);
                }
                string s = new string(bb);
                // Only the first 78 characters are kept, which drops the last two bits of the
                // tenth byte. 78 is also the number of entries in BDPar.
                s = s.Substring(0, 78);

                bd.BString = s;

                Bl_E.LBD.Add(bd);
            }

            // Journal records start right after the last archive record. Layout: RecCount (2
            // bytes), Adr (4), then two 2-byte event masks that become BS1 and BS2. The masks use
            // the same least-significant-bit-first order, 16 characters each.
            for (int i = 0; i < Bl_E.J_Count; i++)
            {
                Jurnals jj = new Jurnals();
                jj.Ind = (byte)i;
                jj.RecCount = BitConverter.ToUInt16(map, adr);
                adr = adr + 2;
                jj.Adr = BitConverter.ToUInt32(map, adr);
                adr = adr + 4;
                Char[] bb = new Char[0];
                for (int ii = 0; ii < 2; ii++)
                {
                    var cc = Byte2Bin(map[adr++]).ToCharArray();
                    Array.Reverse(cc);
                    bb = Utils.ConcatChars(ref bb, cc);
                }
                string s = new string(bb);
                jj.BS1 = s;
                bb = new Char[0];
                for (int ii = 0; ii < 2; ii++)
                {
                    var cc = Byte2Bin(map[adr++]).ToCharArray();
                    Array.Reverse(cc);
                    bb = Utils.ConcatChars(ref bb, cc);
                }
                s = new string(bb);
                jj.BS2 = s;
                Bl_E.LJurnals.Add(jj);
            }
        }
        /// <summary>
        /// Reads block F starting at adr: a 32-byte fixed header, then FramesCount two-byte frame
        /// offsets, then the frames themselves. Frame offsets are relative to the block start,
        /// which is why the block is copied to dt from bas_adr.
        /// </summary>
        public void Decompil_Block_F(byte[] map, int adr, uint Len_Block)
        {
            int bas_adr = adr;
            // Header layout: BasePeriod 0, BP_Active 1, DType 2-3, MinRec 4-5, MaxRec 6-7, BDMask
            // 8, JurMask 9, DFilter 10-13. Next come the seven ISend/ILast bytes at 14-20 in
            // declaration order, BasePeriod_ICO 21, BP_Active_ICO 22, the eight ILastFrame_ICO_Var
            // bytes 23-30 and FramesCount 31.
            Bl_F.BasePeriod = map[adr++];
            Bl_F.BP_Active = map[adr++];
            Bl_F.DType = BitConverter.ToUInt16(map, adr);
            adr = adr + 2;
            Bl_F.MinRec = BitConverter.ToUInt16(map, adr);
            adr = adr + 2;
            Bl_F.MaxRec = BitConverter.ToUInt16(map, adr);
            adr = adr + 2;
            Bl_F.BDMask = map[adr++];
            Bl_F.JurMask = map[adr++];
            Bl_F.DFilter = BitConverter.ToUInt32(map, adr);
            adr = adr + 4;
            Bl_F.ISendFrameOnWrite = map[adr++];
            Bl_F.ISendFrame1CicleBrCast = map[adr++];
            Bl_F.ISendFrameLastCicleBrCast = map[adr++];
            Bl_F.ILastFrameConnect = map[adr++];
            Bl_F.ILastFrameSend = map[adr++];
            Bl_F.ILastFrameDisconnect = map[adr++];
            Bl_F.ILastFrameBreak = map[adr++];
            Bl_F.BasePeriod_ICO = map[adr++];
            Bl_F.BP_Active_ICO = map[adr++];
            Bl_F.ILastFrame_ICO_Var1 = map[adr++];
            Bl_F.ILastFrame_ICO_Var2 = map[adr++];
            Bl_F.ILastFrame_ICO_Var3 = map[adr++];
            Bl_F.ILastFrame_ICO_Var4 = map[adr++];
            Bl_F.ILastFrame_ICO_Var5 = map[adr++];
            Bl_F.ILastFrame_ICO_Var6 = map[adr++];
            Bl_F.ILastFrame_ICO_Var7 = map[adr++];
            Bl_F.ILastFrame_ICO_Var8 = map[adr++];
            Bl_F.FramesCount = map[adr++];
            Dictionary<int, int> ff = new Dictionary<int, int>();
            // ff maps each frame's position to its offset. The offset table starts at block byte
            // 32, two bytes per frame.
            for (int i = 0; i < Bl_F.FramesCount; i++)
            {
                ff.Add(i, BitConverter.ToUInt16(map, adr));
                adr = adr + 2;
            }
            // dt is the block without its checksum byte, so the last frame ends at block byte
            // Len_Block - 2. Frame offsets index into dt.
            byte[] dt = new byte[Len_Block - 1];
            Array.Copy(map, bas_adr, dt, 0, Len_Block - 1);
            for (int i = 0; i < ff.Count; i++)
            {
                int ln;
                // A frame's length is the next frame's offset minus its own, and the last frame
                // runs to the end of dt. For example, Len_Block 80 with offsets 34 and 60 makes
                // frame 0 26 bytes (34 to 59) and frame 1 79 - 60 = 19 bytes. If offsets do not
                // ascend, the length is negative and the allocation throws. That is reported as a
                // block F message, with earlier frames kept.
                if (i < ff.Count - 1)
                {
                    ln = (ff[i + 1] - ff[i]);
                }
                else
                {
                    ln = (int)(Len_Block - 1 - ff[i]);
                }
                byte[] bf = new byte[ln];
                Array.Copy(dt, (ff[i]), bf, 0, ln);
                // Within a frame, bytes 0 to 7 are four two-byte values and bytes 8 to 10 single
                // values. Byte 11 is the data-address length and byte 12 the mask length. The data
                // address starts at byte 13 with the mask right after it, and both become hex
                // strings. For example, bf[11] = 3 and bf[12] = 2 take bytes 13 to 15 for DataAddr
                // (6 hex characters) and 16 to 17 for Mask, so a frame needs at least 13 bytes.
                byte[] bf1 = new byte[bf[11]];
                Array.Copy(bf, 13, bf1, 0, bf[11]);
                string DataAddr = BytesToHexString(bf1);
                bf1 = new byte[bf[12]];
                Array.Copy(bf, 13 + bf[11], bf1, 0, bf[12]);
                string Mask = BytesToHexString(bf1);

                // The frame's offset within block F goes in first, then the frame fields in image
                // order and the two hex strings. The three trailing flags are false for every
                // frame built here.
                Frame f = new Frame(
                    (UInt16)ff[i],
                    BitConverter.ToUInt16(bf, 0),
                    BitConverter.ToUInt16(bf, 2),
                    BitConverter.ToUInt16(bf, 4),
                    BitConverter.ToUInt16(bf, 6),
                    bf[8],
                    bf[9],
                    bf[10],
                    bf[11],
                    bf[12],
                    DataAddr,
                    Mask,
                    false,
                    false,
                    false);

                Bl_F.LFrame.Add(f);
            }
        }
        #endregion decompil
         #region Variables
         #region Block_0
        /// <summary>
        /// Класс с настройками основного блока конфигурации
        /// </summary>
        public class Block_0
        {
            /// <summary>
            /// Код интерфейса по-умолчанию, который будет служить адресом устройства в сети
            /// </summary>
            public byte NetAdr { get; set; }
            /// <summary>
            /// Настройки UART1: четность
            /// </summary>
            public byte UART1_P { get; set; }
            /// <summary>
            /// Настройки UART1: количество бит данных
            /// </summary>
            public byte UART1_F { get; set; }
            /// <summary>
            /// Настройки UART1: скорость
            /// </summary>
            public byte UART1_S { get; set; }
            /// <summary>
            /// Настройки UART2: четность
            /// </summary>
            public byte UART2_P { get; set; }
            /// <summary>
            /// Настройки UART2: количество бит данных
            /// </summary>
            public byte UART2_F { get; set; }
            /// <summary>
            /// Настройки UART2: скорость
            /// </summary>
            public byte UART2_S { get; set; }
            /// <summary>
            /// Настройки UART3: четность
            /// </summary>
            public byte UART3_P { get; set; }
            /// <summary>
            /// Настройки UART3: количество бит данных
            /// </summary>
            public byte UART3_F { get; set; }
            /// <summary>
            /// Настройки UART3: скорость
            /// </summary>
            public byte UART3_S { get; set; }
            /// <summary>
            /// Main-block bytes 4 to 11, copied unchanged. The constructor sets bank_a0a1 to 4 and
            /// the other seven to 0.
            /// </summary>
            public byte bank_a0a1 { get; set; }
            public byte bank_a2a3 { get; set; }
            public byte bank_a4a5 { get; set; }
            public byte bank_a6a7 { get; set; }
            public byte bank_a8a9 { get; set; }
            public byte bank_aaab { get; set; }
            public byte bank_acad { get; set; }
            public byte bank_aeaf { get; set; }
            /// <summary>
            /// Служебный регистр
            /// </summary>
            public byte ADE7953 { get; set; }
            /// <summary>
            /// Not assigned by the parser in this file, so it keeps its constructor value.
            /// </summary>
            public byte BKT_RTCCR { get; set; }
            /// <summary>
            /// Час перехода на летнее время
            /// </summary>
            public byte Plv_h { get; set; }
            /// <summary>
            /// Месяц перехода на летнее время
            /// </summary>
            public byte Plv_m { get; set; }
            /// <summary>
            /// День перехода на летнее время
            /// </summary>
            public byte Plv_d { get; set; }
            /// <summary>
            /// Час перехода на зимнее время
            /// </summary>
            public byte Pzv_h { get; set; }
            /// <summary>
            /// Месяц перехода на зимнее время
            /// </summary>
            public byte Pzv_m { get; set; }
            /// <summary>
            /// День перехода на зимнее время
            /// </summary>
            public byte Pzv_d { get; set; }
            /// <summary>
            /// Read from main-block byte 29.
            /// </summary>
            public byte PowerOut { get; set; }
            /// <summary>
            /// Адрес блока А - описание тарификации
            /// </summary>
            public int adr_a { get; set; }
            /// <summary>
            /// Длина блока А - описание тарификации
            /// </summary>
            public int len_a { get; set; }
            /// <summary>
            /// Адрес блока B - расписания дискретных выходов
            /// </summary>
            public int adr_b { get; set; }
            /// <summary>
            /// Длина блока B - расписания дискретных выходов
            /// </summary>
            public int len_b { get; set; }
            /// <summary>
            /// Адрес блока C - настройки ПКЭ
            /// </summary>
            public int adr_c { get; set; }
            /// <summary>
            /// Длина блока C - настройки ПКЭ
            /// </summary>
            public int len_c { get; set; }
            /// <summary>
            /// Адрес блока D - настройки индикации
            /// </summary>
            public int adr_d { get; set; }
            /// <summary>
            /// Длина блока D - настройки индикации
            /// </summary>
            public int len_d { get; set; }
            /// <summary>
            /// Адрес блока E - описание архивов и журналов
            /// </summary>
            public int adr_e { get; set; }
            /// <summary>
            /// Длина блока E - описание архивов и журналов
            /// </summary>
            public int len_e { get; set; }
            /// <summary>
            /// Адрес блока F - настройки рассылок данных
            /// </summary>
            public int adr_f { get; set; }
            /// <summary>
            /// Длина блока F - настройки рассылок данных
            /// </summary>
            public int len_f { get; set; }
            /// <summary>
            /// Two-byte value from main-block bytes 12 and 13; defaults to 0x0008.
            /// </summary>
            public ushort ramfram { get; set; }
            /// <summary>
            /// Not assigned by the parser in this file; keeps 0x7FFF from the constructor.
            /// </summary>
            public ushort RTC { get; set; }
            /// <summary>
            /// Lim_Energi and Lim_Power are two-byte values from bytes 30-31 and 32-33, both 0 by
            /// default.
            /// </summary>
            public ushort Lim_Energi { get; set; }
            public ushort Lim_Power { get; set; }
            /// <summary>
            /// Признак наличия перехода летнее/зимнее время
            /// </summary>
            public bool SummerWinter { get; set; }
            /// <summary>
            /// Текст с названием счетчика
            /// </summary>
            public string PointName { get; set; }
            /// <summary>
            /// Pass1 and Pass2 each hold 8 uppercase hex characters, built from bytes 122-125 and
            /// 126-129 in byte order.
            /// </summary>
            public string Pass1 { get; set; }
            public string Pass2 { get; set; }
            /// <summary>
            /// Read from main-block byte 121.
            /// </summary>
            public byte ControlIO { get; set; }
            /// <summary>
            /// Four-byte value from main-block bytes 104 to 107.
            /// </summary>
            public uint AdrBufPower { get; set; }
            /// <summary>
            /// Длина строки с названием счетчика
            /// </summary>
            public byte Len_ASCII { get; set; }
            /// <summary>
            /// Адрес строки с названием счетчика
            /// </summary>
            public uint Adr_ASCII { get; set; }
            /// <summary>
            /// Read from main-block byte 108; defaults to 255.
            /// </summary>
            public byte UART_Access { get; set; }
            /// <summary>
            /// Конструктор класса, задает значения "по-умолчанию"
            /// </summary>
            public Block_0()
            {
                // These defaults stay wherever the parser writes nothing: a name with length zero,
                // summer/winter bytes with a zero month, or fields it never assigns. The parse
                // writes into this same instance, so a value is replaced only where its read
                // succeeds.
                NetAdr = 240;

                UART3_F = UART2_F = UART1_F = UART3_P = UART2_P = UART1_P = (byte)(0);
                UART2_S = UART3_S = UART1_S = (byte)(5);

                bank_a0a1 = (byte)(4);

                bank_a2a3 =
                bank_a4a5 =
                bank_a6a7 =
                bank_a8a9 =
                bank_aaab =
                bank_acad =
                bank_aeaf = (byte)(0);

                ADE7953 = (byte)(10);
                BKT_RTCCR = (byte)(128);

                // Used when summer/winter switching is absent from the image; SummerWinter also
                // starts false.
                Plv_h = (byte)(2);
                Plv_m = (byte)(3);
                Plv_d = (byte)(240);

                Pzv_h = (byte)(3);
                Pzv_m = (byte)(10);
                Pzv_d = (byte)(240);

                PowerOut = (byte)(0);

                adr_a =
                adr_b =
                adr_c =
                adr_d =
                adr_e =
                adr_f =
                len_a =
                len_b =
                len_c =
                len_d =
                len_e =
                len_f = 0;
                ramfram = 0x0008;
                RTC = 0x7FFF;
                Lim_Energi =
                Lim_Power = 0x0000;
                SummerWinter = false;
                PointName = String.Empty;
                Pass1 = "01010101";
                Pass2 = "F6259409";
                AdrBufPower = 386;
                ControlIO = 0;
                // Len_ASCII 0 makes the parser skip the name. Adr_ASCII keeps all bits set until
                // an image supplies its own address.
                Adr_ASCII = 0xFFFFFFFF;
                Len_ASCII = 0;
                UART_Access = 255;
            }
        } 
         #endregion
         #region Block_A
        /// <summary>
        /// Класс с настройками тарифов и расписаний
        /// </summary>
        public class Block_A
        {
            /// <summary>
            /// Количество тарифов
            /// </summary>
            public byte Tarif_Count { get; set; }
            /// <summary>
            /// Количество сезонов
            /// </summary>
            public byte Sesons_Count { get; set; }
            /// <summary>
            /// Количество типов дней
            /// </summary>
            public byte Typeday_Count { get; set; }
            /// <summary>
            /// md1 to md8 come from block A offsets 3 to 10, each stored in the image one lower
            /// than the value kept here.
            /// </summary>
            public byte md1 { get; set; }
            public byte md2 { get; set; }
            public byte md3 { get; set; }
            public byte md4 { get; set; }
            public byte md5 { get; set; }
            public byte md6 { get; set; }
            public byte md7 { get; set; }
            public byte md8 { get; set; }
            /// <summary>
            /// Number of two-byte tariff entries per season and day type. Together with the season
            /// and day-type counts it sets the tariff table size.
            /// </summary>
            public byte Switch_Tarif_Max { get; set; }
            /// <summary>
            /// Количество праздников
            /// </summary>
            public byte Holiday_Count { get; set; }
            /// <summary>
            /// Количество особых дней
            /// </summary>
            public byte SpecialDay_Count { get; set; }
            /// <summary>
            /// Список сезонных интревалов
            /// </summary>
            public List<SHSD> LSesons { get; set; }
            /// <summary>
            /// Список праздников
            /// </summary>
            public List<SHSD> LHoliday { get; set; }
            /// <summary>
            /// Список особых дней
            /// </summary>
            public List<SHSD> LSpecialDay { get; set; }
            /// <summary>
            /// Список интервалов тарификации
            /// </summary>
            public List<Tariffing> LTariffing { get; set; }
            /// <summary>
            /// Контрольная сумма
            /// </summary>
            public byte CRC { get; set; }

            /// <summary>
            /// The day-type default of 1 matters for block B: a type-1 schedule takes Typeday_Count
            /// from here, so it is 1 when block A is missing. Sesons_Count 0 still gives one season
            /// pass in the tariff loop.
            /// </summary>
            public Block_A()
            {
                Typeday_Count = Tarif_Count = Switch_Tarif_Max = (byte)(1);

                Sesons_Count = 0;

                md8 = md7 = md6 = md5 = md4 = md3 = md2 = md1 = (byte)(1);

                CRC = SpecialDay_Count = Holiday_Count = (byte)(0);

                LSesons = new List<SHSD>();
                LHoliday = new List<SHSD>();
                LSpecialDay = new List<SHSD>();
                LTariffing = new List<Tariffing>();
            }
        } 
         #endregion
         #region Block_B
        /// <summary>
        /// Класс с настройками расписаний дискретных выходов
        /// </summary>
        public class Block_B
        {
            /// <summary>
            /// Количество переключений в одном подрасписании
            /// </summary>
            public byte Count_switch { get; set; }
            /// <summary>
            /// Тип расписания: 0 - одно на все дни, 2 - для каждого дня месяца, 3 - для каждого дня года, иначе - для каждого типа дня.
            /// </summary>
            public byte Type_Schedule { get; set; }
            /// <summary>
            /// Not assigned by the parser in this file; stays 0.
            /// </summary>
            public byte Type_DOut { get; set; }
            /// <summary>
            /// Список описаний расписаний
            /// </summary>
            public List<DOUT> LDOUT { get; set; }
            /// <summary>
            /// Контрольная сумма
            /// </summary>
            public byte CRC { get; set; }

            /// <summary>
            /// A zero count and type 0 describe an empty schedule. LDOUT starts empty and the
            /// parser only appends to it.
            /// </summary>
            public Block_B()
            {
                Count_switch = Type_Schedule = (byte)(0);
                CRC = Type_DOut = (byte)(0);
                LDOUT = new List<DOUT>();
            }
        } 
         #endregion
         #region Block_C
        /// <summary>
        /// Клас с настройками ПКЭ
        /// </summary>
        public class Block_C
        {
            /// <summary>
            /// Cx00 to Cx22 are named by their byte offset in block C: the parser reads them in
            /// order, two bytes apart, so Cx0a is at offset 0x0a and Cx22 at 0x22.
            /// </summary>
            public UInt16 Cx00 { get; set; }
            public UInt16 Cx02 { get; set; }
            public UInt16 Cx04 { get; set; }
            public UInt16 Cx06 { get; set; }
            public UInt16 Cx08 { get; set; }
            public UInt16 Cx0a { get; set; }
            public UInt16 Cx0c { get; set; }
            public UInt16 Cx0e { get; set; }
            public UInt16 Cx10 { get; set; }
            public UInt16 Cx12 { get; set; }
            public UInt16 Cx14 { get; set; }
            public UInt16 Cx16 { get; set; }
            public UInt16 Cx18 { get; set; }
            public UInt16 Cx1a { get; set; }
            public UInt16 Cx1c { get; set; }
            public UInt16 Cx1e { get; set; }
            public UInt16 Cx20 { get; set; }
            public UInt16 Cx22 { get; set; }
            /// <summary>
            /// Контрольная сумма
            /// </summary>
            public byte CRC { get; set; }
            /// <summary>
            /// These defaults stand when block C is absent or fails its checksum. If reading throws
            /// part way, the earlier properties hold image values and the later ones keep these
            /// defaults or previous values.
            /// </summary>
            public Block_C()
            {
                Cx00 = 25300;
                Cx02 = 20700;
                Cx04 = 24150;
                Cx06 = 21850;
                Cx08 = 100;
                Cx0a = 460;
                Cx0c = 460;
                Cx0e = 5040;
                Cx10 = 4960;
                Cx12 = 5020;
                Cx14 = 4980;
                Cx16 = 100;
                Cx18 = 5;
                Cx1a = 5;
                Cx1c = 5;
                Cx1e = 200;
                Cx20 = 100;
                Cx22 = 50;
                CRC = 0;
            }
        } 
         #endregion
         #region Block_D
        /// <summary>
        /// Класс с настройками индикатора СУГЭ
        /// </summary>
        public class Block_D
        {
            /// <summary>
            /// Read from block D offset 4.
            /// </summary>
            public byte TimeShow { get; set; }
            /// <summary>
            /// Read from block D offsets 0 to 3 as one four-byte value.
            /// </summary>
            public uint Indicator { get; set; }
            /// <summary>
            /// Контрольная сумма
            /// </summary>
            public byte CRC { get; set; }

            public Block_D()
            {
                TimeShow = 5;
                Indicator = 0x003C7031;
                CRC = 0;
            }
        } 
         #endregion
         #region Block_E
        /// <summary>
        /// Класс с настройками списка архивов и журналов СУГЭ / структура карты flash-памяти
        /// </summary>
        public class Block_E
        {
            /// <summary>
            /// Количество архивов
            /// </summary>
            public byte BD_Count { get; set; }
            /// <summary>
            /// Количество журналов
            /// </summary>
            public byte J_Count { get; set; }
            /// <summary>
            /// Список архивов
            /// </summary>
            public List<BD> LBD { get; set; }
            /// <summary>
            /// Список журналов
            /// </summary>
            public List<Jurnals> LJurnals { get; set; }
            /// <summary>
            /// Контрольная сумма
            /// </summary>
            public byte CRC { get; set; }

            /// <summary>
            /// Counts start at 0 and both lists empty. The parser sets the counts and appends one
            /// item per record.
            /// </summary>
            public Block_E()
            {
                J_Count = BD_Count = (byte)(0);
                LBD = new List<BD>();
                LJurnals = new List<Jurnals>();
                CRC = 0;
            }
        } 
         #endregion
         #region Block_F
        /// <summary>
        /// Класс с настройками рассылок данных
        /// </summary>
        public class Block_F
        {
            /// <summary>
            /// BasePeriod and BP_Active are block F header bytes 0 and 1; DType follows as a
            /// two-byte value at 2.
            /// </summary>
            public byte BasePeriod { get; set; }
            public byte BP_Active { get; set; }
            public ushort DType { get; set; }
            public ushort MinRec { get; set; }
            public ushort MaxRec { get; set; }
            public byte BDMask { get; set; }
            public byte JurMask { get; set; }
            public uint DFilter { get; set; }
            /// <summary>
            /// ISendFrameOnWrite through ILastFrameBreak are block F header bytes 14 to 20, in
            /// declaration order.
            /// </summary>
            public byte ISendFrameOnWrite { get; set; }
            public byte ISendFrame1CicleBrCast { get; set; }
            public byte ISendFrameLastCicleBrCast { get; set; }
            public byte ILastFrameConnect { get; set; }
            public byte ILastFrameSend { get; set; }
            public byte ILastFrameDisconnect { get; set; }
            public byte ILastFrameBreak { get; set; }
            /// <summary>
            /// Количество кадров рассылок
            /// </summary>
            public byte FramesCount { get; set; }
            /// <summary>
            /// One Frame per entry in the offset table, added in table order. Each is built with
            /// its offset within block F as the first value.
            /// </summary>
            public List<Frame> LFrame { get; set; }


            /// <summary>
            /// BasePeriod_ICO and BP_Active_ICO are header bytes 21 and 22; ILastFrame_ICO_Var1 to
            /// Var8 follow at 23 to 30.
            /// </summary>
            public byte BasePeriod_ICO { get; set; }
            public byte BP_Active_ICO { get; set; }
            public byte ILastFrame_ICO_Var1 { get; set; }
            public byte ILastFrame_ICO_Var2 { get; set; }
            public byte ILastFrame_ICO_Var3 { get; set; }
            public byte ILastFrame_ICO_Var4 { get; set; }
            public byte ILastFrame_ICO_Var5 { get; set; }
            public byte ILastFrame_ICO_Var6 { get; set; }
            public byte ILastFrame_ICO_Var7 { get; set; }
            public byte ILastFrame_ICO_Var8 { get; set; }
            /// <summary>
            /// Контрольная сумма
            /// </summary>
            public byte CRC { get; set; }

            /// <summary>
            /// MinRec 1 and MaxRec 65535 span the whole unsigned 16-bit range above zero, and both
            /// masks default to all bits set.
            /// </summary>
            public Block_F()
            {
                BasePeriod = 0;
                BP_Active = 0;

                DType = 0;

                MinRec = 1;
                MaxRec = 65535;

                BDMask = 0xFF;
                JurMask = 0xFF;
                DFilter = 0;

                CRC = FramesCount =
                ILastFrameBreak =
                ILastFrameDisconnect =
                ILastFrameSend =
                ILastFrameConnect =
                ISendFrameLastCicleBrCast =
                ISendFrame1CicleBrCast =
                ISendFrameOnWrite = (byte)(0);

                // The eight ICO variant bytes default to 0xFF, unlike the other frame index bytes
                // above, which default to 0.
                ILastFrame_ICO_Var8 =
                ILastFrame_ICO_Var7 =
                ILastFrame_ICO_Var6 =
                ILastFrame_ICO_Var5 =
                ILastFrame_ICO_Var4 =
                ILastFrame_ICO_Var3 =
                ILastFrame_ICO_Var2 =
                ILastFrame_ICO_Var1 = (byte)(0xFF);
                LFrame = new List<Frame>();
            }
        } 
        #endregion
        #region  spec types
        /// <summary>
        /// Структура для хранения описания  журнала с событиями (JUR)
        /// </summary>
        public struct Jurnals
        {
            /// <summary>
            /// Номер в списке
            /// </summary>
            public byte Ind;
            /// <summary>
            /// Количество записей (ёмкость)
            /// </summary>
            public UInt16 RecCount;
            /// <summary>
            /// Первая битовая строка событий журнала
            /// </summary>
            public string BS1;
            /// <summary>
            /// Вторая битовая строка событий журнала
            /// </summary>
            public string BS2;
            /// <summary>
            /// Адрес начала последовательности в карте памяти прибора
            /// </summary>
            public UInt32 Adr;

        } 
         #endregion
        #endregion

    }
}
