/*
 * Encrypts and decrypts strings with AES, passing ciphertext around as Base64 text. One static Aes
 * instance is shared by both directions, so BuildAesEncryptor must run before EncryptString or
 * DecryptString, and calling it again replaces the key for every later call. Plain text is turned
 * into UTF-16 bytes before encryption and read back the same way after decryption.
 */
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace CalvoTor
{
    public static class EncryptionHelper
    {
        private static Aes aesEncryptor;

        /// <summary>
        /// The key's UTF-8 bytes become the AES key, so it must encode to 16, 24 or 32 bytes; a
        /// 32-character ASCII key gives AES-256, and other lengths make the Key setter throw.
        /// </summary>
        public static void BuildAesEncryptor(string key)
        {
            aesEncryptor = Aes.Create();
            aesEncryptor.Key = Encoding.UTF8.GetBytes(key);
            aesEncryptor.IV = new byte[16] { 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00, 0x00 };
        }

        public static string EncryptString(string clearText)
        {
            byte[] encrypted;
            byte[] plain = Encoding.Unicode.GetBytes(clearText);

            using (var ms = new MemoryStream())
            {
                using (var cs = new CryptoStream(ms, aesEncryptor.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    cs.Write(plain, 0, plain.Length);
                }
                // ToArray comes after the CryptoStream is disposed, because disposing writes the
                // final padded block into the MemoryStream.
                encrypted = ms.ToArray();
                return Convert.ToBase64String(encrypted);
            }
        }

        public static string DecryptString(string cipherText)
        {
            try
            {
                // Spaces are turned back into '+' first, restoring Base64 text whose plus signs
                // became spaces.
                byte[] encrypted = Convert.FromBase64String(cipherText.Replace(" ", "+"));
                using (var ms = new MemoryStream())
                {
                    using (var cs = new CryptoStream(ms, aesEncryptor.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        cs.Write(encrypted, 0, encrypted.Length);
                    }
                    return Encoding.Unicode.GetString(ms.ToArray());
                }
            }
            catch (Exception e)
            {
                // if encryption wasn't done, return the original string the config file
                return cipherText;
            }
        }
    }
}
