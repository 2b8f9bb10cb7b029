/*
 * Converts column values to JSON nodes and back according to a LogicalTypeKind. Encode writes null
 * as JSON null, keeps integers and booleans as JSON scalars and writes other kinds as
 * culture-invariant text. Decode reads each scalar as text and parses it for the kind. Doubles and
 * singles pass through ToPlainString, so their text never uses exponent notation.
 */
using System.Globalization;
using System.Text;
using System.Text.Json.Nodes;

namespace EldeTia.Database.Model;

public static class DataValueEncoder
{
    /// <summary>
    /// Integer and Long both encode as a 64-bit number, while Decimal, Double and Single become
    /// strings. Unlisted kinds write a DateTimeOffset in round-trip form and anything else through
    /// Convert.ToString.
    /// </summary>
    public static JsonNode? Encode(object? value, LogicalTypeKind kind) =>
        value switch
        {
            null or DBNull => null,
            _ => kind switch
            {
                LogicalTypeKind.Integer or LogicalTypeKind.Long => JsonValue.Create(
                    Convert.ToInt64(value, CultureInfo.InvariantCulture)),
                LogicalTypeKind.Boolean => JsonValue.Create(
                    Convert.ToBoolean(value, CultureInfo.InvariantCulture)),
                LogicalTypeKind.Decimal => JsonValue.Create(
                    Convert.ToDecimal(value, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture)),
                LogicalTypeKind.Double => JsonValue.Create(
                    ToPlainString(((double)value).ToString("R", CultureInfo.InvariantCulture))),
                LogicalTypeKind.Single => JsonValue.Create(
                    ToPlainString(((float)value).ToString("R", CultureInfo.InvariantCulture))),
                LogicalTypeKind.DateTime => JsonValue.Create(
                    ((DateTime)value).ToString("o", CultureInfo.InvariantCulture)),
                LogicalTypeKind.Time => JsonValue.Create(
                    ((TimeSpan)value).ToString("c", CultureInfo.InvariantCulture)),
                LogicalTypeKind.Binary => JsonValue.Create(Convert.ToBase64String((byte[])value)),
                _ => JsonValue.Create(value is DateTimeOffset offset
                    ? offset.ToString("o", CultureInfo.InvariantCulture)
                    : Convert.ToString(value, CultureInfo.InvariantCulture)),
            },
        };

    /// <summary>
    /// Null maps to DBNull.Value, the reverse of Encode. Integer decodes to int even though Encode
    /// stored a long.
    /// </summary>
    public static object? Decode(JsonNode? node, LogicalTypeKind kind)
    {
        if (node is null)
        {
            return DBNull.Value;
        }

        // Objects and arrays are rejected, and the offending JSON is included in the message.
        if (node is not JsonValue)
        {
            throw new InvalidDataException(
                $"A {kind} value must be a JSON scalar, not {node.GetValueKind()}: {node.ToJsonString()}");
        }

        // A node holding a CLR bool is spelled out as true or false. Other scalars use ToString.
        var text = node.GetValue<object>() is bool boolean
            ? (boolean ? "true" : "false")
            : node.ToString();

        // Decimal uses NumberStyles.Number, which rejects exponents. Double and Single use Float,
        // which accepts them. Unmatched kinds return the text itself.
        return kind switch
        {
            LogicalTypeKind.Integer => int.Parse(text, CultureInfo.InvariantCulture),
            LogicalTypeKind.Long => long.Parse(text, CultureInfo.InvariantCulture),
            LogicalTypeKind.Decimal => decimal.Parse(
                text,
                NumberStyles.Number,
                CultureInfo.InvariantCulture),
            LogicalTypeKind.Double => double.Parse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture),
            LogicalTypeKind.Single => float.Parse(
                text,
                NumberStyles.Float,
                CultureInfo.InvariantCulture),
            LogicalTypeKind.Boolean => bool.Parse(text),
            LogicalTypeKind.DateTime => DateTime.Parse(
                text,
                CultureInfo.InvariantCulture,
                DateTimeStyles.RoundtripKind),
            LogicalTypeKind.Time => TimeSpan.Parse(text, CultureInfo.InvariantCulture),
            LogicalTypeKind.Binary => Convert.FromBase64String(text),
            _ => text,
        };
    }

    /// <summary>
    /// Writes a number in full positional decimal notation, never scientific.
    /// </summary>
    internal static string ToPlainString(string value)
    {
        // Text without an E, such as 0.1, is already positional and is returned unchanged.
        var exponent = value.IndexOfAny(['E', 'e']);

        if (exponent < 0)
        {
            return value;
        }

        var negative = value[0] is '-';
        // For example, -1.25E1 loses its sign, leaving mantissa 1.25, shift 1, digits 125 and
        // decimals 2. That builds 12.5, which becomes -12.5.
        var start = value[0] is '+' or '-' ? 1 : 0;
        var mantissa = value[start..exponent];
        var shift = int.Parse(value[(exponent + 1)..], CultureInfo.InvariantCulture);

        var point = mantissa.IndexOf('.');
        var digits = point < 0 ? mantissa : mantissa.Remove(point, 1);
        // decimals is the index where the point lands after shifting: the mantissa's integer-digit
        // count plus the exponent.
        var decimals = (point < 0 ? mantissa.Length : point) + shift;

        var result = new StringBuilder();

        // Here the point falls before every digit. For 1.5E-05, decimals is -4, so the result is
        // 0. plus four zeros plus 15, which gives 0.000015.
        if (decimals <= 0)
        {
            result.Append("0.");
            result.Append('0', -decimals);
            result.Append(digits);
        }
        else if (decimals >= digits.Length)
        {
            result.Append(digits);
            result.Append('0', decimals - digits.Length);
        }
        else
        {
            result.Append(digits, 0, decimals);
            result.Append('.');
            result.Append(digits, decimals, digits.Length - decimals);
        }

        var text = result.ToString();

        if (text.EndsWith('.'))
        {
            text = text[..^1];
        }

        // The sign stripped at the start is restored here.
        return negative ? "-" + text : text;
    }
}
