/*
 * Creates TOTP secrets and recovery codes for two-factor sign-in, renders the secret for display
 * and as an otpauth URI for an authenticator app, and checks codes a user types. Only ValidateTotp
 * reads a stored secret; the other methods produce values for the caller to show or save.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using OtpNet;

namespace Landedex.Services
{
    /// <summary>
    /// RFC 6238 time-based one-time passwords over a Base32 secret, as authenticator apps use them.
    /// </summary>
    public class OtpService : IOtpService
    {
        private const int RECOVERY_CODES_NUMBER = 10;
        /// <summary>
        /// 32 characters with l, o, 0 and 1 left out, so each recovery code character carries 5
        /// bits.
        /// </summary>
        private const string RECOVERY_CODE_CHARS = "abcdefghijkmnpqrstuvwxyz23456789";

        public string GenerateSecretKey()
        {
            // 20 random bytes are 160 bits, which Base32 writes as exactly 32 characters with no
            // padding.
            return Base32Encoding.ToString(KeyGeneration.GenerateRandomKey(20));
        }

        public string FormatSecretKey(string secretKey)
        {
            // Groups of four lowercase characters, e.g. "jbsw y3dp ehpk 3pxp".
            var key = secretKey.ToLowerInvariant();
            // (Length + 3) / 4 rounds up to whole groups: a 10-character key gives 3 groups of 4,
            // 4 and 2 characters, and the Math.Min term trims the last one.
            return string.Join(" ", Enumerable.Range(0, (key.Length + 3) / 4).Select(i => key.Substring(i * 4, Math.Min(4, key.Length - i * 4))));
        }

        public string GetQrCodeUrl(string secretKey, string applicationName, string username)
        {
            var label = Uri.EscapeDataString(applicationName) + ":" + Uri.EscapeDataString(username);
            // The label and issuer are escaped, but the secret is inserted as given.
            return $"otpauth://totp/{label}?secret={secretKey}&issuer={Uri.EscapeDataString(applicationName)}";
        }

        public bool ValidateTotp(string savedSecretKey, string authCode)
        {
            if (string.IsNullOrEmpty(savedSecretKey) || string.IsNullOrWhiteSpace(authCode))
            {
                return false;
            }
            var totp = new Totp(Base32Encoding.ToBytes(savedSecretKey));
            // Spaces are removed so a code typed as "123 456" still matches; the RFC network-delay
            // window also accepts the codes of the neighbouring time steps.
            return totp.VerifyTotp(authCode.Replace(" ", ""), out long timeStepMatched, VerificationWindow.RfcSpecifiedNetworkDelay);
        }

        public IEnumerable<string> GenerateRecoveryCodes()
        {
            // Ten codes of ten characters each; RandomNumberGenerator.GetInt32 picks each
            // character uniformly from the 32-character alphabet.
            return Enumerable.Range(0, RECOVERY_CODES_NUMBER)
                .Select(i => new string(Enumerable.Range(0, 10).Select(c => RECOVERY_CODE_CHARS[RandomNumberGenerator.GetInt32(RECOVERY_CODE_CHARS.Length)]).ToArray()))
                .ToList();
        }
    }
}
