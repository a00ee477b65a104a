// Stand-in for Braroro.Elvovia.Libs.Serialization: JSON through Newtonsoft.Json, naming each message's type
// in "$type" and enums by name, so that messages read back typed.
using Newtonsoft.Json;
using Newtonsoft.Json.Converters;

namespace Braroro.Elvovia.Libs.Serialization
{
    public interface IJsonSerializer
    {
        string Serialize(object value);
    }

    public class NewtonsoftJsonSerializer : IJsonSerializer
    {
        public static readonly JsonSerializerSettings Settings = new JsonSerializerSettings
        {
            TypeNameHandling = TypeNameHandling.Auto,
            Converters = { new StringEnumConverter() }
        };

        // Declared as object, so that the root's type is named too.
        public string Serialize(object value) => JsonConvert.SerializeObject(value, typeof(object), Settings);
    }
}
