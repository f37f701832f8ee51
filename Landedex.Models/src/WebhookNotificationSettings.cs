using System;
using System.Collections.Generic;
using System.Linq;

namespace Landedex.Models
{
    /// <summary>
    /// Webhook notification settings
    /// </summary>
    public partial class WebhookNotificationSettings : NotificationSettings
    {
        /// <summary>
        /// Request method
        /// </summary>
        public string Method { get; set; }

        /// <summary>
        /// Endpoint URL
        /// </summary>
        public string Url { get; set; }

        /// <summary>
        /// If true, then ignore SSL checks when calling endpoint
        /// </summary>
        public bool SkipSsl { get; set; }

        /// <summary>
        /// Endpoint URL as secure string value
        /// </summary>
        public SecurableValue SecureUrl { get; set; }

        /// <summary>
        /// List of request headers
        /// </summary>
        public IList<SecurableVariable> Headers { get; set; }

        /// <summary>
        /// Comma delimited string value of headers
        /// </summary>
        public string HeadersValue { get; set; }

        /// <summary>
        /// Specifies whether to add body
        /// </summary>
        public bool AddCustomRequestBody { get; set; }

        /// <summary>
        /// Body content type
        /// </summary>
        public string CustomRequestBodyContentType { get; set; }
    
        /// <summary>
        /// Body content
        /// </summary>
        public string CustomRequestBody { get; set; }
    
        public int? Timeout { get; set; }

        public WebhookNotificationSettings()
        {
            Headers = new List<SecurableVariable>();
        }

        public override void Encode(Func<string, string> encoder)
        {
            foreach (var header in Headers.Where(p => p.Value.IsEncrypted))
            {
                header.Value.Value = encoder(header.Value.Value);
            }

            if (SecureUrl != null && SecureUrl.IsEncrypted)
            {
                SecureUrl.Value = encoder(SecureUrl.Value);
            }
        }
    
        public override void Decode(Func<string, string> decoder)
        {
            foreach (var header in Headers.Where(p => p.Value.IsEncrypted))
            {
                header.Value.Value = decoder(header.Value.Value);
            }

            if (SecureUrl != null && SecureUrl.IsEncrypted)
            {
                var value = decoder(SecureUrl.Value);
                SecureUrl.Value = value;
                Url = value;
            }
        }
    }
}
