using System;
using System.Collections.Generic;
using System.IO;
using System.Security.Cryptography;
using System.Text;

namespace Custom
{
    /// <summary>
    /// AES-256-CBC with the program's own key. Each message is a fresh random IV followed by the
    /// cipher text of its UTF-8 bytes.
    /// </summary>
    public class CryptographyUtil : IDisposable
    {
        static readonly byte[] salt = Encoding.ASCII.GetBytes("boatrace.cache");
        Aes aes;
        object sync = new object();

        public CryptographyUtil()
        {
            aes = Aes.Create();
            using (var kdf = new Rfc2898DeriveBytes(Program.GUID, salt, 1000))
            {
                aes.Key = kdf.GetBytes(32);
            }
        }

        public byte[] Encrypt(string text)
        {
            if (text == null) return null;
            try
            {
                lock (sync)
                {
                    aes.GenerateIV();
                    using (var encryptor = aes.CreateEncryptor())
                    {
                        byte[] plain = Encoding.UTF8.GetBytes(text);
                        byte[] cipher = encryptor.TransformFinalBlock(plain, 0, plain.Length);
                        byte[] result = new byte[aes.IV.Length + cipher.Length];
                        aes.IV.CopyTo(result, 0);
                        cipher.CopyTo(result, aes.IV.Length);
                        return result;
                    }
                }
            }
            catch (Exception e)
            {
                AppUtil.Put(AppUtil.caution, e.Message);
                return null;
            }
        }

        /// <summary>
        /// Throws when the bytes are not a message of this key.
        /// </summary>
        public string Decrypt(byte[] bytes)
        {
            lock (sync)
            {
                byte[] iv = new byte[16];
                Array.Copy(bytes, iv, 16);
                using (var decryptor = aes.CreateDecryptor(aes.Key, iv))
                {
                    return Encoding.UTF8.GetString(decryptor.TransformFinalBlock(bytes, 16, bytes.Length - 16));
                }
            }
        }

        public void Dispose()
        {
            aes.Dispose();
        }
    }

    /// <summary>
    /// Reads text written by CryptoWriter: one encrypted line per text line.
    /// </summary>
    public class CryptoReader : IDisposable
    {
        StringReader reader;

        public CryptoReader(string text)
        {
            reader = new StringReader(text);
        }

        /// <summary>
        /// The next line, or null at the end; a line that does not decrypt is passed and throws.
        /// </summary>
        public string ReadLine()
        {
            string line;
            while ((line = reader.ReadLine()) != null && line.Length == 0) { }
            return line == null ? null : AppUtil.cryptographyUtil.Decrypt(Convert.FromBase64String(line));
        }

        /// <summary>
        /// Every remaining line that decrypts.
        /// </summary>
        public string[] ReadToEnd()
        {
            var lines = new List<string>();
            while (true)
            {
                try
                {
                    string line = ReadLine();
                    if (line == null) break;
                    lines.Add(line);
                }
                catch
                {
                }
            }
            return lines.ToArray();
        }

        public void Dispose()
        {
            reader.Dispose();
        }
    }

    /// <summary>
    /// Writes each line encrypted and Base64-encoded as one text line.
    /// </summary>
    public class CryptoWriter
    {
        StreamWriter writer;

        public CryptoWriter(StreamWriter writer)
        {
            this.writer = writer;
        }

        public string WriteLine(string line)
        {
            string text = Convert.ToBase64String(AppUtil.cryptographyUtil.Encrypt(line));
            writer.WriteLine(text);
            return text;
        }

        /// <summary>
        /// The line that text reads back as, or null when it does not.
        /// </summary>
        public string Test(string text)
        {
            try
            {
                return AppUtil.cryptographyUtil.Decrypt(Convert.FromBase64String(text));
            }
            catch
            {
                return null;
            }
        }
    }
}
