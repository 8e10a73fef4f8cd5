using System;
using System.IO;
using System.Net.NetworkInformation;
using System.Security;
using System.Security.Cryptography;
using System.Text;

namespace Allanex.Client
{
    public static class Utils
    {
        /// <summary>
        /// Key used by the one-argument forms (the stored account e-mail and password).
        /// </summary>
        private const string DefaultKey = "ElsaNex.Allanex.Client";
        private static readonly byte[] Salt = Encoding.UTF8.GetBytes("Allanex.ElsaNex");

        /// <summary>
        /// True while the machine has a network connection.
        /// </summary>
        public static bool isOnline
        {
            get { return NetworkInterface.GetIsNetworkAvailable(); }
        }

        public static string EncryptStringElsaNex(string plainText)
        {
            return EncryptStringElsaNex(plainText, DefaultKey);
        }

        public static string DecryptStringElsaNex(string cipherText)
        {
            return DecryptStringElsaNex(cipherText, DefaultKey);
        }

        /// <summary>
        /// AES with a key derived from <paramref name="key"/>; the result is Base64. Empty text stays empty.
        /// </summary>
        public static string EncryptStringElsaNex(string plainText, string key)
        {
            if (string.IsNullOrEmpty(plainText))
                return string.Empty;
            using (Aes aes = CreateAes(key))
            using (MemoryStream ms = new MemoryStream())
            {
                using (CryptoStream cs = new CryptoStream(ms, aes.CreateEncryptor(), CryptoStreamMode.Write))
                {
                    byte[] plain = Encoding.UTF8.GetBytes(plainText);
                    cs.Write(plain, 0, plain.Length);
                }
                return Convert.ToBase64String(ms.ToArray());
            }
        }

        /// <summary>
        /// Reverses <see cref="EncryptStringElsaNex(string, string)"/>. Text that is empty, not Base64 or
        /// encrypted under another key gives an empty string.
        /// </summary>
        public static string DecryptStringElsaNex(string cipherText, string key)
        {
            if (string.IsNullOrEmpty(cipherText))
                return string.Empty;
            try
            {
                using (Aes aes = CreateAes(key))
                using (MemoryStream ms = new MemoryStream())
                {
                    using (CryptoStream cs = new CryptoStream(ms, aes.CreateDecryptor(), CryptoStreamMode.Write))
                    {
                        byte[] cipher = Convert.FromBase64String(cipherText);
                        cs.Write(cipher, 0, cipher.Length);
                    }
                    return Encoding.UTF8.GetString(ms.ToArray());
                }
            }
            catch (Exception)
            {
                return string.Empty;
            }
        }

        public static SecureString ToSecureString(string text)
        {
            SecureString secure = new SecureString();
            foreach (char c in text ?? string.Empty)
                secure.AppendChar(c);
            secure.MakeReadOnly();
            return secure;
        }

        private static Aes CreateAes(string key)
        {
            Aes aes = Aes.Create();
            using (Rfc2898DeriveBytes derive = new Rfc2898DeriveBytes(key ?? string.Empty, Salt, 1000))
            {
                aes.Key = derive.GetBytes(32);
                aes.IV = derive.GetBytes(16);
            }
            return aes;
        }
    }
}
