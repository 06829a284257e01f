using System;
using System.Reflection;
using System.Runtime.Serialization;

namespace KeyHoleDataModel
{
    /// <summary>
    /// An enum's wire form: a member's EnumMember value (PayloadType.TableDataType is "ud"), or its
    /// name where it has none.
    /// </summary>
    public static class KeyHoleEnum
    {
        public static T Parse<T>(string text) where T : struct, Enum => (T)Parse(typeof(T), text);

        /// <summary>
        /// Takes the wire value first, then a member's name or number; anything else throws.
        /// </summary>
        public static object Parse(Type enumType, string text)
        {
            var t = (text ?? "").Trim();
            foreach (var field in enumType.GetFields(BindingFlags.Public | BindingFlags.Static))
                if (WireName(field) == t) return field.GetValue(null)!;
            if (Enum.TryParse(enumType, t, true, out var value) && Enum.IsDefined(enumType, value!))
                return value!;
            throw new ArgumentException($"'{text}' is not a {enumType.Name}");
        }

        public static string ToWire(Enum value)
        {
            var field = value.GetType().GetField(value.ToString(), BindingFlags.Public | BindingFlags.Static);
            return field == null ? value.ToString() : WireName(field);
        }

        private static string WireName(FieldInfo field)
            => field.GetCustomAttribute<EnumMemberAttribute>()?.Value ?? field.Name;
    }
}
