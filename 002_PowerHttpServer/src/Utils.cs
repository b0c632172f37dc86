/*
 * Starts an external reporter program and converts data for the HTTP server. SmartReport runs the
 * program at DravonexPowerHttpServer.SmartReporterPath with a JSON argument and collects its
 * stdout and stderr from asynchronous callbacks. Utils provides big-endian and hex byte
 * conversions and a two-byte check word. Data_with_CryptoLora appends that word to outgoing data
 * and VerifySignature checks it on received frames, so the two must stay in step. The config
 * helpers copy ignore profiles, lightness dimming and multicast controllers between a JObject and
 * static fields of DravonexPowerHttpServer.
 */
using Newtonsoft.Json.Linq;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using System.Reflection;
using System.Text;
using System.Windows.Forms;
using PowerExt;
using Newtonsoft.Json;

namespace PowerHttpServer
{
    public partial class SmartReport
    {
        public string OutputFile { get; private set; }
        public string Error { get; private set; }
        /// <summary>
        /// Only checks that the reporter executable exists at the configured path; it says nothing
        /// about whether a process is running.
        /// </summary>
        public bool Connected { get { return System.IO.File.Exists(DravonexPowerHttpServer.SmartReporterPath); } }

        /// <summary>
        /// Stdout lines are appended here with no separator and empty lines are dropped; Run does
        /// not reset it, so repeated runs on one instance keep appending.
        /// </summary>
        public string Output = "";

        private static System.Reflection.Assembly _rep_assembly;

        public SmartReport()
        {
            if (!string.IsNullOrEmpty(DravonexPowerHttpServer.SmartReporterPath))
            {
            }
        }

        /// <summary>
        /// Returns right after the process starts, and here always returns true; Output and Error
        /// keep filling from callbacks on other threads, so callers must wait for the process to
        /// exit before reading them.
        /// </summary>
        public bool Run(string jobj)
        {
            bool success = true;

            OutputFile = Error = null;

            // The JSON is passed as one quoted argument: inner quotes escaped by a backslash, the
            // backslashes before them doubled, as the command line is split.
            System.Diagnostics.ProcessStartInfo psInfo = new System.Diagnostics.ProcessStartInfo(DravonexPowerHttpServer.SmartReporterPath, "\"" + System.Text.RegularExpressions.Regex.Replace(jobj, @"(\\*)""", m => m.Groups[1].Value + m.Groups[1].Value + "\\\"") + "\"");
            // For example {"a":"b"} becomes the argument "{\"a\":\"b\"}". Shell execution is
            // turned off because redirecting the streams requires it.
            psInfo.UseShellExecute = false;
            psInfo.RedirectStandardOutput = true;
            psInfo.RedirectStandardError = true;
            process = new System.Diagnostics.Process();
            process.StartInfo = psInfo;
            process.EnableRaisingEvents = true;
            process.OutputDataReceived += process_OutputDataReceived;
            process.ErrorDataReceived += process_ErrorDataReceived;
            // The handlers are attached before Start, and the line reads begin after it, because
            // BeginOutputReadLine and BeginErrorReadLine need a started process with redirected
            // streams.
            process.Start();
            process.BeginErrorReadLine();
            process.BeginOutputReadLine();
            return success;
        }

        private void process_ErrorDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            // Error stays null until the first callback. The callback with null Data that marks
            // the end of the stream also arrives here, so after exit Error is at least "", and
            // stderr lines are joined with no separator.
            if (Error == null)
                Error = "";

            Error += e.Data;
        }

