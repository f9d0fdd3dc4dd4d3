/*
 * Turns strings into lowercase hexadecimal SHA-1 digests, as used in the encoder login.
 */
using System;
using System.Security.Cryptography;
using System.Text;

namespace FeverDetection
{
    public static class SHA1_Utils
    {
        /// <summary>
        /// Hashes the UTF-8 bytes of the string; the 20-byte digest becomes 40 hex characters. A
        /// null string throws from GetBytes.
        /// </summary>
        public static string SHA1HashStringFromUTF8String(String s)
        {
            Byte[] utf8Bytes = Encoding.UTF8.GetBytes(s);
            Byte[] hashedBytes = SHA1.Create().ComputeHash(utf8Bytes);
            return HexStringFromBytes(hashedBytes);
        }

        public static string HexStringFromBytes(byte[] bytes)
        {
            var sb = new StringBuilder();
            foreach (byte b in bytes)
            {
                // "x2" gives two lowercase digits per byte with a leading zero, so byte 10 becomes
                // "0a".
                var hex = b.ToString("x2");
                sb.Append(hex);
            }
            return sb.ToString();
        }

    }
}
