/*
 * Checks a client's reCAPTCHA token against Google's siteverify service, using the secret key from
 * the registration settings; an empty key turns the check off. Completion means the token passed
 * or checking is off, and every rejection is an ArgumentException.
 */
using System;
using System.Net.Http;
using System.Collections.Generic;
using System.Threading.Tasks;

namespace Landedex.Services
{
    public class RecaptchaService : IRecaptchaService
    {
        private ISystemSettingsService systemSettings;

        public RecaptchaService(ISystemSettingsService systemSettings)
        {
            this.systemSettings = systemSettings;
        }

        /// <summary>
        /// Returns no value, so callers treat an ArgumentException as a failed check.
        /// </summary>
        public async Task VerifyRecaptchaResponse(string recaptchaResponse, string clientIP)
        {
            var secret = systemSettings.GetRegistrationSettings().RecaptchaSecretKey;
            // With no secret configured, every response passes, including a null or empty one.
            if (!string.IsNullOrEmpty(secret))
            {
                if (string.IsNullOrEmpty(recaptchaResponse))
                {
                    throw new ArgumentException("ReCAPTCHA response is not provided.");
                }

                var httpClient = new HttpClient();
                // Sent as form-encoded fields named secret, response and remoteip, as the
                // siteverify endpoint expects.
                var values = new Dictionary<string, string>
                        {
                            { "secret", secret },
                            { "response", recaptchaResponse },
                            { "remoteip", clientIP }
                        };
                var recaptchaHttpResponse = await httpClient.PostAsync("https://www.google.com/recaptcha/api/siteverify", new FormUrlEncodedContent(values));
                if (!recaptchaHttpResponse.IsSuccessStatusCode)
                {
                    throw new ArgumentException("Error checking ReCAPTCHA response.");
                }

                var recaptchaResponseToken = await recaptchaHttpResponse.Content.ReadAsAsync<Newtonsoft.Json.Linq.JToken>();
                // A successful HTTP status alone is not enough; the JSON "success" flag decides
                // the outcome.
                var isValid = recaptchaResponseToken.Value<bool>("success");
                if (!isValid)
                {
                    throw new ArgumentException("Invalid ReCAPTCHA verification response.");
                }
            }
        }
    }
}
