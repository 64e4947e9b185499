using System;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace CalneVio.Utils.Common
{
    public static class EncryptionUtils
    {
        /// <summary>
        /// AES-CBC with the key's UTF-8 bytes (16, 24 or 32 of them); a fresh IV leads the
        /// ciphertext, and the whole is returned as Base64.
        /// </summary>
        public static string AESEncrypt(byte[] data, string key)
        {
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                return Convert.ToBase64String(aes.IV.Concat(aes.EncryptCbc(data, aes.IV)).ToArray());
            }
        }

        public static byte[] AESDecrypt(string base64, string key)
        {
            byte[] bytes = Convert.FromBase64String(base64);
            using (var aes = Aes.Create())
            {
                aes.Key = Encoding.UTF8.GetBytes(key);
                int ivLength = aes.BlockSize / 8;
                return aes.DecryptCbc(bytes.AsSpan(ivLength), bytes.AsSpan(0, ivLength));
            }
        }
    }
}
