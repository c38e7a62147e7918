/*
 * Converts argument values to JSON and back. Write emits null, booleans, strings, int, long and
 * double numbers, and long arrays, and throws NotSupportedException for any other type. Read maps
 * an element back, so an int written here returns as a long.
 */
using System;
using System.Linq;
using System.Text.Json;

namespace Axiom.NN;

/// <summary>
/// Writes and reads argument values as JSON scalars and arrays of whole numbers.
/// </summary>
internal static class ScalarJson
{
    public static void Write(Utf8JsonWriter writer, object value)
    {
        switch (value)
        {
            case null:
                writer.WriteNullValue();
                break;
            case bool boolean:
                writer.WriteBooleanValue(boolean);
                break;
            case string text:
                writer.WriteStringValue(text);
                break;
            case long number:
                writer.WriteNumberValue(number);
                break;
            case int number:
                writer.WriteNumberValue(number);
                break;
            case double number:
                writer.WriteNumberValue(number);
                break;
            // Only long[] is matched; an int[] or double[] falls through to the default case and
            // throws.
            case long[] array:
                writer.WriteStartArray();
                foreach (long item in array)
                {
                    writer.WriteNumberValue(item);
                }

                writer.WriteEndArray();
                break;
            // Reached only by non-null values, because the null case comes first.
            default:
                throw new NotSupportedException($"Argument type {value.GetType()} is not supported.");
        }
    }

    /// <summary>
    /// A number becomes a long when it fits, so 5 reads as 5L and 2.5 as a double. Each array item
    /// must be a whole number within Int64, or GetInt64 throws.
    /// </summary>
    public static object Read(JsonElement element) => element.ValueKind switch
    {
        JsonValueKind.Null => null,
        JsonValueKind.True => true,
        JsonValueKind.False => false,
        JsonValueKind.String => element.GetString(),
        JsonValueKind.Number => element.TryGetInt64(out long whole) ? whole : element.GetDouble(),
        JsonValueKind.Array => element.EnumerateArray().Select(item => item.GetInt64()).ToArray(),
        _ => throw new NotSupportedException($"Argument JSON kind {element.ValueKind} is not supported."),
    };
}
