/*
 * Name/value shapes for configuration. SimpleVariable maps to lowercase "name" and "value" under
 * DataContract serialization. SecurableValue adds to StringValue the IsEncrypted flag that the
 * notification Encode and Decode methods check before changing Value.
 */
using System.Runtime.Serialization;

namespace Landedex.BuildAgent.Models
{
    [DataContract]
    public class SimpleVariable
    {
        [DataMember(Name = "name")]
        public string Name { get; set; }

        [DataMember(Name = "value")]
        public string Value { get; set; }
    }

    public class SecurableVariable
    {
        public string Name { get; set; }
        public SecurableValue Value { get; set; }
    }

    public class StringValue
    {
        public string Value { get; set; }
    }

    public class SecurableValue : StringValue
    {
        public bool IsEncrypted { get; set; }
    }

    public class HostEntry
    {
        public string Host { get; set; }
        public string IP { get; set; }
    }
}
