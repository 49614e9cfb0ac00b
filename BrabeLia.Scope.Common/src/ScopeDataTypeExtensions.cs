/*
 * Maps each ScopeDataType value to a .NET type, a byte size and converters between doubles and raw
 * bytes, through five parallel tables indexed by the enum's integer value. Each extension method
 * casts the enum to int and calls the entry at that position. Every table must therefore keep the
 * enum's order and length, and a value outside it throws IndexOutOfRangeException. Entries 7 and 8
 * repeat the byte behaviour of entry 0.
 */
using System;

namespace BrabeLia.Scope.Common
{
    public static class ScopeDataTypeExtensions
    {
        private static readonly Type[] Types = new Type[] 
        { 
            typeof(byte), 
            typeof(sbyte),
            typeof(ushort), 
            typeof(short), 
            typeof(uint), 
            typeof(int), 
            typeof(float),
            typeof(byte),
            typeof(byte)
        };

        private static readonly int[] Sizes = new int[]
        {
            1,
            1,
            2,
            2,
            4,
            4,
            4,
            1,
            1
        };

        /// <summary>
        /// Each entry converts with a plain cast and no clamping, and BitConverter writes in the
        /// machine's byte order. The sbyte entry casts to sbyte first and keeps that bit pattern,
        /// so -1 becomes 0xFF.
        /// </summary>
        private static readonly Func<double, byte[]>[] GetBytesFuncs = new Func<double, byte[]>[]
        {
            (value) => new byte[]{(byte)value},
            (value) => new byte[]{(byte)(sbyte)value},
            (value) => BitConverter.GetBytes((ushort)value),
            (value) => BitConverter.GetBytes((Int16)value),
            (value) => BitConverter.GetBytes((UInt32)value),
            (value) => BitConverter.GetBytes((Int32)value),
            (value) => BitConverter.GetBytes((float)value),
            (value) => new byte[]{(byte)value},
            (value) => new byte[]{(byte)value}
        };

        /// <summary>
        /// This table is the inverse of GetBytesFuncs, reading Size bytes from startIndex. The
        /// sbyte entry reinterprets the byte as signed, so 0xFF gives -1.
        /// </summary>
        private static readonly Func<byte[], int, double>[] ToDoubleFuncs = new Func<byte[], int, double>[]
        {
            (value, startIndex) => value[startIndex],
            (value, startIndex) => (sbyte)value[startIndex],
            (value, startIndex) => BitConverter.ToUInt16(value, startIndex),
            (value, startIndex) => BitConverter.ToInt16(value, startIndex),
            (value, startIndex) => BitConverter.ToUInt32(value, startIndex),
            (value, startIndex) => BitConverter.ToInt32(value, startIndex),
            (value, startIndex) => BitConverter.ToSingle(value, startIndex),
            (value, startIndex) => value[startIndex],
            (value, startIndex) => value[startIndex]
        };

        /// <summary>
        /// Each entry rounds half away from zero, then clamps to the type's range: for byte, 2.5
        /// gives 3 and 300.4 gives 255. The float entry only narrows to float precision and keeps
        /// the fraction.
        /// </summary>
        private static readonly Func<double, double>[] RoundFuncs = new Func<double, double>[]
        {
            (value) => Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), byte.MinValue), byte.MaxValue),
            (value) => Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), sbyte.MinValue), sbyte.MaxValue),
            (value) => Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), ushort.MinValue), ushort.MaxValue),
            (value) => Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), short.MinValue), short.MaxValue),
            (value) => Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), uint.MinValue), uint.MaxValue),
            (value) => Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), int.MinValue), int.MaxValue),
            (value) => (float)value,
            (value) => Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), byte.MinValue), byte.MaxValue),
            (value) => Math.Min(Math.Max(Math.Round(value, MidpointRounding.AwayFromZero), byte.MinValue), byte.MaxValue),
        };

        public static Type Type(this ScopeDataType type)
        {
            return Types[(int)type];
        }

        public static int Size(this ScopeDataType type)
        {
            return Sizes[(int)type];
        }

        public static byte[] GetBytes(this ScopeDataType type, double value)
        {
            return GetBytesFuncs[(int)type](value);
        }

        public static double ToDouble(this ScopeDataType type, byte[] value, int startIndex)
        {
            return ToDoubleFuncs[(int)type](value, startIndex);
        }

        public static double Round(this ScopeDataType type, double value)
        {
            return RoundFuncs[(int)type](value);
        }
    }
}
