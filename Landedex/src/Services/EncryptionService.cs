/*
 * Groups the application's cryptographic helpers: reversible AES encryption, lowercase hex
 * digests, random keys and salts, PBKDF2 password hashes, and RSA key generation and import.
 * Encryption and decryption both go through CreateAes. CreateAes derives the key and IV from the
 * key text and the master key salt setting, and caches the result in a static map shared by all
 * instances. Text encrypted earlier decrypts only while the key and the salt setting stay
 * unchanged.
 */
using System;
using System.Collections.Concurrent;
using System.Security.Cryptography;
using System.Text;

namespace Landedex.Services
{
    /// <summary>
    /// AES-256 with a key and IV derived from the given key and the master key salt, so the same
    /// text under the same key always encrypts the same way: stored secrets such as API tokens are
    /// looked up by their encrypted form.
    /// </summary>
    public class EncryptionService : IEncryptionService
    {
        /// <summary>
        /// The key is the encryption key and the salt joined by a newline. Entries are never
        /// removed, so each distinct key and salt pair keeps one 48-byte entry for the life of the
        /// process.
        /// </summary>
        private static readonly ConcurrentDictionary<string, byte[]> derivedKeys = new ConcurrentDictionary<string, byte[]>();

        private IApplicationSettings appSettings;

        public EncryptionService(IApplicationSettings appSettings)
        {
            this.appSettings = appSettings;
        }

        public string Encrypt(string clearText)
        {
            return Encrypt(GetMasterKey(), clearText);
        }

        public string Decrypt(string encodedText)
        {
            return Decrypt(GetMasterKey(), encodedText);
        }

        public string Encrypt(string encryptionKey, string clearText)
        {
            // Null passes through as null in both directions, so optional stored values need no
            // check by callers.
            if (clearText == null) return null;
            using (var aes = CreateAes(encryptionKey))
            {
                return Convert.ToBase64String(aes.EncryptCbc(Encoding.UTF8.GetBytes(clearText), aes.IV));
            }
        }

        public string Decrypt(string encryptionKey, string encodedText)
        {
            if (encodedText == null) return null;
            using (var aes = CreateAes(encryptionKey))
            {
                return Encoding.UTF8.GetString(aes.DecryptCbc(Convert.FromBase64String(encodedText), aes.IV));
            }
        }

        public string Sha2(string value)
        {
            // Digests are lowercase hex: 64 characters for SHA-256, 40 for SHA-1 and 32 for MD5.
            return Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(value))).ToLowerInvariant();
        }

        public string Sha1(string input)
        {
            return Convert.ToHexString(SHA1.HashData(Encoding.UTF8.GetBytes(input))).ToLowerInvariant();
        }

        public string MD5(string text)
        {
            return Convert.ToHexString(System.Security.Cryptography.MD5.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
        }

        public string GenerateApiToken(int length = 20)
        {
            return StringExtensions.GenerateRandomString(length);
        }

        public string GenerateRandomKey()
        {
            // 32 random bytes become a 44-character Base64 string; the 16-byte salt below becomes
            // 24 characters.
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(32));
        }

        public string GenerateSalt()
        {
            return Convert.ToBase64String(RandomNumberGenerator.GetBytes(16));
        }

        public string HashPassword(string password, string salt)
        {
            // The salt must be Base64, as GenerateSalt returns it. 10000 SHA-256 iterations yield
            // 32 bytes, a 44-character Base64 string.
            return Convert.ToBase64String(Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(password), Convert.FromBase64String(salt), 10000, HashAlgorithmName.SHA256, 32));
        }

        public SshKey GenerateSshKey()
        {
            using (var rsa = RSA.Create(2048))
            {
                // Only the public parameters go into the OpenSSH public key blob: the type name,
                // the exponent and the modulus, each a length-prefixed string. An exponent with
                // bytes 01 00 01 is written as 00 00 00 03 01 00 01. A 2048-bit modulus has its
                // high bit set, so it gains a leading zero and becomes 257 bytes.
                var p = rsa.ExportParameters(false);
                var blob = new System.IO.MemoryStream();
                WriteSshString(blob, Encoding.ASCII.GetBytes("ssh-rsa"));
                WriteSshString(blob, MpInt(p.Exponent));
                WriteSshString(blob, MpInt(p.Modulus));
                return new SshKey
                {
                    PrivateKey = rsa.ExportRSAPrivateKeyPem(),
                    PublicKey = "ssh-rsa " + Convert.ToBase64String(blob.ToArray())
                };
            }
        }

        public string ExportPublicKeyToX509(RSACryptoServiceProvider rsa)
        {
            return rsa.ExportSubjectPublicKeyInfoPem();
        }

        public RSACryptoServiceProvider ImportRsaPrivateKeyFromPem(string pemContents)
        {
            var rsa = new RSACryptoServiceProvider();
            rsa.ImportFromPem(pemContents);
            return rsa;
        }

        private string GetMasterKey()
        {
            var masterKey = appSettings.GetSetting(Setting.Security.MasterKey);
            if (string.IsNullOrEmpty(masterKey))
            {
                throw new InvalidOperationException($"Setting '{Setting.Security.MasterKey}' is not set.");
            }
            return masterKey;
        }

        private Aes CreateAes(string encryptionKey)
        {
            var salt = appSettings.GetSetting(Setting.Security.MasterKeySalt) ?? "";
            // Derivation runs once per key and salt pair, and a salt shorter than eight characters
            // is padded with dots. The 48 derived bytes split into a 32-byte AES-256 key and a
            // 16-byte IV.
            var keyAndIV = derivedKeys.GetOrAdd(encryptionKey + "\n" + salt, _ =>
                Rfc2898DeriveBytes.Pbkdf2(Encoding.UTF8.GetBytes(encryptionKey), Encoding.UTF8.GetBytes(salt.PadRight(8, '.')), 1000, HashAlgorithmName.SHA256, 48));
            var aes = Aes.Create();
            aes.Key = keyAndIV.AsSpan(0, 32).ToArray();
            aes.IV = keyAndIV.AsSpan(32, 16).ToArray();
            return aes;
        }

        private static byte[] MpInt(byte[] value)
        {
            // A leading zero keeps a value with the high bit set positive.
            return value[0] >= 0x80 ? new byte[] { 0 }.Concat(value).ToArray() : value;
        }

        private static void WriteSshString(System.IO.Stream stream, byte[] value)
        {
            // The four-byte length goes first, most significant byte first, so a 7-byte value is
            // preceded by 00 00 00 07.
            var length = BitConverter.GetBytes(value.Length);
            if (BitConverter.IsLittleEndian) Array.Reverse(length);
            stream.Write(length, 0, 4);
            stream.Write(value, 0, value.Length);
        }
    }
}
