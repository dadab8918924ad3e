/*
 * Converts between hex text, strings and numeric arrays for the crypto helpers. String bytes come
 * from the Blowfish cipher encoding, and hex is parsed through System.Convert with base 16.
 */
using System;
using System.Text;
using System.Data;
using System.Data.Sql;
using System.Data.SqlClient;
using System.Windows.Forms;

namespace RALLAVIK.Crypto
{
	internal class Convert
	{
		#region Constructors

		internal Convert ()
		{
		}

		#endregion

		#region Methods

		/// <summary>
		/// Conversion Routines
		/// </summary>
		internal static Object cv_BytesFromHex (string sInputHex)
		{
			// Make sure that string ends in integral hex byte digits.
			if ((sInputHex.Length % 2) != 0)
			{
				// An odd-length input gets a leading zero so it splits into whole bytes, e.g.
				// "FEDC8" becomes "0FEDC8", three bytes.
				sInputHex = "0" + sInputHex;
			}
			// Empty byte array.
			byte[] Bytes;
			Bytes = new byte[(sInputHex.Length / 2)];
			return Bytes;
		}

		internal static byte[] cv_BytesFromstring (string strInput)
		{
			return Blowfish.CipherEncoding.GetBytes (strInput);
		}

		internal static int[] cv_WordsFromHex (string sHex)
		{
			int nBytesInWord = 8;
			// Each eight hex characters form one 32-bit word and leftover characters are dropped,
			// so "FEDCBA9876543210" gives two words and a 12-character string gives one.
			int nWords = sHex.Length / nBytesInWord;
			int[] Words = new int[nWords];
			for (int i = 0; i <= nWords - 1; i++)
			{
                // Base-16 parsing accepts the "0x" prefix, and a word with the top bit set, such
                // as FEDCBA98, comes back as a negative two's complement int.
                Words[i] = System.Convert.ToInt32("0x" + sHex.Substring(i * nBytesInWord, nBytesInWord), 16);
			}
			return Words;
		}

		internal static byte cv_GetHexByte (string sInputHex, ref long iIndex)
		{
			// iIndex is a 1-based byte position: index 1 reads characters 0 and 1, and index 3
			// reads 4 and 5. Zero or past-the-end indexes yield 0.
			int iBase = 2 * (int) iIndex;
			byte cv_GetHexByte = 0;
			if (iBase > sInputHex.Length || iBase <= 0)
			{
				cv_GetHexByte = 0;
			}
			else
			{
                cv_GetHexByte = System.Convert.ToByte("0x" + sInputHex.Substring(iBase - 2, 2), 16);
				return cv_GetHexByte;
			}
			return cv_GetHexByte;
		}

		internal static string RandHexByte ()
		{
			// Randomize
			return HexFromByte(new Random().Next(256) & 0xFF);
		}

		private static string HexFromByte (int x)
		{
			// Only keep lower byte of value.
			x = x & 0xFF;
			string txtReturnBytesAsHex;
			// Values below 16 get a leading zero so the byte is always two uppercase digits, e.g.
			// 10 gives "0A".
			if (x < 16)
			{
				txtReturnBytesAsHex = "0" + x.ToString ("X");
			}
			else
			{
				txtReturnBytesAsHex = x.ToString ("X");
			}
			return txtReturnBytesAsHex;

		}

		/// <summary>
		/// Test Routines
		/// </summary>
		internal static byte[] testBytesHex ()
		{
			byte[] bl = (byte[]) cv_BytesFromHex ("FEDC80");
			return bl;
		}

		internal static int[] testWordsHex ()
		{
			return cv_WordsFromHex ("FEDCBA9876543210");
		}

		#endregion

	}

}
