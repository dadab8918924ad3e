using System;
using System.Data.Sql;
using System.Data.SqlClient;

namespace RALLAVIK.Crypto
{
	internal class UnsignedWord
	{
		#region Constructors

		internal UnsignedWord ()
		{
		}

		#endregion

		#region Fields

		// Offset to switch between two's complement + and - to unsigned 
		// positive.
		private const double OFFSET_4 = (double)16777216 * 256;
		// Maximum signed integer ($L7FFFFFFF).
		private const double MAXINT_4 = ((double)16777216 * 128 - 1);

		#endregion

		#region Methods

		// Unsigned Word 32 bit functions
		//  Unsigned Word is represented as a long integer in this simulator.
			
		// Procedure to represent a long as word w into four 8-bit bytes
		internal static long uwJoin (ref byte a, ref byte b, ref byte C,
			ref byte d)
		{
			// Byte a is the high byte. The low 31 bits are built here, and bit 31 is added below
			// as the sign.
			long bReturnValue = ((a & 127) * 16777216 + b * 65536 + C * 256 + d); 
			// Compute upper highest order bit.
			if ((a & 128) != 0)
			{
				// -(long)OFFSET_4 / 2 is -2147483648, so a = 0x80 with the rest zero joins to
				// -2147483648.
				bReturnValue = (bReturnValue | -(long)OFFSET_4 / 2);
			}
			return bReturnValue;
		}

		// Procedure to split a long word into four 8-bit bytes.
		// Procedure to split a long as word w into four 8-bit bytes.
		internal static void uwSplit (long w, ref byte a, ref byte b,
			ref byte C, ref byte d)
		{
			// Masking with the uint constant gives a positive value for both signed and unsigned
			// forms of w, so -2147483648 and 2147483648 both give a = 128.
			a = (byte) ((w & 0xFF000000) / 16777216 & 255);
			b = (byte) ((w & 0xFF0000) / 65536 & 255);
			C = (byte) ((w & 0xFF00) / 256 & 255);
			d = (byte) ((w & 0xFF & 255));
		}

		// Procedure to shift 32 bit number left 8 bits.
		// The imitates blfwordL () in Blowfish.asm.
		internal static long uw_ShiftLeftBy8 (ref long wordX)
		{
			// Bits 24 to 31 are dropped, and bit 23 moves to bit 31 below. The result is never
			// negative: 0x00800001 gives 2147483904.
			long bReturnValue = (wordX & 0x7FFFFF) * 256;

			// Compute upper highest order bit.
			if ((wordX & 0x800000) != 0)
			{
				bReturnValue = bReturnValue | 0x80000000;
			}
			return bReturnValue;
		}

		// Unsigned word addition.
		internal static long uw_WordAdd (ref long wordA, ref long wordB)
		{
			// Inputs must lie in -2147483648 to 4294967295, or UnsignedTolong throws. For example,
			// -1 plus 1 is 4294967296, which wraps to 0.
			double dblTemp = longToUnsigned (wordA) + longToUnsigned (wordB);
			if (dblTemp >= OFFSET_4)
				dblTemp = dblTemp - OFFSET_4;
			return UnsignedTolong (dblTemp);
		}

		// Unsigned word subtraction.
		internal static long uw_WordSub (ref long wordA, ref long wordB)
		{
			// For example, 0 minus 1 is -1, which wraps to 4294967295 and is returned as -1.
			double dblTemp = longToUnsigned (wordA) - longToUnsigned (wordB);
			if (dblTemp < 0)
				dblTemp = dblTemp + OFFSET_4;
			return UnsignedTolong (dblTemp);
		}

		// Convert unsigned word to a two's complement.
		internal static long UnsignedTolong (double dvalue)
		{
			long bReturnValue;
            // Only 0 to 4294967295 is accepted. Values above 2147483647 come back negative, so
            // 4294967295 returns -1.
            if (dvalue < 0 || dvalue >= OFFSET_4)
            {
                throw new ApplicationException("6");
            }
			if (dvalue <= MAXINT_4)
			{
				bReturnValue = (long) dvalue;
			}
			else
			{
                bReturnValue = (long)(dvalue - OFFSET_4);
			}
			return bReturnValue;
		}

		private static double longToUnsigned (long lvalue)
		{
			double bReturnValue;
			// A negative value is read as two's complement, so -1 becomes 4294967295.
			if (lvalue < 0)
			{
				bReturnValue = lvalue + OFFSET_4;
			}
			else
			{
				bReturnValue = lvalue;
			}
			return bReturnValue;
		}

		#endregion
	}
}
