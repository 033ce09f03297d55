using System;
using Newtonsoft.Json;

namespace LORRERA.Converters
{
    /// <summary>
    /// Reads a flag the server sends as 1/0, true/false, "S"/"N", any casing, or empty, into an int
    /// (1 or 0; null for an empty value where the property allows it), and writes it back as a number.
    /// </summary>
    public class BooleanJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(int) || objectType == typeof(int?);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var text = Convert.ToString(reader.Value)?.Trim().ToUpperInvariant();
            if (string.IsNullOrEmpty(text))
                return objectType == typeof(int?) ? (object)null : 0;
            return text == "1" || text == "TRUE" || text == "S" || text == "SIM" ? 1 : 0;
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue(value);
    }

    /// <summary>Reads a flag the server sends as an integer (or a boolean) into a bool.</summary>
    public class IntergerBooleanJsonConverter : JsonConverter
    {
        public override bool CanConvert(Type objectType) => objectType == typeof(bool);

        public override object ReadJson(JsonReader reader, Type objectType, object existingValue, JsonSerializer serializer)
        {
            var text = Convert.ToString(reader.Value)?.Trim().ToUpperInvariant();
            return text == "1" || text == "TRUE";
        }

        public override void WriteJson(JsonWriter writer, object value, JsonSerializer serializer) => writer.WriteValue((bool)value ? 1 : 0);
    }
}
