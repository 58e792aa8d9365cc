using System.Numerics;
using System.Text.Json;
using System.Text.Json.Serialization;
using DRADALIA.Plugins.Records;

namespace DRADALIA.Plugins;

/// <summary>
/// How plugins, records and saves are spelt in JSON: camelCase names, enums by name, record IDs as
/// their text, vectors and colours as arrays.
/// </summary>
public static class PluginJson
{
    /// <summary>What records, manifests and saves are read and written with.</summary>
    public static JsonSerializerOptions Options { get; } = Create(strict: false);

    /// <summary><see cref="Options"/> that also refuse a missing required value or a null where the type has none: what validation reads with.</summary>
    public static JsonSerializerOptions Strict { get; } = Create(strict: true);

    /// <summary>A record file may carry comments and trailing commas.</summary>
    public static JsonDocumentOptions DocumentOptions { get; } = new() { CommentHandling = JsonCommentHandling.Skip, AllowTrailingCommas = true };

    private static JsonSerializerOptions Create(bool strict)
    {
        var options = new JsonSerializerOptions
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull,
            ReadCommentHandling = JsonCommentHandling.Skip,
            AllowTrailingCommas = true,
            WriteIndented = true,
            RespectNullableAnnotations = strict,
            RespectRequiredConstructorParameters = strict,
            Converters =
            {
                new JsonStringEnumConverter(JsonNamingPolicy.CamelCase),
                new RecordIdJson(),
                new FloatsJson<Vector2>(2, f => new(f[0], f[1]), v => [v.X, v.Y]),
                new FloatsJson<Vector3>(3, f => new(f[0], f[1], f[2]), v => [v.X, v.Y, v.Z]),
                new FloatsJson<Rgba>(4, f => new((byte)f[0], (byte)f[1], (byte)f[2], (byte)f[3]), c => [c.R, c.G, c.B, c.A]),
            },
        };
        options.MakeReadOnly(populateMissingResolver: true);
        return options;
    }

    private sealed class RecordIdJson : JsonConverter<RecordId>
    {
        public override RecordId Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Parse(reader.GetString());

        public override void Write(Utf8JsonWriter writer, RecordId value, JsonSerializerOptions options)
            => writer.WriteStringValue(value.ToString());

        public override RecordId ReadAsPropertyName(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
            => Parse(reader.GetString());

        public override void WriteAsPropertyName(Utf8JsonWriter writer, RecordId value, JsonSerializerOptions options)
            => writer.WritePropertyName(value.ToString());

        private static RecordId Parse(string? text)
            => RecordId.TryParse(text!, out var id, out var error) ? id : throw new JsonException($"\"{text}\" isn't a record ID: {error}.");
    }

    /// <summary>A fixed number of numbers, written as an array.</summary>
    private sealed class FloatsJson<T>(int count, Func<float[], T> make, Func<T, float[]> parts) : JsonConverter<T>
    {
        public override T Read(ref Utf8JsonReader reader, Type typeToConvert, JsonSerializerOptions options)
        {
            var values = JsonSerializer.Deserialize<float[]>(ref reader);
            if (values is null || values.Length != count)
                throw new JsonException($"Expected an array of {count} numbers.");
            return make(values);
        }

        public override void Write(Utf8JsonWriter writer, T value, JsonSerializerOptions options)
        {
            writer.WriteStartArray();
            foreach (var part in parts(value)) writer.WriteNumberValue(part);
            writer.WriteEndArray();
        }
    }
}
