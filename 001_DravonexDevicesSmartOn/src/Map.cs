using System;
using System.Collections.Generic;

using Dravonex.Checksums;

namespace Dravonex.Devices.SmartOn
{
    public partial class Map
    {
        /// <summary>
        /// словарь "массив" текущих значений
        /// </summary>
        public List<BDDescriber> CurValues = new List<BDDescriber>();
        /// <summary>
        /// словарь "массив" архивов
        /// </summary>
        public List<BDDescriber> BDPar = new List<BDDescriber>();
        /// <summary>
        /// словарь описаний событий в журналах событий JUR1 и JUR2
        /// </summary>
        public List<string> JurEventList = new List<string>();
        /// <summary>
        /// словарь описаний событий в журналах событий ПКЭ JUR3-jur8
        /// </summary>
        public List<string> JurPKEList = new List<string>();
        /// <summary>
        /// настройки основного блока конфигурации
        /// </summary>
        public Block_0 Bl_0 = new Block_0();
        /// <summary>
        /// настройки тарифов и расписаний
        /// </summary>
        public Block_A Bl_A = new Block_A();
        /// <summary>
        /// Настройки расписаний дискретных выходов
        /// </summary>
        public Block_B Bl_B = new Block_B();
        /// <summary>
        /// настройки ПКЭ
        /// </summary>
        public Block_C Bl_C = new Block_C();
        /// <summary>
        /// Настройки индикатора СУГЭ
        /// </summary>
        public Block_D Bl_D = new Block_D();
        /// <summary>
        /// Настройки списка архивов и журналов СУГЭ / структура карты flash-памяти
        /// </summary>
        public Block_E Bl_E = new Block_E();
        /// <summary>
        /// Настройки рассылок данных
        /// </summary>
        public Block_F Bl_F = new Block_F();

        #region struct and class for mapping

        /// <summary>
        /// Month and day pair read as two bytes in that order. It is used for season starts,
        /// holidays and special days.
        /// </summary>
        public struct SHSD
        {
            public byte M;
            public byte D;
            public SHSD(byte _m, byte _d)
            {
                M = _m;
                D = _d;
            }

        }
        /// <summary>
        /// One tariff switch point. Seson and TypeDay are 1-based loop positions, Tarif is 1-based,
        /// and HH and MM are decoded from the two-byte entry.
        /// </summary>
        public struct Tariffing
        {
            public byte Seson;
            public byte Tarif;
            public byte TypeDay;
            public byte HH;
            public byte MM;
            public Tariffing(byte _s, byte _t, byte _td, byte _hh, byte _mm)
            {
                Seson = _s;
                Tarif = _t;
                TypeDay = _td;
                HH = _hh;
                MM = _mm;
            }
        }
        /// <summary>
        /// One output switch point. HH is the low five bits of the first byte, and each flag is one
        /// of that byte's top three bits.
        /// </summary>
        public struct DOUT
        {
            // номер подрасписания
            public UInt16 IndDay;
            /// <summary>
            /// This holds the hour, taken from the low five bits, so its range is 0 to 31.
            /// </summary>
            public UInt16 HH;
            public UInt16 MM;
            public bool OnOff_IO1;
            public bool OnOff_IO2;
            public bool OnOff_Rel;
            public DOUT(UInt16 _id, UInt16 _hh, UInt16 _mm, bool _oo1, bool _oo2, bool _ooR)
            {
                IndDay = _id;
                HH = _hh;
                MM = _mm;
                OnOff_IO1 = _oo1;
                OnOff_IO2 = _oo2;
                OnOff_Rel = _ooR;
            }
        }

        /// <summary>
        /// Класс для хранения описания архива параметров (БД)
        /// </summary>
        public class BD
        {
            /// <summary>
            /// Номер в структуре архивов
            /// </summary>
            public byte Ind { get; set; }

            public byte Type_Per { get; set; }
            public byte CountByPer { get; set; }
            /// <summary>
            /// This is a 16-bit little-endian value in the block.
            /// </summary>
            public UInt16 CountAll;
            public byte LenRec { get; set; }
            public byte LenHead { get; set; }
            /// <summary>
            /// битовая строка, описывающая состав архива 
            /// </summary>
            public string BString { get; set; }
            /// <summary>
            /// This is a 32-bit address, read as little-endian.
            /// </summary>
            public UInt32 Adr { get; set; }
        } 
        
        #endregion
    }
}
