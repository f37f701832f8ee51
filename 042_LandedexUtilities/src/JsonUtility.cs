using Newtonsoft.Json;

namespace Landedex
{
    /// <summary>
    /// JSON in and out with Newtonsoft's default settings; indented unless told otherwise.
    /// </summary>
    public static class JsonUtility
    {
        public static string Serialize(object value, bool indented = true)
        {
            return JsonConvert.SerializeObject(value, indented ? Formatting.Indented : Formatting.None);
        }

        public static T Deserialize<T>(string json)
        {
            return JsonConvert.DeserializeObject<T>(json);
        }
    }
}
