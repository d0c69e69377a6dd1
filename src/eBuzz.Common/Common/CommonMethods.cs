/*
 * Small static helpers for input checks and date offsets, plus a Triple DES text decryptor.
 */
using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;

namespace eBuzz.Common
{
    public static class CommonMethods
    {
        public static bool IsNumeric(string strValue)
        {
            // The anchors and + need at least one character, so an empty string fails; only ASCII
            // digits pass, e.g. "123" passes while "12a" and "-1" fail.
            return Regex.IsMatch(strValue, "^[0-9]+$");
        }

        public static bool IsAlphaNumeric(string strValue)
        {
            // Same rule with ASCII letters added, so spaces, punctuation and accented letters
            // fail.
            return Regex.IsMatch(strValue, "^[a-zA-Z0-9]+$");
        }

        /// <summary>
        ///     Whole seconds since 1 Jan 1980 00:00:00, the trading system's epoch
        /// </summary>
        public static int GetDateOffsetSeconds(DateTime dtValue)
        {
            // The cast drops the fraction toward zero, so 1 Jan 1980 00:01:30.9 gives 90; earlier
            // dates give negative values.
            return (int)(dtValue - new DateTime(1980, 1, 1)).TotalSeconds;
        }
    }

    public class TDESCrypto
    {
        /// <summary>
        ///     Base64, then Triple DES (ECB, PKCS7) with the key's ASCII characters as the key
        /// </summary>
        public string Decrypt(string strCipherText, string strKey)
        {
            using (TripleDES oTripleDES = TripleDES.Create())
            {
                // The key is the ASCII bytes of the text, so its length in characters sets the key
                // size, and the decrypted bytes are read back as UTF-8.
                oTripleDES.Key = Encoding.ASCII.GetBytes(strKey);
                oTripleDES.Mode = CipherMode.ECB;
                oTripleDES.Padding = PaddingMode.PKCS7;
                byte[] arrCipher = Convert.FromBase64String(strCipherText);
                return Encoding.UTF8.GetString(oTripleDES.CreateDecryptor().TransformFinalBlock(arrCipher, 0, arrCipher.Length));
            }
        }
    }
}
