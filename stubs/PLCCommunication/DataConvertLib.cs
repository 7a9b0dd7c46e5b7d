// Replaces the outside library JinYuan.DataConvertLib: reads 16- and 32-bit values from the bytes
// of PLC words. ABCD: the bytes are the value big-endian. CDAB: two big-endian words, low word
// first. A 16-bit value is big-endian in both.
using System;

namespace JinYuan.DataConvertLib
{
    public enum DataFormat
    {
        ABCD,
        CDAB
    }

    public static class ShortLib
    {
        public static short GetShortFromByteArray(byte[] value, int start, DataFormat format)
        {
            return (short)(value[start] << 8 | value[start + 1]);
        }
    }

    public static class IntLib
    {
        public static int GetIntFromByteArray(byte[] value, int start, DataFormat format)
        {
            int high = format == DataFormat.CDAB ? start + 2 : start;
            int low = format == DataFormat.CDAB ? start : start + 2;
            return value[high] << 24 | value[high + 1] << 16 | value[low] << 8 | value[low + 1];
        }
    }

    public static class FloatLib
    {
        public static float GetFloatFromByteArray(byte[] value, int start, DataFormat format)
        {
            return BitConverter.ToSingle(BitConverter.GetBytes(IntLib.GetIntFromByteArray(value, start, format)), 0);
        }
    }
}
