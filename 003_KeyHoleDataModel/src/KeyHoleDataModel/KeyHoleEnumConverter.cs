/*
 * Converts enums and nullable enums to and from JSON through KeyHoleEnum: CanConvert accepts
 * either, ReadJson unwraps the nullable type before parsing the token's text, and WriteJson emits
 * the wire form or null.
 */
using System;

namespace KeyHoleDataModel
{
    /// <summary>
    /// JsonConverter for enums, reading and writing their wire form through KeyHoleEnum.
    /// </summary>
    public sealed class KeyHoleEnumConverter : Newtonsoft.Json.JsonConverter
    {
        public override bool CanConvert(Type objectType)
            => (Nullable.GetUnderlyingType(objectType) ?? objectType).IsEnum;

        public override object ReadJson(Newtonsoft.Json.JsonReader reader, Type objectType,
            object existingValue, Newtonsoft.Json.JsonSerializer serializer)
        {
            var t = Nullable.GetUnderlyingType(objectType);
            // A JSON null yields null for a nullable target, or the enum's zero value for a plain
            // enum.
            if (reader.TokenType == Newtonsoft.Json.JsonToken.Null)
                return t != null ? null : Activator.CreateInstance(objectType);

            // Numeric and string tokens alike reach KeyHoleEnum.Parse as invariant text, typed as
            // the underlying enum.
            return KeyHoleEnum.Parse(t ?? objectType, Convert.ToString(reader.Value,
                System.Globalization.CultureInfo.InvariantCulture) ?? "");
        }

        public override void WriteJson(Newtonsoft.Json.JsonWriter writer, object? value,
            Newtonsoft.Json.JsonSerializer serializer)
        {
            if (value == null)
                writer.WriteNull();
            else
                writer.WriteValue(KeyHoleEnum.ToWire((Enum)value));
        }
    }
}
