/*
 * Each method checks for null or DBNull before converting, so only those two give the default. Any
 * other value goes through Convert or a cast, so 40000 for a short, text that is not a number, or
 * a value that is not a byte array throws.
 */
using System;

namespace SyteTra.DBFunctions
{
    /// <summary>
    /// Reads database values, giving 0, "" or an empty array for DBNull.
    /// </summary>
    public static class RallavikConvertDBNull
    {
        public static short NullToShort(object value)
        {
            return value == null || value == DBNull.Value ? (short)0 : Convert.ToInt16(value);
        }

        public static int NullToInt(object value)
        {
            return value == null || value == DBNull.Value ? 0 : Convert.ToInt32(value);
        }

        public static string NullToString(object value)
        {
            return value == null || value == DBNull.Value ? "" : value.ToString();
        }

        public static byte[] NullToByteArray(object value)
        {
            return value == null || value == DBNull.Value ? new byte[0] : (byte[])value;
        }
    }
}
