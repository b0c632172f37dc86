/*
 * Packs a BitArray into a byte array, one bit per position, and declares three enums whose members
 * are numbered by their order or by explicit byte codes.
 */
using System;
using System.Collections;
using System.Collections.Concurrent;
using Dravonex;
using PowerCommon;

namespace Dravonex.Devices.SmartOn
{
    public static class Extensions
    {
        /// <summary>
        /// Bit i goes to byte i / 8 at bit position i % 8, lowest bit first. For example, 10 bits
        /// with bits 0 and 9 set give the two bytes 0x01 and 0x02.
        /// </summary>
        public static byte[] ToByteArray(BitArray bits)
        {
            // Rounds up so a partial last byte still gets room: 10 bits gives 1 byte here plus 1
            // below, so 2. An empty BitArray yields an empty array.
            Int32 numBytes = bits.Count / 8;
            if (bits.Count % 8 != 0)
            {
                numBytes++;
            }
            byte[] bytes = new byte[numBytes];
            Int32 byteIndex = 0, bitIndex = 0;

            for(Int32 i = 0; i < bits.Count; i++)
            {
                if (bits[i])
                {
                    // The new array starts zeroed, so only set bits need OR-ing in. bitIndex never
                    // exceeds 7, so the byte cast loses nothing.
                    bytes[byteIndex] |= (byte)(1 << (bitIndex));
                }
 
                bitIndex++;
                // Moves to the next byte after every 8 bits.
                if (bitIndex == 8)
                {
                    bitIndex = 0;
                    byteIndex++;
                }
            }

            return bytes;
        }
    }
}

namespace Dravonex.Devices.SmartOn
{
    /// <summary>
    /// Members take implicit values from 0 in declaration order, so inserting or reordering members
    /// shifts every later number.
    /// </summary>
    enum TypeParameter
    {
        status_full,
        status,
        Apl,
        A1pl,
        A2pl,
        A3pl,
        A4pl,
        Amin,
        A1min,
        A2min,
        A3min,
        A4min,
        Rpl,
        R1pl,
        R2pl,
        R3pl,
        R4pl,
        Rmin,
        R1min,
        R2min,
        R3min,
        R4min,
        deltaAplLong,
        deltaA1plLong,
        deltaA2plLong,
        deltaA3plLong,
        deltaA4plLong,
        deltaAminLong,
        deltaA1minLong,
        deltaA2minLong,
        deltaA3minLong,
        deltaA4minLong,
        deltaRplLong,
        deltaR1plLong,
        deltaR2plLong,
        deltaR3plLong,
        deltaR4plLong,
        deltaRminLong,
        deltaR1minLong,
        deltaR2minLong,
        deltaR3minLong,
        deltaR4minLong,
        deltaApl,
        delta1Apl,
        delta2Apl,
        delta3Apl,
        delta4Apl,
        deltaAmin,
        deltaA1min,
        deltaA2min,
        deltaA3min,
        deltaA4min,
        deltaRpl,
        deltaR1pl,
        deltaR2pl,
        deltaR3pl,
        deltaR4pl,
        deltaRmin,
        deltaR1min,
        deltaR2min,
        deltaR3min,
        deltaR4min,
        Uavrg,
        Umin,
        Umax,
        Iavrg,
        Imin,
        Imax,
        I0avrg,
        I0min,
        I0max,
        Favrg,
        Fmin,
        Fmax,
        ISKZavrg,
        Aavrg,
        Ravrg,
        koefWavrg
    }

    /// <summary>
    /// Values are implicit, running from status = 0 to flags = 32, so the order of members fixes
    /// their numbers.
    /// </summary>
    public enum ActualReadings
    {
        status,
        Apl,
        A1pl,
        A2pl,
        A3pl,
        A4pl,
        Amin,
        A1min,
        A2min,
        A3min,
        A4min,
        Rpl,
        R1pl,
        R2pl,
        R3pl,
        R4pl,
        Rmin,
        R1min,
        R2min,
        R3min,
        R4min,
        U,
        I,
        I0,
        F,
        A,
        R,
        S,
        kS,
        sezon,
        day_type,
        tariff,
        flags
    }

    /// <summary>
    /// Each code is set explicitly and fits in one byte.
    /// </summary>
    public enum Periods : byte
    {
        Year = 0x00,
        Month = 0x01,
        Day = 0x02,
        Hour = 0x03,
        Min = 0x04,
        Sec = 0x05
    }
}
