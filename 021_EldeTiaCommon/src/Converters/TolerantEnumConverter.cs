/*
 * Reads enums and nullable enums from JSON without throwing on unknown input. The factory picks
 * one of two nested converters depending on whether the target is Nullable, and both hand parsing
 * to ReadKnown, which returns null for anything it cannot map to a defined member. The plain
 * converter turns that null into the enum's zero value, while the nullable one keeps it as null.
 * Writing emits the value's ToString() as a JSON string, or JSON null for an empty nullable.
 */
using System.Text.Json;
using System.Text.Json.Serialization;

namespace EldeTia.Common.Converters;

/// <summary>
/// JSON converter factory that reads enum values tolerantly: recognized names and
/// numbers map to the enum value, and anything missing or unrecognized falls back to
/// 0 / null instead of throwing.
/// </summary>
public sealed class TolerantEnumConverter : JsonConverterFactory
{
    public override bool CanConvert(Type typeToConvert) =>
        (Nullable.GetUnderlyingType(typeToConvert) ?? typeToConvert).IsEnum;

    public override JsonConverter? CreateConverter(Type typeToConvert, JsonSerializerOptions options)
    {
        var underlyingType = Nullable.GetUnderlyingType(typeToConvert);
        return (JsonConverter?)Activator.CreateInstance(
            underlyingType is null
                ? typeof(EnumConverter<>).MakeGenericType(typeToConvert)
                : typeof(NullableEnumConverter<>).MakeGenericType(underlyingType))
               ?? throw new InvalidOperationException($"Could not create a converter for {typeToConvert}");
    }

    private sealed class EnumConverter<TEnum> : JsonConverter<TEnum> where TEnum : struct, Enum
    {
        /// <summary>
        /// Unmapped input becomes default; for example, "Github" read as ActivityVendor gives
        /// Azure, the member with value 0.
        /// </summary>
        public override TEnum Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) => ReadKnown<TEnum>(ref reader) ?? default;

        public override void Write(Utf8JsonWriter writer, TEnum value,
            JsonSerializerOptions options) => writer.WriteStringValue(value.ToString());
    }

    private sealed class NullableEnumConverter<TEnum> : JsonConverter<TEnum?> where TEnum : struct, Enum
    {
        /// <summary>
        /// Makes the serializer pass JSON null into Read so it can return null.
        /// </summary>
        public override bool HandleNull => true;

        public override TEnum? Read(ref Utf8JsonReader reader, Type typeToConvert,
            JsonSerializerOptions options) =>
            reader.TokenType is JsonTokenType.Null ? null : ReadKnown<TEnum>(ref reader);

        public override void Write(Utf8JsonWriter writer, TEnum? value,
            JsonSerializerOptions options)
        {
            if (value.HasValue) writer.WriteStringValue(value.Value.ToString());
            else writer.WriteNullValue();
        }
    }

    internal static TEnum? ReadKnown<TEnum>(ref Utf8JsonReader reader) where TEnum : struct, Enum
    {
        switch (reader.TokenType)
        {
            case JsonTokenType.String:
            {
                var text = reader.GetString();

                // Enum.TryParse also accepts numeric strings; digit-leading strings are
                // treated as unrecognized instead.
                return string.IsNullOrEmpty(text) || char.IsDigit(text[0]) || text[0] is '-'
                       || !Enum.TryParse(text, ignoreCase: true, out TEnum parsed)
                       || !Enum.IsDefined(parsed)
                    ? null
                    : parsed;
            }
            case JsonTokenType.Number:
                // Non-integral or out-of-range numbers fail here and read as null.
                if (reader.TryGetInt64(out var underlying))
                {
                    var asNumber = Enum.ToObject(typeof(TEnum), underlying);
                    // Rejects numbers with no named member, such as 7 for ActivityVendor.
                    if (asNumber is TEnum known && Enum.IsDefined(known)) return known;
                }

                return null;
            default:
                // Consumes a whole object or array so the reader ends on the value's last token,
                // as converters must; booleans also land here.
                reader.Skip();
                return null;
        }
    }
}
