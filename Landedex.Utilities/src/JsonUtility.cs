using Newtonsoft.Json;

namespace Landedex
{
    /// <summary>
    /// JSON in and out with Newtonsoft's default settings; indented and with null values unless
    /// told otherwise.
    /// </summary>
    public static class JsonUtility
    {
        public static string Serialize(object value, bool indented = true, bool serializeNulls = true)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None,
                new JsonSerializerSettings { NullValueHandling = serializeNulls ? NullValueHandling.Include : NullValueHandling.Ignore });
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
