/*
 * Declares the licensing server side: trial signup with user details, a reCAPTCHA response and the
 * client IP, license data lookup by ID, and server activation from a payload.
 */
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IServerLicensingBackendService
    {
        Task ServerTrialSignup(bool newUser, string fullName, string email, string password, bool subscribeServerUpdates, string clientIP, string recaptchaResponse);
        string GetLicenseData(string licenseId);
        Task ActivateServer(string clientIP, string payload);
    }
}
