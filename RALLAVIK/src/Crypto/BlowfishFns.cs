using System.Text;
using System.Data;
using System.Data.Sql ;
using System.Data.SqlClient;
using System.Web ;

namespace RALLAVIK.Crypto
{
	internal class BlowfishFns
	{
		#region Constructors

		internal BlowfishFns ()
		{
		}

		#endregion

		#region Methods

		/// <summary>
		/// Pads to whole 8-char blocks, then encrypts block by block. The result is at least 8
		/// chars long, even when the input is empty.
		/// </summary>
		internal static string blf_StringEnc (ref string strData)
		{
			string cipherText = "";
			int nLen;
			string strPad;
			long i, j;
			byte[] btBytes;
			string iHold = new string (' ', 8);
			nLen = strData.Length;
			// Round off the length to next eight byte block.
			i = (nLen / 8 + 1) * 8 - nLen;
			// Create padding using the blank character.
			strPad = new string ((char)i, (int) i );
			string intHandle = strData + strPad;
			nLen = intHandle.Length;
			j = nLen / 8;
			long lz = 0;

			for (long numberInp = 1; numberInp <= j; numberInp ++)
			{
				iHold = intHandle.Substring ((int) lz, 8);
				btBytes = Blowfish.CipherEncoding.GetBytes (iHold);
				Blowfish.blf_EncryptBytes (ref btBytes);
				iHold = Blowfish.CipherEncoding.GetString (btBytes);
				// Each block is forced to exactly 8 chars, cut or space-filled, whatever length
				// the encoding round trip returns.
				cipherText = cipherText + (iHold + new string (' ', 8)).Substring (0, 8);
				lz = lz + 8;
			}
			// Pad cipher text to match length of value text.
			cipherText = (cipherText + new string (' ', nLen)).Substring (0, nLen);
			return cipherText;
		}

		/// <summary>
		/// Only whole 8-char blocks are decrypted. A trailing partial block is dropped, then
		/// space-filled back to the input length before unpadding.
		/// </summary>
		internal static string blf_StringDec (ref string strData)
		{
			string plainText = "";
			int nLen, j;
			long i;
			byte[] btBytes;
			string iHold = new string (' ', 8);

			string strValue = strData;
			nLen = strData.Length;
			i = nLen / 8;
			long m = 0;

			for (long lz = 1; lz <= i; lz++)
			{
				iHold = strValue.Substring ((int) m, 8);
				btBytes = Blowfish.CipherEncoding.GetBytes (iHold);
				Blowfish.blf_DecryptBytes (ref btBytes);
				iHold = Blowfish.CipherEncoding.GetString (btBytes);
				plainText = plainText + (iHold + new string (' ' , 8)).Substring (0,8);
				m = m + 8;
			}
			// Pad plaintext to match length of ciphertext.
			plainText = (plainText + new string (' ', nLen)).Substring (0,nLen);
			if (nLen == 0)
			{
				return "";
			}
			// The last char's code is taken as the pad count, and any code above 8 removes
			// nothing.
			j = plainText.Substring (plainText.Length - 1, 1).ToCharArray ()[0];
			if (j > 8)
			{
				j = 0;
			}
			return plainText.ToString () . Substring (0, nLen - j);
		}

        internal static string PadString(ref string strData)
        {
            // Start by seeing how long the data string is. 
            long nLen = strData.Length;

            // Round off the length to next eight byte block.
            long i = (nLen / 8 + 1) * 8 - nLen;

            // Create padding using the blank character.
            string strPad = new string((char)i, (int)i);
            return strData + strPad;
        }

         //This function removes the padding.
        internal static string UnpadString(ref string strData)
        {
            int nLen = strData.Length;
            if (nLen == 0)
            {
                return "";
            }
            else
            {
                // A final char with code 1 to 8 is treated as padding and that many chars are cut.
                // Higher codes leave the string unchanged.
                int i = strData.Substring(strData.Length - 1, 1).ToCharArray()[0];
                if (i > 8)
                {
                    i = 0;
                }
                return strData.Substring(0, nLen - i);
            }
        }

		#endregion
	}
}
