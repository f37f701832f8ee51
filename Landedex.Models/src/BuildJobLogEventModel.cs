/*
 * Named log event; Json.NET records the payload's runtime type so it deserializes back.
 */
using Newtonsoft.Json;

namespace Landedex.Models;

public class BuildJobLogEventModel
{
    public string EventName { get; set; }

    [JsonProperty(TypeNameHandling = TypeNameHandling.Auto)]
    public object EventData { get; set; }
}
