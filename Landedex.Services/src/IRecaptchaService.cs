/*
 * Declares one asynchronous check of a reCAPTCHA response together with the client's IP address.
 */
using System.Threading.Tasks;

namespace Landedex.Services
{
    public interface IRecaptchaService
    {
        Task VerifyRecaptchaResponse(string recaptchaResponse, string clientIP);
    }
}
