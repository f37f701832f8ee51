/*
 * Adapts an RSA key supplied at construction to the JWT library's algorithm interface, so that
 * tokens can be signed as RS256.
 */
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using JWT;
using JWT.Algorithms;

namespace Landedex.Services
{
    public sealed class JwtRsaPrivateKeyAlgorithm : IJwtAlgorithm
    {
        private readonly RSACryptoServiceProvider _rsa;

        public bool IsAsymmetric { get; } = true;

        public JwtRsaPrivateKeyAlgorithm(RSACryptoServiceProvider rsa)
        {
            _rsa = rsa;
        }

        public string Name => JwtHashAlgorithm.RS256.ToString();

        [ExcludeFromCodeCoverage(Justification = "Not used")]
        public byte[] Sign(byte[] key, byte[] bytesToSign)
        {
            return Sign(bytesToSign);
        }

        /// <summary>
        /// RS256 is an RSASSA-PKCS1-v1_5 signature over a SHA-256 hash, which this call produces
        /// with the key held in _rsa.
        /// </summary>
        public byte[] Sign(byte[] bytesToSign)
        {
            return _rsa.SignData(bytesToSign, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        }

        [ExcludeFromCodeCoverage(Justification = "Not used")]
        public bool Verify(byte[] bytesToSign, byte[] signature)
        {
            throw new NotImplementedException();
        }
    }
}
