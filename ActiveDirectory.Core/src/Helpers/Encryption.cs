using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace ActiveDirectory.Core.Helpers
    {
    /// <summary>
    /// Decrypts the settings and the API's response bodies: Base64 text of AES-256-CBC with PKCS7
    /// padding, key and IV derived from a pass phrase with PBKDF2, UTF-8 plain text.
    /// </summary>
    public static class Encryption
        {
        private static readonly byte[] Salt = Encoding.ASCII.GetBytes("ActiveDirectory.Core");
        private const int Iterations = 1000;

        public static string Decrypt(string key, string cipherText)
            {
            using (var derive = new Rfc2898DeriveBytes(key, Salt, Iterations))
            using (var aes = Aes.Create())
                {
                aes.Mode = CipherMode.CBC;
                aes.Padding = PaddingMode.PKCS7;
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);

                using (var decryptor = aes.CreateDecryptor())
                using (var input = new MemoryStream(Convert.FromBase64String(cipherText)))
                using (var crypto = new CryptoStream(input, decryptor, CryptoStreamMode.Read))
                using (var reader = new StreamReader(crypto, Encoding.UTF8))
                    {
                    return reader.ReadToEnd();
                    }
                }
            }
        }
    }
