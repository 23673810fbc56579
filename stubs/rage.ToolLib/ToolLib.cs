// Stand-in for the rage tool library's file checksum and encryption, written from the calls in
// src/BankBuilder.cs, on the framework's MD5, SHA-256 and AES.
using System;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace rage.ToolLib
{
    public static class Utility
    {
        public static string FileMd5(string path)
        {
            return Convert.ToHexStringLower(MD5.HashData(File.ReadAllBytes(path)));
        }
    }
}

namespace rage.ToolLib.Encryption
{
    public interface IEncrypter
    {
        bool IsEncrypting { get; }

        /// <summary>
        /// Returns as many bytes as given, so recorded sizes and offsets hold. With copy the input
        /// is left as it is; without, it is encrypted in place.
        /// </summary>
        byte[] Encrypt(byte[] data, bool copy);
    }

    public static class EncrypterFactory
    {
        /// <summary>No key, no encryption.</summary>
        public static IEncrypter Create(string key)
        {
            return string.IsNullOrEmpty(key) ? new PlainEncrypter() : new AesCounterEncrypter(key);
        }

        private class PlainEncrypter : IEncrypter
        {
            public bool IsEncrypting => false;

            public byte[] Encrypt(byte[] data, bool copy)
            {
                return copy ? (byte[])data.Clone() : data;
            }
        }

        /// <summary>
        /// AES in counter mode, keyed by the SHA-256 of the key text, with the counter starting at
        /// 0: the output keeps the input's length, and encrypting twice gives the input back.
        /// </summary>
        private class AesCounterEncrypter : IEncrypter
        {
            private readonly byte[] m_key;

            public AesCounterEncrypter(string key)
            {
                m_key = SHA256.HashData(Encoding.UTF8.GetBytes(key));
            }

            public bool IsEncrypting => true;

            public byte[] Encrypt(byte[] data, bool copy)
            {
                byte[] counters = new byte[(data.Length + 15) / 16 * 16];
                for (int block = 0; block < counters.Length / 16; block++)
                {
                    BitConverter.TryWriteBytes(counters.AsSpan(block * 16), (long)block);
                }

                using Aes aes = Aes.Create();
                aes.Key = m_key;
                byte[] keyStream = aes.EncryptEcb(counters, PaddingMode.None);

                byte[] output = copy ? new byte[data.Length] : data;
                for (int i = 0; i < data.Length; i++)
                {
                    output[i] = (byte)(data[i] ^ keyStream[i]);
                }
                return output;
            }
        }
    }
}
