/*
 * Pairs a notification provider string with provider-specific settings that Json.NET serializes
 * together with their concrete type. Each settings subclass can override Encode and Decode, which
 * pass selected values through a caller-supplied function and change the object in place. Only
 * values whose IsEncrypted flag is true are passed through; the others are left as they are. In
 * each override the two methods are not mirror images: Decode also copies a decoded secure URL
 * into the plain URL property, while Encode only touches tokens or headers.
 */
using System;
using System.Collections.Generic;
using Newtonsoft.Json;

namespace Landedex.BuildAgent.Models
{
    /// <summary>
    /// Nothing here checks that Provider agrees with the runtime type of Settings.
    /// </summary>
    public class NotificationEntry
    {
        public string Provider { get; set; }

        /// <summary>
        /// TypeNameHandling.Auto makes Json.NET write a $type name when the runtime type differs
        /// from the declared abstract type, and read that name back to build the right subclass.
        /// Without it, reading would try to create the abstract NotificationSettings and fail.
        /// </summary>
        [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
        public NotificationSettings Settings { get; set; }
    }

    /// <summary>
    /// Base for all provider settings. Encode and Decode return nothing and change this object
    /// directly.
    /// </summary>
    public abstract class NotificationSettings
    {
        public bool OnBuildSuccess { get; set; }
        public bool OnBuildFailure { get; set; }
        public bool OnBuildStatusChanged { get; set; }

        /// <summary>
        /// Does nothing here, so a subclass with no override, such as EmailNotificationSettings,
        /// passes nothing through the function.
        /// </summary>
        public virtual void Encode(Func<string, string> encoder)
        {

        }

        public virtual void Decode(Func<string, string> decoder)
        {

        }
    }

    /// <summary>
    /// Keeps recipients both as a list that starts empty and as a single string, and leaves both
    /// templates null.
    /// </summary>
    public class EmailNotificationSettings : NotificationSettings
    {
        public string SubjectTemplate { get; set; }
        public string BodyTemplate { get; set; }
        public IList<StringValue> Recipients { get; set; }
        public string RecipientsValue { get; set; }

        public EmailNotificationSettings()
        {
            Recipients = new List<StringValue>();
        }
    }

    public class WebhookNotificationSettings : NotificationSettings
    {
        public string Method { get; set; }
        public string Url { get; set; }
        public SecurableValue SecureUrl { get; set; }
        public IList<SecurableVariable> Headers { get; set; }
        public string HeadersValue { get; set; }
        public bool AddCustomRequestBody { get; set; }
        public string CustomRequestBodyContentType { get; set; }
        public string CustomRequestBody { get; set; }

        public WebhookNotificationSettings()
        {
            Headers = new List<SecurableVariable>();
        }

        /// <summary>
        /// Passes only header values flagged IsEncrypted through the encoder. Every header and its
        /// Value must be non-null. SecureUrl and Url are not touched here.
        /// </summary>
        public override void Encode(Func<string, string> encoder)
        {
            foreach (var header in Headers)
            {
                if (header.Value.IsEncrypted)
                {
                    header.Value.Value = encoder(header.Value.Value);
                }
            }
        }

        /// <summary>
        /// Decodes flagged header values first. Then, if SecureUrl is set and flagged, it writes
        /// the decoded text to both SecureUrl.Value and Url. Example: SecureUrl {Value = a,
        /// IsEncrypted = true} with a decoder that returns b leaves both properties equal to b.
        /// With IsEncrypted false, Url keeps its earlier value.
        /// </summary>
        public override void Decode(Func<string, string> decoder)
        {
            foreach (var header in Headers)
            {
                if (header.Value.IsEncrypted)
                {
                    header.Value.Value = decoder(header.Value.Value);
                }
            }

            if (SecureUrl != null && SecureUrl.IsEncrypted)
            {
                string url = decoder.Invoke(SecureUrl.Value);
                SecureUrl.Value = url;
                Url = url;
            }
        }
    }

    public class HipChatNotificationSettings : NotificationSettings
    {
        public SecurableValue AuthToken { get; set; }
        public string From { get; set; }
        public string Room { get; set; }
        public string Template { get; set; }
        public string ServerUrl { get; set; }

        /// <summary>
        /// AuthToken is dereferenced without a null check, so it must be set before this call. The
        /// same holds for Decode.
        /// </summary>
        public override void Encode(Func<string, string> encoder)
        {
            if (AuthToken.IsEncrypted)
            {
                AuthToken.Value = encoder(AuthToken.Value);
            }
        }

        public override void Decode(Func<string, string> decoder)
        {
            if (AuthToken.IsEncrypted)
            {
                AuthToken.Value = decoder(AuthToken.Value);
            }
        }
    }

    public class SlackNotificationSettings : NotificationSettings
    {
        public string IncomingWebhookUrl { get; set; }
        public SecurableValue SecureIncomingWebhookUrl { get; set; }
        public SecurableValue AuthToken { get; set; }
        public string Channel { get; set; }
        public string Template { get; set; }

        /// <summary>
        /// Skips a null token, an unflagged token, and a flagged token whose Value is null or
        /// empty, so the encoder never receives an empty value.
        /// </summary>
        public override void Encode(Func<string, string> encoder)
        {
            if (AuthToken != null && AuthToken.IsEncrypted && !String.IsNullOrEmpty(AuthToken.Value))
            {
                AuthToken.Value = encoder(AuthToken.Value);
            }
        }

        /// <summary>
        /// Unlike Encode, this passes a flagged token with an empty Value to the decoder. A flagged
        /// SecureIncomingWebhookUrl is decoded once, and the result replaces both its own Value and
        /// IncomingWebhookUrl.
        /// </summary>
        public override void Decode(Func<string, string> decoder)
        {
            if (AuthToken != null && AuthToken.IsEncrypted)
            {
                AuthToken.Value = decoder(AuthToken.Value);
            }

            if (SecureIncomingWebhookUrl != null && SecureIncomingWebhookUrl.IsEncrypted)
            {
                string url = decoder(SecureIncomingWebhookUrl.Value);
                SecureIncomingWebhookUrl.Value = url;
                IncomingWebhookUrl = url;
            }
        }
    }
}
