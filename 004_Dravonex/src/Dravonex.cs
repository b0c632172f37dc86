/*
 * Helpers here convert between byte arrays and hex text, BCD, bit fields, dates and Unix
 * millisecond timestamps, and turn meter status words and journal event codes into Russian text.
 * The Ascii protocol class builds on them. FillAscii decodes a received "/hex!checksum\r\n" frame
 * into destination address, source address, command code and data, and GetBytes encodes the same
 * fields back with a CS1 checksum over the hex-decoded body. CheckAnswer scans a receive buffer
 * for the first frame that parses, passes CheckCrc and comes from the expected address. The
 * address arrays _dd and _ss are shared state sized by LenAdr, so the address length must be set
 * before a frame is parsed or an address is read.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Globalization;
using Dravonex.Checksums;

#region Utils

namespace Dravonex
{
	public static class Utils
	{
		/// <summary>
		/// Обработка очереди сообщений окна, если на этом потоке она запущена (иначе пауза 1 мс):
		/// без цикла сообщений (служба, консоль, Mono без X) Application.DoEvents не нужен.
		/// </summary>
		public static void DoEvents()
		{
			if (System.Windows.Forms.Application.MessageLoop)
				System.Windows.Forms.Application.DoEvents();
			else
				System.Threading.Thread.Sleep(1);
		}

		#region Byte2String (byte[] bytes)

		/// <summary>
		/// Конвертация массива байт в строку HEX
		/// </summary>
		/// <param name="Val">байтовый массив</param>
		/// <param name="R">разделитель</param>
		/// <returns>Hex строка</returns>
		public static string BytesToHexString(byte[] Val, char R = '\0', bool Reverse = false)
		{
			// A null input gives "". Each byte becomes two uppercase hex digits followed by R. For
			// example, {0x01,0xAB} with R '-' builds "01-AB-" and becomes "01-AB" after trimming.
			// With Reverse each pair is prepended instead, giving "AB-01".
			string text = "";
			if (Val != null)
			{
				if (Reverse == false)
				{
					for (int i = 0; i < Val.Length; i++)
					{
						string s = string.Format("{0:X2}", Val[i]);
						if (R == '\0') text += s;
						else text += s + R;
					}
				}
				else
				{
					for (int i = 0; i < Val.Length; i++)
					{
						string s = string.Format("{0:X2}", Val[i]);
						if (R == '\0') text = s + text;
						else text = s + R + text;
					}
				}
				// This drops only the trailing separator. When R is '\0' no separator was added,
				// so the trim changes nothing.
				text = text.TrimEnd(R);
			}
			return text;
		}

		#endregion

		#region String2Byte (string sTemp)

		/// <summary>
		/// Конвертация HEX строки в массив байт
		/// </summary>
		/// <param name="sTemp">Hex строка</param>
		/// <returns>байтовый массив</returns>
		public static byte[] HexStringToBytes(string sTemp)
		{
			// Null or empty text gives an empty array. Odd-length text gets a leading zero, so
			// "ABC" becomes "0ABC" and then {0x0A,0xBC}. A pair that TryParse rejects leaves temp
			// at 0, so bad digits yield a 0 byte rather than an exception.
			byte[] arr = new byte[0];           // Создаем массив для записи туда данных
			if ((sTemp != null) && (sTemp != ""))
			{
				if (sTemp.Length % 2 != 0) sTemp = "0" + sTemp;
				for (int i = 0; i < sTemp.Length; i = i + 2)
				{
					byte temp;
					byte.TryParse(sTemp.Substring(i, 2), System.Globalization.NumberStyles.HexNumber, null, out temp);
					Array.Resize(ref arr, arr.Length + 1);
					arr[arr.Length - 1] = temp;
				}
			}
			return arr;
		}

		#endregion

		#region Data BCD operations

		/// <summary>
		/// Перевод из BCD кода в нормальное число.
		/// </summary>
		/// <param name="Data">Массив данных</param>
		/// <returns>Число</returns>
		public static byte[] BCDToBytes(byte[] Data)
		{
			// Each byte holds two BCD digits, the high nibble for tens and the low nibble for
			// units. For example, 0x59 becomes 5*10+9 = 59. A byte with either nibble above 9,
			// such as 0x5A, becomes 0. The output has the same length as the input.
			byte[] retBytes = new byte[Data.Length];

			for (int i = 0; i < Data.Length; i++)
			{
				int dd1 = (Data[i] & 0xF0) / 16;
				int dd2 = (Data[i] & 0xF);

				if ((dd1 > 9) || (dd2 > 9))
					retBytes[i] = 0;
				else
					retBytes[i] = (byte)(dd1 * 10 + dd2);
			}
			return retBytes;
		}

		/// <summary>
		/// Перевод из нормального числа в BCD код.
		/// </summary>
		/// <param name="Data">массив байт</param>
		/// <returns>массив байт в BCD формате</returns>
		public static byte[] BytesToBCD(byte[] Data)
		{
			// This is the inverse of BCDToBytes: 47 becomes 4*16+7 = 0x47. Values above 99 cannot
			// fit two BCD digits and become 0.
			byte[] retBytes = new byte[Data.Length];

			for (int i = 0; i < Data.Length; i++)
			{
				if (Data[i] > 99)
					retBytes[i] = 0;
				else
					retBytes[i] = (byte)((byte)(Data[i] / 10) * 16 + (byte)(Data[i] % 10));
			}
			return retBytes;
		}

		public static List<byte> BytesToList(byte[] array)
		{
			return new List<byte>(array);
		}

		#endregion

		#region Concatenated arrays

		/// <summary>
		/// Склеивание двух массивов байт
		/// </summary>
		/// <param name="array1">Первый массив (результат сохраняется в первом массиве)</param>
		/// <param name="array2">Второй массив</param>
		/// <returns>Склеенный массив </returns>
		public static byte[] ConcatBytes(ref byte[] array1, byte[] array2)
		{
			// The ref parameter is replaced by the resized array, so the caller's variable and the
			// return value point to the same new array. For example, {1,2} and {3} give {1,2,3}.
			int LenArray1 = array1.Length;
			Array.Resize(ref array1, array1.Length + array2.Length);
			Array.Copy(array2, 0, array1, LenArray1, array2.Length);
			return array1;
		}

		/// <summary>
		/// Склеивание двух массивов символов в один
		/// </summary>
		/// <param name="array1">Первый массив (результат сохраняется в первом массиве)</param>
		/// <param name="array2">Второй массив</param>
		/// <returns>Склеенный массив </returns>
		public static char[] ConcatChars(ref char[] array1, char[] array2)
		{
			int LenArray1 = array1.Length;
			Array.Resize(ref array1, array1.Length + array2.Length);
			Array.Copy(array2, 0, array1, LenArray1, array2.Length);
			return array1;
		}

		#endregion

		#region Normilize DateTime

		/// <summary>
		/// Обработка даты, переданной от счетчика. Если дата некорректна, 
		/// то метод возвращает искусственную дату 01-01-2000 00:00
		/// </summary>
		/// <param name="Data">Данные для обработки</param>
		/// <returns>Корректная дата</returns>
		public static DateTime Get_FullDateTime(byte[] Data)
		{
			// The six bytes are BCD year offset from 2000, month, day, hour, minute and second, so
			// at least six bytes are required. For example, year byte 0x23 decodes to 23, giving
			// 2023.
			byte[] BCD_Data = Utils.BCDToBytes(Data);
			// The month range tests come first so that DaysInMonth is reached only with a month in
			// 1..12, because it throws for any other month. Example: {0x23,0x02,0x29,...} gives 29
			// February 2023, which is beyond 28 days, so the date is replaced.
			if ((BCD_Data[1] < 1) || (BCD_Data[1] > 12) || (BCD_Data[2] < 1) || (BCD_Data[2] > DateTime.DaysInMonth(2000 + BCD_Data[0], BCD_Data[1])))
			{
				// On a bad date the year, month, day, hour and minute are reset to 2000-01-01
				// 00:00, while index 5 keeps its decoded value.
				BCD_Data[0] = 0;
				BCD_Data[1] = BCD_Data[2] = 1;
				BCD_Data[3] = BCD_Data[4] = 0;
			}
			DateTime D = new DateTime(2000 + BCD_Data[0], BCD_Data[1], BCD_Data[2]);
			// Hours, minutes and seconds are not range-checked here. TimeSpan carries any overflow
			// forward, so hour 25 lands at 01:00 of the next day.
			TimeSpan span = new TimeSpan(BCD_Data[3], BCD_Data[4], BCD_Data[5]);
			D = D.Date + span;
			return D;
		}

		#endregion

		#region Bytes to UnixTimestamp

		public static Int64 DateTimeToUnixTimestamp(DateTime date)
		{
			// The result is milliseconds, not seconds, since 1970-01-01. The DateTime Kind is not
			// looked at, so the value is taken as written. For example, 1970-01-01 00:00:01 gives
			// 1000.
			DateTime origin2 = new DateTime(1970, 1, 1, 0, 0, 0, 0);

			TimeSpan diff = date - origin2;
			return (Int64)(diff.TotalMilliseconds);
		}

		public static DateTime DateTimeFromUnixTimestamp(Int64 date)
		{
			DateTime origin2 = new DateTime(1970, 1, 1, 0, 0, 0, 0);
			// This is the inverse of DateTimeToUnixTimestamp and treats the input as milliseconds.
			return origin2.AddMilliseconds(date);
		}

		#endregion

		#region Get Decoding Status

		/// <summary>
		/// Type_Status selects the layout. Type 1 needs exactly 4 bytes, and types 2 and 3 need
		/// exactly 1 byte. A wrong length or an unknown type returns an empty list.
		/// </summary>
		public static List<string> GetDecodingStatus(byte[] status, int Type_Status)
		{
			List<string> list_status = new List<string>();
			// BitArray numbers bits least significant first within each byte: bit i comes from
			// byte i/8, bit i%8. For example, type 2 with 0x05 sets bits 0 and 2, giving low
			// battery and configuration errors.
			BitArray ba = new BitArray(status);

			switch (Type_Status)
			{
				#region 1 - unified status

				// For the 32-bit word, bits 0-7 are hardware faults, 8-15 are configuration block
				// errors, 16-23 are configuration block changes and 24-31 are events. Only set
				// bits add a line.
				case 1:
					if (status.Length != 4) return list_status;

					if (ba[0]) list_status.Add("Напряжение литиевой батареи ниже предельно допустимого значения");
					if (ba[1]) list_status.Add("Ошибка шины SPI1 (ADE7953)");
					if (ba[2]) list_status.Add("Ошибка шины SPI2 (FRAM)");
					if (ba[3]) list_status.Add("Ошибка шины I2C (EEPROM)");
					if (ba[4]) list_status.Add("Ошибка/некорректные показания RTC");
					if (ba[5]) list_status.Add("Некорректные показания ADE7953");
					if (ba[6]) list_status.Add("Превышение предельной разности токов фазного и нулевого проводов");
					if (ba[7]) list_status.Add("Выход за метрологические пределы измерений");

					if (ba[8]) list_status.Add("Ошибка КС основного блока конфигурации");
					if (ba[9]) list_status.Add("Ошибка блока А (описание тарификации)");
					if (ba[10]) list_status.Add("Ошибка блока B (описание управления дискретным выходом)");
					if (ba[11]) list_status.Add("Ошибка блока C (настройка измерителя ПКЭ)");
					if (ba[12]) list_status.Add("Ошибка блока D (настройка индикации)");
					if (ba[13]) list_status.Add("Ошибка блока E (архивы)");
					if (ba[14]) list_status.Add("Ошибка блока F (рассылка)");
					if (ba[15]) list_status.Add("Ошибка блока G (DLMS/COSEM)");

					if (ba[16]) list_status.Add("Изменение основного блока конфигурации");
					if (ba[17]) list_status.Add("Изменение блока А (описание тарификации)");
					if (ba[18]) list_status.Add("Изменение блока B (описание управления дискретным выходом)");
					if (ba[19]) list_status.Add("Изменение блока C (настройка измерителя ПКЭ)");
					if (ba[20]) list_status.Add("Изменение блока D (настройка индикации)");
					if (ba[21]) list_status.Add("Изменение блока E (архивы)");
					if (ba[22]) list_status.Add("Изменение блока F (рассылка)");
					if (ba[23]) list_status.Add("Изменение блока G (DLMS/COSEM");

					if (ba[24]) list_status.Add("Коррекция/установка времени");
					if (ba[25]) list_status.Add("Изменение состояния реле нагрузки");
					if (ba[26]) list_status.Add("Изменение регистра флагов");
					if (ba[27]) list_status.Add("Ошибка управления реле нагрузки");
					if (ba[28]) list_status.Add("Ошибка минутных буферов");
					if (ba[29]) list_status.Add("Ошибка буфера базы");
					if (ba[30]) list_status.Add("Количество слагаемых при расчете средних значений не соответствует ожидаемому");
					if (ba[31]) list_status.Add("Реинициализация ADE7953");
					break;
				#endregion
				#region 2 - reduced status

				case 2:
					if (status.Length != 1) return list_status;

					if (ba[0]) list_status.Add("Низкое напряжение батареи");
					if (ba[1]) list_status.Add("Аппаратные ошибки");
					if (ba[2]) list_status.Add("Ошибки конфигурации");
					if (ba[3]) list_status.Add("Разность токов выше порогового значения");
					if (ba[4]) list_status.Add("Установка часов");
					if (ba[5]) list_status.Add("Изменение конфигурации или калибровочных данных");
					if (ba[6]) list_status.Add("Изменение состояния реле нагрузки");
					if (ba[7]) list_status.Add("Ошибки базы");
					break;
				#endregion
				#region 3 - register flags

				// Unlike types 1 and 2, each bit adds one of two texts, so this case always
				// returns eight lines describing the current state.
				case 3:
					if (status.Length != 1) return list_status;

					if (ba[0]) list_status.Add("Реле нагрузки включено"); else list_status.Add("Реле нагрузки отключено");
					if (ba[1]) list_status.Add("Состояние линии Out - 1"); else list_status.Add("Состояние линии Out - 0");
					if (ba[2]) list_status.Add("Режим – поверка)"); else list_status.Add("Режим – рабочий");
					if (ba[3]) list_status.Add("Реле отключения нагрузки присутствует"); else list_status.Add("Реле отключения нагрузки не установлено");
					if (ba[4]) list_status.Add("Линия InOut – вывод"); else list_status.Add("Линия InOut- ввод");
					if (ba[5]) list_status.Add("Состояние линии InOut - 1"); else list_status.Add("Состояние линии InOut - 0");
					if (ba[6]) list_status.Add("Состояние линии CALIBR - 1"); else list_status.Add("Состояние линии CALIBR - 0");
					if (ba[7]) list_status.Add("Направление перетока энергии обратное"); else list_status.Add("Направление перетока энергии прямое");
					break;
				#endregion
			}
			return list_status;
		}

		#endregion

		#region GetBitFrom Byte

		/// <summary>
		/// The runtime type name picks how the value is split into bytes. Any type other than Byte,
		/// Int16, Int32 or UInt16 goes to the UInt32 branch, where the unboxing cast succeeds only
		/// for a boxed UInt32. A bit number outside the value's width returns false. For example,
		/// (byte)0x04 with NumBit 2 gives true.
		/// </summary>
		public static bool GetBitFromObject(object OBJ, int NumBit)
		{
			var objType = OBJ.GetType().ToString();

			BitArray bits;
			switch (objType)
			{
				case "System.Byte": bits = new BitArray(new[] { (byte)OBJ }); break;
				// BitConverter uses the machine byte order, so on a little-endian machine bit 0 is
				// the least significant bit of the value.
				case "System.Int16": bits = new BitArray(BitConverter.GetBytes((Int16)OBJ)); break;
				case "System.Int32": bits = new BitArray(BitConverter.GetBytes((Int32)OBJ)); break;
				case "System.UInt16": bits = new BitArray(BitConverter.GetBytes((UInt16)OBJ)); break;
				default: bits = new BitArray(BitConverter.GetBytes((UInt32)OBJ)); break;
			}
			if (NumBit < 0 || NumBit > (bits.Length - 1)) return false;
			return bits[NumBit];
		}

		/// <summary>
		/// The value is split into bits like in GetBitFromObject, one bit is changed and the value
		/// is rebuilt as the same boxed type. For example, (UInt16)0x0001 with bit 15 set to true
		/// gives 0x8001. An out-of-range bit number returns OBJ unchanged.
		/// </summary>
		public static object SetBitInObject(object OBJ, int NumBit, bool ValBit)
		{
			var objType = OBJ.GetType().ToString();

			BitArray bits;
			switch (objType)
			{
				case "System.Byte": bits = new BitArray(new[] { (byte)OBJ }); break;
				case "System.Int16": bits = new BitArray(BitConverter.GetBytes((Int16)OBJ)); break;
				case "System.Int32": bits = new BitArray(BitConverter.GetBytes((Int32)OBJ)); break;
				case "System.UInt16": bits = new BitArray(BitConverter.GetBytes((UInt16)OBJ)); break;
				default: bits = new BitArray(BitConverter.GetBytes((UInt32)OBJ)); break;
			}
			if (NumBit < 0 || NumBit > (bits.Length - 1)) return OBJ;
			bits[NumBit] = ValBit;
			byte[] buffer;
			// CopyTo packs the bits back in the order the constructor read them, so the byte order
			// round-trips unchanged before BitConverter rebuilds the number.
			switch (objType)
			{
				case "System.Byte": 
					{ 
						buffer = new byte[1];
						bits.CopyTo(buffer, 0);
						return buffer[0];
					}
				case "System.Int16":
					{
						buffer = new byte[2];
						bits.CopyTo(buffer, 0);
						return BitConverter.ToInt16(buffer, 0);
					}
				case "System.Int32":
					{
						buffer = new byte[4];
						bits.CopyTo(buffer, 0);
						return BitConverter.ToInt32(buffer, 0);
					}
				case "System.UInt16":
					{
						buffer = new byte[2];
						bits.CopyTo(buffer, 0);
						return BitConverter.ToUInt16(buffer, 0);
					} 
				default: 
					{
						buffer = new byte[4];
						bits.CopyTo(buffer, 0);
						return BitConverter.ToUInt32(buffer, 0);
					} 
			}
		}

		#endregion

		#region Conversion of integer and binary

		/// <summary>
		/// The output is padded to eight digits, so 5 gives "00000101". GetDaySrting relies on this
		/// fixed width to pick bits by string position.
		/// </summary>
		public static string Byte2Bin(byte b)
		{
			return Convert.ToString(b, 2).PadLeft(8, '0');
		}
		public static byte Bin2Byte(string s)
		{
			// Convert.ToByte with base 2 throws for characters other than 0 and 1, and for values
			// above 255.
			return Convert.ToByte(s, 2);
		}

		#endregion

		#region Load Jurnal

		/// <summary>
		/// b1 is the event code and b2 is its detail. In several pairs the code with bit 7 set
		/// marks an event starting and the code without it marks the end, for example 0x81/0x01 for
		/// cover opened/closed and 0xC0/0x40 for voltage leaving and returning within a limit.
		/// </summary>
		public static string InterpretationJurnalRow(byte b1, byte b2)
		{
			switch (b1)
			{
				case 0x00: return ("включение питания");

				case 0x80:
					switch (b2)
					{
						case 0: return ("отключение питания");
						case 1: return ("рестарт из-за отсутствия обновления данных в минутном буфере");
						case 2: return ("рестарт из-за ошибки обработки регистров энергии");
						case 3: return ("рестарт из-за ошибок RTC");
						case 4: return ("рестарт из-за ошибок FRAM");
						case 5: return ("рестарт из-за ошибок EEPROM");
						case 6: return ("рестарт из-за ошибки конфигурационных данных в ОЗУ");
						case 7: return ("рестарт по интерфейсной команде");
					}
					// If a b2 is not listed in the inner switch, control breaks out to the
					// fallback error text. For example, 0x80 with b2 = 9 reports a decoding error.
					break;

				case 0x81:
					switch (b2)
					{
						case 0: return ("открытие крышки клеммного отсека");
						case 1: return ("открытие крышки опломбированного отсека");
					}
					break;

				case 0x01:
					switch (b2)
					{
						case 0: return ("закрытие крышки клеммного отсека");
						case 1: return ("закрытие крышки опломбированного отсека");
					}
					break;

				case 0x02:
					switch (b2)
					{
						case 0x00: return ("отключение нагрузки по интерфейсной команде");
						case 0x01: return ("отключение нагрузки по лимиту мощности");
						case 0x02: return ("отключение нагрузки по лимиту энергии");
						case 0x03: return ("отключение нагрузки по верхнему пределу ПДЗ напряжения");
						case 0x04: return ("отключение нагрузки по нижнему пределу ПДЗ напряжения");
						case 0x05: return ("отключение нагрузки по верхнему пределу ПДЗ частоты");
						case 0x06: return ("отключение нагрузки по нижнему пределу ПДЗ частоты");
						case 0x07: return ("отключение нагрузки по превышению разности токов");
					}
					break;

				case 0x82:
					switch (b2)
					{
						case 0x00: return ("подключение нагрузки по интерфейсной команде");
						case 0x01: return ("подключение нагрузки (мощность в пределах лимита)");
						case 0x02: return ("подключение нагрузки (энергия в пределах лимита)");
						case 0x03: return ("подключение нагрузки (напряжение ниже верхнего ПДЗ)");
						case 0x04: return ("подключение нагрузки (напряжение выше нижнего ПДЗ)");
						case 0x05: return ("подключение нагрузки (частота ниже верхнего ПДЗ)");
						case 0x06: return ("подключение нагрузки (частота выше нижнего ПДЗ)");
						case 0x07: return ("подключение нагрузки (разность токов в пределах нормы)");
					}
					break;



				case 0x83:
					switch (b2)
					{
						case 0x00: return ("параметризация (изменен основной блок)");
						case 0x01: return ("параметризация (изменен блок тарификации)");
						case 0x02: return ("параметризация (изменен блок управления по расписанию)");
						case 0x03: return ("параметризация (изменен блок измерителя ПКЭ)");
						case 0x04: return ("параметризация (изменен блок индикации)");
						case 0x05: return ("параметризация (изменен блок архивов)");
						case 0x06: return ("параметризация (изменен блок настроек Modbus)");
						case 0x07: return ("параметризация (изменен блок настроек DLMS/COSEM)");
					}
					break;


				case 0x84: return ("воздействие на счетчик магнитного поля");
				case 0x04: return ("прекращение воздействия на счетчик магнитного поля");

				case 0x85: return ("разность токов выше предельного значения");
				case 0x05: return ("разность токов в пределах нормы");


				case 0x86:
					switch (b2)
					{
						case 0x00: return ("установка часов интерфейсной командой");
						case 0x01: return ("сбой часов, показания восстановлены из базы данных");
						case 0x02: return ("сбой часов, приняты значения по умолчанию");
						case 0x03: return ("переход на зимнее время");
						case 0x04: return ("переход на летнее время");
					}
					break;
				case 0x06: return ("новое значение времени");

				case 0x87:
					// For 0x87, bit 7 of b2 picks remote or automatic mode. Bits 4-6 decide
					// whether the states in bits 0-2 are reported. For example, b2 = 0x91 sets
					// bits 7, 4 and 0, giving remote mode and "CH1 on".
					BitArray ba = new BitArray(new byte[] { b2 });
					string s = "режим АСУНО -";
					s += ba[7] == true ? "дистанционное управление. " : "автоматический. ";
					if (ba[4] == true) s += ba[0] == true ? "Линия CH1 включена. " : "Линия CH1 выключена. ";
					if (ba[5] == true) s += ba[1] == true ? "Линия CH2 включена. " : "Линия CH2 выключена. ";
					if (ba[6] == true) s += ba[2] == true ? "Реле отключения нагрузки включено." : "Реле отключения нагрузки выключено.";
					return s;

				// In these codes b2 carries the interface command number, shown as two hex digits.
				case 0x08: return ("интерфейсная команда " + b2.ToString("X2") + " не выполнена");
				case 0x88: return ("успешное выполнение интерфейсной команды " + b2.ToString("X2"));

				case 0x89: return ("изменение регистра флагов на значение " + b2.ToString("X2"));
				case 0x8A: return ("изменение сокращенного статуса на значение " + b2.ToString("X2"));


				case 0x0B: return ("интерфейсная команда " + b2.ToString("X2") + " не выполнена через UART1");
				case 0x8B: return ("успешное выполнение интерфейсной команды " + b2.ToString("X2") + " через UART1");
				case 0x0C: return ("интерфейсная команда " + b2.ToString("X2") + " не выполнена через UART2");
				case 0x8C: return ("успешное выполнение интерфейсной команды " + b2.ToString("X2") + " через UART2");
				case 0x0D: return ("интерфейсная команда " + b2.ToString("X2") + " не выполнена через UART3");
				case 0x8D: return ("успешное выполнение интерфейсной команды " + b2.ToString("X2") + " через UART3");
				case 0x8E: return ("попытка несанкционированного доступа ");

				case 0x07:
					switch (b2)
					{
						case 0: return ("отключение выхода CALIBR по расписанию");
						case 1: return ("отключение нагрузки по расписанию");
						case 2: return ("разрешение работы по расписанию");
						case 3: return ("отключение выхода CALIBR интерфейсной командой");
						case 4: return ("отключение нагрузки интерфейсной командой");
					}
					break;

				case 0x40: return ("возврат напряжения за верхний предел НДЗ");
				case 0x41: return ("возврат напряжения за нижний предел НДЗ");
				case 0x42: return ("возврат напряжения за верхний предел ПДЗ");
				case 0x43: return ("возврат напряжения за нижний предел ПДЗ");
				case 0x44: return ("возврат частоты за верхний предел НДЗ");
				case 0x45: return ("возврат частоты за нижний предел НДЗ");
				case 0x46: return ("возврат частоты за верхний предел ПДЗ");
				case 0x47: return ("возврат частоты за нижний предел ПДЗ");

				case 0xC0: return ("выход напряжения за верхний предел НДЗ");
				case 0xC1: return ("выход напряжения за нижний предел НДЗ");
				case 0xC2: return ("выход напряжения за верхний предел ПДЗ");
				case 0xC3: return ("выход напряжения за нижний предел ПДЗ");
				case 0xC4: return ("выход частоты за верхний предел НДЗ");
				case 0xC5: return ("выход частоты за нижний предел НДЗ");
				case 0xC6: return ("выход частоты за верхний предел ПДЗ");
				case 0xC7: return ("выход частоты за нижний предел ПДЗ");
				default: break;
			}

			return ("Ошибка раскодирования кода события");
		}

		#endregion

		#region GetMonth

		public static string GetMonthString(int m)
		{
			// m is 1-based, so 1 gives the first name. Anything outside 1..12 gets the fallback
			// text instead of indexing the array.
			if ((m > 0) && (m < 13))
			{
				string[] S_Mouth = new string[] { "Январь", "Февраль", "Март", "Апрель", "Май", "Июнь", "Июль",
														   "Август", "Сентябрь", "Октябрь", "Ноябрь", "Декабрь" };
				return S_Mouth[m - 1];
			}
			else return "Месяц не определен";
		}

		#endregion

		#region Day of the Week

		#region GetDaySrting(byte day)

		public static string GetDaySrting(byte day)
		{
			// With bit 7 set, string positions 1-3 (bits 6-4) give the week-of-month index and
			// positions 5-7 (bits 2-0) give the weekday index, where 0 is Sunday. Bit 3 is not
			// read. For example, 0x92 is "10010010", which gives index 1 with day 2, so the result
			// is "втор." followed by "вторник". With bit 7 clear, the byte is returned as a
			// decimal number.
			if ((day & 0x80) != 0x00) // если байт день не сброшен
			{
				string[] deks = new string[4] { "перв.", "втор.", "тр.", "посл." };
				string[] days = new string[7] { "воскресенье", "понедельник", "вторник", "среда", "четверг", "пятница", "суббота" };
				string sDay = Byte2Bin(day);
				int dek = Bin2Byte(sDay.Substring(1, 3));
				// The week index has four names, so values 4-7 are clamped to the last one.
				if (dek > 3) dek = 3; // если что-то пошло не так по ошибке
				int d = Bin2Byte(sDay.Substring(5, 3));
				return deks[dek] + days[d];
			}
			else
				return day.ToString();
		}

		#endregion

		#endregion

		#region Bytes to DateTime
		/// <summary>
		/// The bytes are plain binary, not BCD: year offset from 2000, month, day, hour, minute and
		/// second. Missing trailing bytes keep the defaults. If every byte is zero, or the array is
		/// empty, the text stays empty, the parse fails and DateTime(1,1,1) is returned.
		/// </summary>
		public static DateTime Get_BDDateTimeRecord(byte[] bData)
		{
			int year = 1, month = 1, day = 1, hour = 0, minute = 0, second = 0;
			DateTime err = new DateTime(year, month, day, hour, minute, second);

			// A sum above zero just means at least one byte is non-zero, because bytes cannot be
			// negative.
			int iSumBd = 0;
			string sDateTime = string.Empty;
			for (int i = 0; i < bData.Length; i++)
				iSumBd += bData[i];

			if (iSumBd > 0)
			{
				for (int i = 0; i < 6; i++)
				{
					switch (i)
					{
						case 0:
							if (i < bData.Length)
								year = 2000 + bData[i];
							sDateTime = year.ToString();
							break;
						case 1:
							if (i < bData.Length)
								month = bData[i];
							sDateTime = month.ToString() + "-" + sDateTime;
							break;
						case 2:
							if (i < bData.Length)
								day = bData[i];
							sDateTime = day.ToString() + "-" + sDateTime;
							break;
						case 3:
							sDateTime += " ";
							if (i < bData.Length)
								hour = bData[i];
							sDateTime += hour.ToString();
							break;
						case 4:
							sDateTime += ":";
							if (i < bData.Length)
								minute = bData[i];
							sDateTime += minute.ToString();
							break;
						case 5:
							sDateTime += ":";
							if (i < bData.Length)
								second = bData[i];
							sDateTime += second.ToString();
							break;
					}
				}
			}
			DateTime dt;

			// The text is built as "d-M-yyyy h:m:s" and parsed with the current culture. For
			// example, {24,3,15,10,5,0} gives "15-3-2024 10:5:0". Values that do not form a valid
			// date, such as month 13, fail the parse and return the default.
			if (DateTime.TryParse(sDateTime, out dt) == true)
				return dt;
			else
				return err;
		}

		#endregion

		#region Class Hex_ASCII_Encoding

		public class Hex_ASCII_Encoding
		{
			#region Hex + ASCII -> String
			/// <summary>
			/// Конвертируем HEX строку, если значения > 1F - ASCII
			/// </summary>
			public static string HEX2ASCII(string hex)
			{
				string returnValue = string.Empty;

				try
				{
					string tempValue = string.Empty;
					char tmp;
					int ValByte;

					for (int i = 0; i < hex.Length; i = i + 2)
					{
						tempValue = hex.Substring(i, 2);
						ValByte = Convert.ToInt32(tempValue, 16);
						tmp = (char)ValByte;
						if (ValByte > 0x1F)
							returnValue += tmp.ToString();
						else
							returnValue += "$" + hex.Substring(i, 2);

					}

					return returnValue;
				}
				catch
				{
					return "Ошибка конвертации";
				}
			}
			#endregion

			#region String -> Hex + ASCII

			/// <summary>
			/// This is the inverse of HEX2ASCII. "$" followed by two hex digits becomes that byte,
			/// and any other character becomes its own code. The output uses lowercase hex digits.
			/// For example, "A$0D" gives "410d". A character above 255, or a "$" without two
			/// following characters, throws and returns the error text.
			/// </summary>
			public static string ASCII2HEX(string ascii)
			{
				StringBuilder sb = new StringBuilder();
				byte[] bytes = UTF8Encoding.UTF8.GetBytes(ascii);

				try
				{
					while (ascii.Length > 0)
					{

						char ch = Convert.ToChar(ascii.Substring(0, 1));

						if (ch == '$')
						{
							sb.Append(String.Format("{0:x2}", Utils.HexStringToBytes(ascii.Substring(1, 2))[0]));
							ascii = ascii.Remove(0, 3);
						}
						else
						{
							sb.Append(String.Format("{0:x2}", Convert.ToByte(ch)));
							ascii = ascii.Remove(0, 1);
						}
					}
				}
				catch
				{
					return "Ошибка конвертации";
				}

				return sb.ToString();
			}

			#endregion
		}

		#endregion
	}
}
#endregion


#region Protocols

namespace Dravonex.Protocols
{
	/// <summary>
	/// This class carries one frame of the ASCII text protocol: '/', the hex of the destination
	/// address, source address, code and data, then '!', a checksum in hex, and CR LF.
	/// </summary>
	public class Ascii : IDravonexProtocol
	{
		/// <summary>
		/// _lenAdr is the number of bytes in each address. _dd holds the destination and _ss holds
		/// the source. Both arrays are resized whenever the length changes.
		/// </summary>
		private int _lenAdr = 1;
		private byte[] _dd = new byte[0];
		private byte[] _ss = new byte[0];

		public ulong DestAddress
		{
			get
			{
				// This copies the first _lenAdr bytes, pads them with zeros to eight bytes and
				// reads the result as a ulong.
				var e = new byte[_lenAdr];
				Array.Copy(_dd, e, _lenAdr);
				Array.Resize(ref e, 8);
				return System.BitConverter.ToUInt64(e, 0);
			}
			set
			{
				// The value's bytes are cut to _lenAdr, so higher bytes are dropped. With one-byte
				// addresses on a little-endian machine, 0x1234 is stored as 0x34.
				_dd = System.BitConverter.GetBytes(value);
				Array.Resize(ref _dd, _lenAdr);
			}
		}

		public ulong SourceAddress
		{
			get
			{
				var e = new byte[_lenAdr];
				Array.Copy(_ss, e, _lenAdr);
				Array.Resize(ref e, 8);
				return BitConverter.ToUInt64(e, 0);
			}
			set
			{
				_ss = BitConverter.GetBytes(value);
				Array.Resize(ref _ss, _lenAdr);
			}
		}
		public byte Code { get; set; }
		public byte[] Data { get; set; }
		/// <summary>
		/// FillAscii fills CRC from the text after '!'. CheckCrc compares only its first byte.
		/// </summary>
		public byte[] CRC { get; private set; }
		public byte[] FullBytes { get; set; }
		public ProtocolType Protocol
		{
			get { return ProtocolType.ASCII; }
		}

		public byte AdressLength
		{
			get { return (byte)_lenAdr; }
			set
			{
				_lenAdr = value;
				Array.Resize(ref _ss, _lenAdr);
				Array.Resize(ref _dd, _lenAdr);
			}
		}

		public bool ErrorOnLoad { get; private set; }

		/// <summary>
		/// The address arrays are sized before FillAscii runs, because FillAscii reads LenAdr bytes
		/// into each of them.
		/// </summary>
		public Ascii(byte[] buf, int lenAdr = 1)
		{
			FullBytes = new byte[0];
			_dd = new byte[lenAdr];
			_ss = new byte[lenAdr];
			LenAdr = lenAdr;
			Data = new byte[0];
			CRC = new byte[1];
			FillAscii(buf);
		}

		public int LenAdr
		{
			get { return this._lenAdr; }
			set
			{
				this._lenAdr = value;
				Array.Resize(ref _ss, _lenAdr);
				Array.Resize(ref _dd, _lenAdr);
			}
		}

		public void Refresh()
		{
		}

		/// <summary>
		/// Parses a received frame: anything before '/' is skipped, the hex text up to '!' is the
		/// body and the text after '!' is the checksum. A buffer that is null, shorter than two
		/// bytes or without '!' sets ErrorOnLoad and returns false.
		/// </summary>
		public bool FillAscii(byte[] buf)
		{
			if (buf == null || buf.Length < 2 || Array.IndexOf(buf, (byte)'!') < 0)
			{
				ErrorOnLoad = true;
				return false;
			}

			// CR and LF are removed so they do not end up in the checksum text after '!'.
			var s = Encoding.ASCII.GetString(buf).TrimEnd(new[] { '\r', '\n' });
			var index1 = s.IndexOf('/');
			if (index1 >= 0)
				s = s.Substring(index1 + 1);
			// The checksum is the text after the first '!'. The body is the text between the
			// optional '/' and that '!'.
			var s1 = s.Substring(s.IndexOf("!", StringComparison.Ordinal) + 1);
			s = s.Substring(0, s.IndexOf("!", StringComparison.Ordinal));
			buf = Utils.HexStringToBytes(s);
			CRC = Utils.HexStringToBytes(s1);
			FullBytes = buf;

			// With one-byte addresses, a body of "0102030A0B" gives destination 01, source 02,
			// code 03 and data {0A,0B}.
			using (var ms = new MemoryStream(buf))
			{
				ms.Read(_dd, 0, LenAdr);
				ms.Read(_ss, 0, LenAdr);
				// If the body has fewer bytes than the two addresses, ReadByte returns -1 and Code
				// becomes 0xFF.
				Code = (byte)ms.ReadByte();
				// Data is replaced only when bytes remain after the addresses and code. Otherwise
				// it keeps its earlier value, which is empty for a new object.
				if (buf.Length - (LenAdr * 2 + 1) > 0)
				{
					Data = new byte[buf.Length - (LenAdr * 2 + 1)];
					ms.Read(Data, 0, buf.Length - (LenAdr * 2 + 1));
				}
			}
			return true;
		}
		#region Checksum and Answer check

		public bool CheckCrc()
		{
			// The checksum is recomputed from the same hex body that GetBytes(false) emits,
			// decoded back to bytes. This way sender and receiver checksum identical bytes,
			// however the received text was formatted.
			var b = Utils.HexStringToBytes(Encoding.ASCII.GetString(GetBytes(false)));
			var cs = new CS1(b).getResult();
			return CRC[0] == cs;
		}

		public byte[] GetBytes4Send(bool byte_staffing = true)
		{
			return GetBytes();
		}

		#endregion

		/// <summary>
		/// With full false, the result is just the hex body with no '/', '!', checksum or CR LF.
		/// CheckCrc uses this form, and this method calls itself with it to compute the checksum
		/// for a full frame.
		/// </summary>
		private byte[] GetBytes(bool full = true)
		{
			var s = "";
			if (full)
				s += "/";
			s += Utils.BytesToHexString(_dd, '\0', false);
			s += Utils.BytesToHexString(_ss, '\0', false);
			s += Utils.BytesToHexString(new[] { Code }, '\0', false);
			if (Data != null && Data.Length != 0)
				s += Utils.BytesToHexString(Data, '\0', false);

			if (full)
			{
				// For example, with one-byte addresses 1 and 2, code 3 and no data, the frame is
				// "/010203!" followed by the CS1 result of {01,02,03} in hex and CR LF.
				s = s + "!" + Utils.BytesToHexString(new[] {
				new CS1(Utils.HexStringToBytes(Encoding.ASCII.GetString(GetBytes(false)))).getResult() }, '\0', false);
				s += new string(new[] { '\r', '\n' });
			}

			var bytes = Encoding.ASCII.GetBytes(s);
			return bytes;
		}

		/// <summary>
		/// The method tries each '/' in turn as the start of a frame that ends at the next CR LF.
		/// Frames that lack '!', fail to parse or fail CheckCrc are skipped. On a match,
		/// start_index and length cover the frame including its CR LF.
		/// </summary>
		public bool CheckAnswer(byte[] buffer, out int start_index, out int length, out IDravonexProtocol answer,
			bool AnotherNet = false, int destAdr = -1)
		{
			answer = null;
			start_index = length = 0;
			if (buffer == null) return false;
			var s = Encoding.ASCII.GetString(buffer);
			for (int start = s.IndexOf('/'); start >= 0; start = s.IndexOf('/', start + 1))
			{
				int end = s.IndexOf("\r\n", start, StringComparison.Ordinal);
				// If no CR LF follows this '/', none can follow a later '/' either, so the scan
				// stops instead of trying further starts.
				if (end < 0) return false;
				if (s.IndexOf('!', start, end - start) < 0) continue;
				// The candidate is parsed with this object's address length, so both sides must
				// use the same LenAdr.
				var rsp = new Ascii(Encoding.ASCII.GetBytes(s.Substring(start, end + 2 - start)), LenAdr);
				if (rsp.ErrorOnLoad || !rsp.CheckCrc()) continue;
				// A reply is accepted when its source equals this request's destination. With
				// AnotherNet, it is also accepted from any source when destAdr is negative, or
				// from the source equal to destAdr.
				if (rsp.SourceAddress == DestAddress || (AnotherNet && (destAdr < 0 || (ulong)destAdr == rsp.SourceAddress)))
				{
					answer = rsp; start_index = start; length = end + 2 - start; return true;
				}
			}
			return false;
		}
	}
}

#endregion