        void process_OutputDataReceived(object sender, System.Diagnostics.DataReceivedEventArgs e)
        {
            if (!string.IsNullOrEmpty(e.Data))
                Output += e.Data;
        }
    }
    
    public static class Utils
    {
        /// <summary>
        /// Reads four bytes as a big-endian value on a little-endian host, e.g. 00 00 01 02 gives
        /// 258, or -1 for FF FF FF FF when sign is true; returns 0 if fewer than four bytes remain.
        /// </summary>
        public static double ToIntFromBigending(this byte[] array, int begin, bool sign = false)
        {
            var buff = new byte[4];
            if (array.Length < begin + 4)
                return 0;
            for (int i = 0; i < 4; i++)
                buff[i] = array[begin + 3 - i];
            return !sign ? BitConverter.ToUInt32(buff, 0) : BitConverter.ToInt32(buff, 0);
        }
        /// <summary>
        /// Two-byte form of the reader above: 01 02 gives 258, and FF FE gives -2 when sign is
        /// true.
        /// </summary>
        public static double ToShortFromBigending(this byte[] array, int begin, bool sign = false)
        {
            var buff = new byte[2];
            if (array.Length < begin + 2)
                return 0;
            for (int i = 0; i < 2; i++)
                buff[i] = array[begin + 1 - i];
            return !sign ? BitConverter.ToUInt16(buff, 0) : BitConverter.ToInt16(buff, 0);
        }
        /// <summary>
        /// Inverse of ToIntFromBigending on a little-endian host: 258 gives 00 00 01 02.
        /// </summary>
        public static byte[] ToBigendingBytes(this int value)
        {
            byte[] buf = new byte[4];
            byte[] byteAry = BitConverter.GetBytes(value);

            for (int i = 0; i < 4; i++)
                buf[i] = byteAry[3 - i];
            return buf;
        }

        /// <summary>
        /// Writes two uppercase hex digits per byte, e.g. {0x0A, 0xFF} gives "0AFF"; len -1 means
        /// up to the end, and the loop never reads past the array.
        /// </summary>
        public static string ToByteString( this byte[] data, int index, int len = -1)
        {
            string d = "";
            if( len == -1 )
                len = data.Length - index;
            for( int i = index; i < index + len && i < data.Length; i++)
            {
                byte m = data[i];
                d += m.ToString("X2");
            }
            
            return d;
        }
        /// <summary>
        /// Odd-length input is padded with a trailing '0', so "ABC" gives {0xAB, 0xC0}. Parsing
        /// stops at the first pair that is not hex, so "12zz34" gives {0x12}. Empty or null input
        /// gives an empty array.
        /// </summary>
        public static byte[] ToByteArray( this string data)
        {
            char[] src = { '0', '1', '2', '3', '4', '5', '6', '7', '8', '9', 'a', 'b', 'c', 'd', 'e', 'f' };
            List<byte> list = new List<byte>();
            if (string.IsNullOrEmpty(data))
                return list.ToArray();
            if (data.Length % 2 > 0)
                data += "0";
            for( int i = 0; i < data.Length; i+=2)
            {
                string item = data.Substring(i, 2);
                if( !src.Contains(item.ToLower()[0]) || !src.Contains(item.ToLower()[1]))
                {
                    break;
                }
                byte v = Byte.Parse(item, System.Globalization.NumberStyles.AllowHexSpecifier | System.Globalization.NumberStyles.HexNumber);
                list.Add(v);
            }
            return list.ToArray();
        }

        /// <summary>
        /// Reverses the array in place and returns the same instance; the list copy keeps the reads
        /// from seeing bytes that were already overwritten.
        /// </summary>
        public static byte[] FlipArray( this byte[] data )
        {
            List<byte> list = new List<byte>(data);
            int i = list.Count - 1;
            foreach (byte item in list)
                data[i--] = item;
            return data;
        }

        /// <summary>
        /// Appends a two-byte check word. The odd bits carry an 8-bit sum of the data and address
        /// bytes; the even bits carry a random byte.
        /// </summary>
        public static byte[] Data_with_CryptoLora(this byte[] data, string devaddr)
        {
            byte len = (byte)data.Length;
            short verify = 0;
            byte i = 0, sum = 0;
            // The random byte only fills the even bits, so the same data and address give
            // different words, and VerifySignature ignores those bits.
            byte nlen = (byte)new System.Random(DateTime.Now.Millisecond).Next(255);
            // devaddr is hex and must give at least four bytes or BitConverter throws; "01020304"
            // gives 0x01020304, and longer input uses its last four bytes.
            var deva = BitConverter.ToUInt32(FlipArray(ToByteArray(devaddr)), 0);
            while (i < len)
                sum += data[i++];
            byte j = 0;
            // j takes 0, 8, 16 and 24, adding each of deva's four bytes to sum, which wraps modulo
            // 256.
            while (j < 25)
            {
                var b = (byte)(deva >> j);
                sum += b;
                j += 8;
            }

            i = 0;
            // Bit k of nlen goes to bit 2k and bit k of sum goes to bit 2k+1. Example: data {1,2}
            // with devaddr "00000003" gives sum 6, which sets bits 3 and 5 (0x0028) plus the
            // random even bits.
            while (i < 2 * 8)
            {
                if (((nlen >> (i / 2)) % 2) > 0)
                {
                    verify |= (short)(1 << i);
                }
                if (((sum >> (i / 2)) % 2) > 0)
                {
                    verify |= (short)(1 << i + 1);
                }
                i += 2;
            }

            var list = new List<byte>(data);
            // Low byte first, matching how VerifySignature rebuilds the word from the last two
            // bytes.
            list.Add((byte)(verify & 0xff));
            list.Add((byte)((verify >> 8) & 0xff));

            return list.ToArray();
        }

        /// <summary>
        /// Packs bits least significant first, so bit i goes to bit i%8 of byte i/8. With 10 bits
        /// where bits 0 and 9 are set, the result is {0x01, 0x02}.
        /// </summary>
        public static byte[] ToByteArray(this BitArray bits)
        {
            int numBytes = bits.Count / 8 + (bits.Count % 8 == 0 ? 0 : 1);
            byte[] bytes = new byte[numBytes];
            for (int i = 0; i < bits.Length; i++)
            {
                int byteOffset = i % 8;
                int byteIndex = i / 8;
                int val = (bits[i] ? 1 : 0) << byteOffset;
                bytes[byteIndex] |= (byte)val;
            }
            return bytes;
        }


        //===========Checksum lora==========
        //========================================================================
        //       |              Authentication              |                    |
        //Preamble|DevAddr|FrameControl|FrameCounter|FrameOptions|FramePayload|MIC|
        //--------+-------+------------+------------+------------+------------+---+
        //   1   |   4   |      1     |      2     |   0 to 15  |  0 to M    | 2 |
        //========================================================================
        public static bool VerifySignature( byte [] buff, string devaddr)
        {
            // When NoCrc is set, every frame passes without any check.
            if (DravonexPowerHttpServer.NoCrc)
                return true;
            byte i, j;
            byte sum = 0;
            ushort crc;
            byte v = 0;

            if (buff == null || buff.Length < 2)
                return false;

            int len = buff.Length;
            var deva = BitConverter.ToUInt32(FlipArray(ToByteArray(devaddr)), 0);

            // The last two bytes are the check word, low byte first; every byte before them is
            // summed.
            crc = (ushort)((buff[len - 1] << 8) | buff[len - 2]);
            int n = 0;
            while (n < len - 2)
                sum += buff[n++];
            i = 0;
            while (i < 25)
            {
                j = (byte)(deva >> i);
                sum += j;
                i += 8;
            }
            // Collects odd bits 1, 3, ..., 15 into one byte, which undoes the interleaving in
            // Data_with_CryptoLora; the random even bits are dropped.
            v = (byte)((((crc >> 1) % 2))
                | (((crc >> 3) % 2)) << 1
                | (((crc >> 5) % 2)) << 2
                | (((crc >> 7) % 2)) << 3
                | (((crc >> 9) % 2)) << 4
                | (((crc >> 11) % 2)) << 5
                | (((crc >> 13) % 2)) << 6
                | (((crc >> 15) % 2)) << 7);

            return v == sum;
        }

        public static bool IsHex( this string str)
        {
            // Takes uppercase digits only, so "0a" fails; the repeat count equals the length, so
            // the whole string must match, and "" gives true.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions.Regex($"^[0-9A-F]{{{str.Length}}}");
            return regex.IsMatch(str);
        }

        public static bool IsGuid(this string str)
        {
            // Needs the 8-4-4-4-12 hyphenated form without braces, in either case; null gives
            // false.
            System.Text.RegularExpressions.Regex regex = new System.Text.RegularExpressions
                .Regex(@"^[0-9A-F]{8}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{4}-[0-9A-F]{12}$", System.Text.RegularExpressions.RegexOptions.IgnoreCase);
            return str != null && regex.IsMatch(str);
        }

        public static void JLoadIgnoreProfiles( this JObject jcfg)
        {
            // A missing or empty array gives an empty list; a value that is not an array makes the
            // cast throw.
            if( jcfg["IgnoreProfiles"] == null || ((JArray)jcfg["IgnoreProfiles"]).Count == 0)
                DravonexPowerHttpServer.IgnoreProfiles = new List<LoraProfiles>();
            else
            {
                DravonexPowerHttpServer.IgnoreProfiles = jcfg["IgnoreProfiles"].ToObject<List<LoraProfiles>>();
            }
        }

        public static void JSaveIgnoreProfiles( this JObject jcfg)
        {
            // JObject.Add throws if the property already exists, so call this once on a fresh
            // object.
            jcfg.Add(new JProperty("IgnoreProfiles", JArray.FromObject(DravonexPowerHttpServer.IgnoreProfiles)));
        }

        public static void JSaveLightnessDimming(this JObject jcfg)
        {
            // With nothing non-null to save, the static array is reset to empty and neither key is
            // written, including MulticastControllers.
            if (DravonexPowerHttpServer.SetLightnessDimming == null || !DravonexPowerHttpServer.SetLightnessDimming.Where(d => d != null).Any())
                DravonexPowerHttpServer.SetLightnessDimming = new LightnessDimming[0];
            else
            {
                jcfg.Add(new JProperty("LightnessDimming", JArray.FromObject(DravonexPowerHttpServer.SetLightnessDimming.Where(d => d != null).ToArray())));
                // Written only when the dictionary has at least one entry.
                if( DravonexPowerHttpServer.MulticastControllers.Values.Any())
                    jcfg.Add(new JProperty("MulticastControllers", JObject.FromObject(DravonexPowerHttpServer.MulticastControllers)));
            }
        }

        public static void JLoadLightnessDimming(this JObject jcfg)
        {
            if (jcfg["LightnessDimming"] == null || ((JArray)jcfg["LightnessDimming"]).Count == 0) 
                DravonexPowerHttpServer.SetLightnessDimming = new LightnessDimming[0];
            else DravonexPowerHttpServer.SetLightnessDimming = jcfg["LightnessDimming"].ToObject<LightnessDimming[]>();
            // Loaded separately from LightnessDimming, so either key may be missing.
            if (jcfg["MulticastControllers"] == null || ((JObject)jcfg["MulticastControllers"]).Count == 0)
                DravonexPowerHttpServer.MulticastControllers = new Dictionary<string, List<string>>();
            else DravonexPowerHttpServer.MulticastControllers = jcfg["MulticastControllers"].ToObject<Dictionary<string, List<string>>>();
        }

        /// <summary>
        /// Each entry becomes {"ls": key, "macs": [...]}.
        /// </summary>
        public static JArray GetLightSensorMac( this Dictionary<string, List<string>> dict)
        {
            var ret = new JArray();
            foreach (var item in dict)
            {
                ret.Add(new JObject(
                    new JProperty("ls", item.Key),
                    new JProperty("macs", JArray.FromObject(item.Value))
                    ));
            }
            return ret;
        }

        /// <summary>
        /// Each item is read late-bound and must expose mac and wait, or the binder throws; the
        /// output is {"ls": key, "macs": [{"mac", "wait"}]}.
        /// </summary>
        public static JArray GetMotionSensor(this Dictionary<string, List<object>> dict)
        {
            var ret = new JArray();
            foreach (var item in dict)
            {
                ret.Add(new JObject(
                    new JProperty("ls", item.Key),
                    new JProperty("macs", new JArray( item.Value.Select(d => new JObject(
                                            new JProperty("mac", ((dynamic)d).mac),
                                            new JProperty("wait", ((dynamic)d).wait))).ToArray()))
                    ));
            }
            return ret;
        }
    }
}
