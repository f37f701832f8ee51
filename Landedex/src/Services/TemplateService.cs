using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using Newtonsoft.Json.Serialization;
using Stubble.Core.Builders;
using Stubble.Core.Settings;

namespace Landedex.Services
{
    /// <summary>
    /// Mustache templates. The data is read with camel-cased names, so a model property
    /// ProjectName is {{projectName}} in a template, as the notification templates write it.
    /// </summary>
    public class TemplateService : ITemplateService
    {
        private static readonly JsonSerializer serializer = JsonSerializer.Create(new JsonSerializerSettings
        {
            ContractResolver = new CamelCasePropertyNamesContractResolver { NamingStrategy = new CamelCaseNamingStrategy { ProcessDictionaryKeys = false } },
            ReferenceLoopHandling = ReferenceLoopHandling.Ignore
        });

        public Task<string> Render(string template, object data)
        {
            return Render(template, data, null);
        }

        /// <summary>
        /// Renders without the HTML encoding, for plain text such as an e-mail's subject and text part.
        /// </summary>
        public static Task<string> RenderText(string template, object data)
        {
            return Render(template, data, new RenderSettings { SkipHtmlEncoding = true });
        }

        private static async Task<string> Render(string template, object data, RenderSettings settings)
        {
            if (string.IsNullOrEmpty(template))
            {
                return template;
            }

            var view = data == null ? null : ToView(JToken.FromObject(data, serializer));
            var stubble = new StubbleBuilder().Build();
            return await stubble.RenderAsync(template, view, settings);
        }

        private static object ToView(JToken token)
        {
            switch (token.Type)
            {
                case JTokenType.Object:
                    return ((JObject)token).Properties().ToDictionary(p => p.Name, p => ToView(p.Value));
                case JTokenType.Array:
                    return token.Select(ToView).ToList();
                case JTokenType.Null:
                case JTokenType.Undefined:
                    return null;
                default:
                    return ((JValue)token).Value;
            }
        }
    }
}
