/*
 * Contract for symmetric encryption with a default or supplied key, hashing, random token, key and
 * salt generation, password hashing, SSH key generation, and RSA key import and export through
 * RSACryptoServiceProvider.
 */
using System.Security.Cryptography;

namespace Landedex.Services;

public interface IEncryptionService
{
    string Decrypt(string encodedText);
    string Decrypt(string encryptionKey, string encodedText);
    
    string Encrypt(string clearText);
    string Encrypt(string encryptionKey, string clearText);

    string Sha2(string value);
    string Sha1(string input);

    string GenerateApiToken(int length = 20);
    string GenerateRandomKey();
    string MD5(string text);

    string GenerateSalt();
    string HashPassword(string password, string salt);
    SshKey GenerateSshKey();
    string ExportPublicKeyToX509(RSACryptoServiceProvider rsa);
    RSACryptoServiceProvider ImportRsaPrivateKeyFromPem(string pemContents);
}
