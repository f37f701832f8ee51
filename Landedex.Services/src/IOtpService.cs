/*
 * Supports TOTP two-factor login: it generates and formats a secret, builds a QR code URL,
 * validates a code, and creates recovery codes.
 */
using System.Collections.Generic;

namespace Landedex.Services;

public interface IOtpService
{
    string GenerateSecretKey();
    string FormatSecretKey(string secretKey);
    string GetQrCodeUrl(string secretKey, string applicationName, string username);
    bool ValidateTotp(string savedSecretKey, string authCode);
    IEnumerable<string> GenerateRecoveryCodes();
}
