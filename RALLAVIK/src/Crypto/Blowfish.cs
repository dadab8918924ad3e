using System;
using System.Numerics;

namespace RALLAVIK.Crypto
{
	/// <summary>
	/// Blowfish (64-bit blocks, 16 rounds). The P-array and S-boxes start as the hexadecimal
	/// digits of pi's fractional part, computed here, and are keyed from the key text.
	/// Words are kept as longs in the two's complement form that UnsignedWord works with.
	/// </summary>
	public class Blowfish
	{
		#region Fields

		private const int ROUNDS = 16;
		private static readonly string PiHex = PiFractionHex ((ROUNDS + 2 + 4 * 256) * 8);
		private static readonly object KeyLock = new object ();
		private static long[] P = new long[ROUNDS + 2];
		private static long[,] S = new long[4, 256];

		/// <summary>
		/// Turns text and cipher text into bytes and back, whatever the machine's default code
		/// page: Windows-1252 is single-byte, so every byte value round-trips.
		/// </summary>
		internal static readonly System.Text.Encoding CipherEncoding = System.Text.Encoding.GetEncoding (1252);

		#endregion

		#region Methods

		public static string Encrypt (string key, string text)
		{
			lock (KeyLock)
			{
				blf_Key (key);
				return BlowfishFns.blf_StringEnc (ref text);
			}
		}

		public static string Decrypt (string key, string cipherText)
		{
			lock (KeyLock)
			{
				blf_Key (key);
				return BlowfishFns.blf_StringDec (ref cipherText);
			}
		}

		/// <summary>
		/// Enciphers one 8-byte block in place.
		/// </summary>
		internal static void blf_EncryptBytes (ref byte[] bytes)
		{
			long xL = UnsignedWord.uwJoin (ref bytes[0], ref bytes[1], ref bytes[2], ref bytes[3]);
			long xR = UnsignedWord.uwJoin (ref bytes[4], ref bytes[5], ref bytes[6], ref bytes[7]);
			blf_Encipher (ref xL, ref xR);
			UnsignedWord.uwSplit (xL, ref bytes[0], ref bytes[1], ref bytes[2], ref bytes[3]);
			UnsignedWord.uwSplit (xR, ref bytes[4], ref bytes[5], ref bytes[6], ref bytes[7]);
		}

		/// <summary>
		/// Deciphers one 8-byte block in place.
		/// </summary>
		internal static void blf_DecryptBytes (ref byte[] bytes)
		{
			long xL = UnsignedWord.uwJoin (ref bytes[0], ref bytes[1], ref bytes[2], ref bytes[3]);
			long xR = UnsignedWord.uwJoin (ref bytes[4], ref bytes[5], ref bytes[6], ref bytes[7]);
			blf_Decipher (ref xL, ref xR);
			UnsignedWord.uwSplit (xL, ref bytes[0], ref bytes[1], ref bytes[2], ref bytes[3]);
			UnsignedWord.uwSplit (xR, ref bytes[4], ref bytes[5], ref bytes[6], ref bytes[7]);
		}

		/// <summary>
		/// Key schedule: pi's digits, the key bytes XORed into P, then the all-zero block
		/// enciphered over and over to replace P and the S-boxes.
		/// </summary>
		private static void blf_Key (string key)
		{
			int[] words = Convert.cv_WordsFromHex (PiHex);
			for (int i = 0; i < ROUNDS + 2; i++)
			{
				P[i] = words[i];
			}
			for (int box = 0; box < 4; box++)
			{
				for (int i = 0; i < 256; i++)
				{
					S[box, i] = words[ROUNDS + 2 + box * 256 + i];
				}
			}

			byte[] keyBytes = Convert.cv_BytesFromstring (key);
			int k = 0;
			for (int i = 0; i < ROUNDS + 2; i++)
			{
				byte a = keyBytes[k++ % keyBytes.Length];
				byte b = keyBytes[k++ % keyBytes.Length];
				byte c = keyBytes[k++ % keyBytes.Length];
				byte d = keyBytes[k++ % keyBytes.Length];
				P[i] = P[i] ^ UnsignedWord.uwJoin (ref a, ref b, ref c, ref d);
			}

			long xL = 0, xR = 0;
			for (int i = 0; i < ROUNDS + 2; i += 2)
			{
				blf_Encipher (ref xL, ref xR);
				P[i] = xL;
				P[i + 1] = xR;
			}
			for (int box = 0; box < 4; box++)
			{
				for (int i = 0; i < 256; i += 2)
				{
					blf_Encipher (ref xL, ref xR);
					S[box, i] = xL;
					S[box, i + 1] = xR;
				}
			}
		}

		private static void blf_Encipher (ref long xL, ref long xR)
		{
			for (int i = 0; i < ROUNDS; i++)
			{
				xL = xL ^ P[i];
				xR = blf_F (xL) ^ xR;
				long swap = xL; xL = xR; xR = swap;
			}
			long last = xL; xL = xR; xR = last;
			xR = xR ^ P[ROUNDS];
			xL = xL ^ P[ROUNDS + 1];
		}

		private static void blf_Decipher (ref long xL, ref long xR)
		{
			for (int i = ROUNDS + 1; i > 1; i--)
			{
				xL = xL ^ P[i];
				xR = blf_F (xL) ^ xR;
				long swap = xL; xL = xR; xR = swap;
			}
			long last = xL; xL = xR; xR = last;
			xR = xR ^ P[1];
			xL = xL ^ P[0];
		}

		/// <summary>
		/// F(x) = ((S0[a] + S1[b]) ^ S2[c]) + S3[d], the additions modulo 2^32.
		/// </summary>
		private static long blf_F (long x)
		{
			byte a = 0, b = 0, c = 0, d = 0;
			UnsignedWord.uwSplit (x, ref a, ref b, ref c, ref d);
			long y = UnsignedWord.uw_WordAdd (ref S[0, a], ref S[1, b]);
			y = y ^ S[2, c];
			return UnsignedWord.uw_WordAdd (ref y, ref S[3, d]);
		}

		/// <summary>
		/// The first hexDigits hexadecimal digits of pi after the point, from
		/// pi = 16 atan(1/5) - 4 atan(1/239) in fixed point with guard bits.
		/// </summary>
		private static string PiFractionHex (int hexDigits)
		{
			int guardBits = 64;
			int bits = hexDigits * 4 + guardBits;
			BigInteger one = BigInteger.One << bits;
			BigInteger pi = 16 * ArcTanInverse (5, one) - 4 * ArcTanInverse (239, one);
			BigInteger fraction = (pi - 3 * one) >> guardBits;
			string hex = fraction.ToString ("X").PadLeft (hexDigits, '0');
			return hex.Substring (hex.Length - hexDigits);
		}

		private static BigInteger ArcTanInverse (int x, BigInteger one)
		{
			BigInteger power = one / x;
			BigInteger sum = power;
			BigInteger xSquared = x * x;
			for (int n = 3; !power.IsZero; n += 2)
			{
				power /= xSquared;
				BigInteger term = power / n;
				sum = ((n / 2) % 2 == 1) ? sum - term : sum + term;
			}
			return sum;
		}

		#endregion
	}
}
