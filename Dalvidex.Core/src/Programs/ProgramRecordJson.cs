/*
 * Converts program records to and from indented JSON through one shared options instance, with
 * camelCase property names and null properties left out on write. Reading first parses the text
 * into a mutable JSON tree so the current content hot-fix table can patch it, matched by the
 * record's sha256 field, before the tree is bound to a ProgramRecord. A root that is not an
 * object, or one that binds to null, ends in a JsonException.
 */
using System.Text.Json;
using System.Text.Json.Nodes;
using System.Text.Json.Serialization;
using Dalvidex.Core.Content;

namespace Dalvidex.Core.Programs;

// Indented and diff-friendly. Enum strings are camelCase; deserialisation is
// case-insensitive so the schema remains easy to type by hand without becoming
// an ad hoc parser.
public static class ProgramRecordJson
{
    public static JsonSerializerOptions Options { get; } = BuildOptions();

    public static string Serialize(ProgramRecord record)
    {
        ArgumentNullException.ThrowIfNull(record);
        return JsonSerializer.Serialize(record, Options);
    }

    public static ProgramRecord Deserialize(string json)
        => Deserialize(json, out _);

    public static ProgramRecord Deserialize(string json, out ContentHotfixResult hotfix)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(json);
        if (JsonNode.Parse(json) is not JsonObject root)
        {
            throw new JsonException("The program record's root is not a JSON object.");
        }

        // The sha256 is passed only when it is a JSON string; a missing, numeric or non-value
        // field passes null to the hot-fix lookup instead.
        hotfix = ContentHotfixTable.ApplyCurrent(root, ContentHotfixKind.Program,
            root["sha256"] is JsonValue sha && sha.TryGetValue<string>(out var sha256) ? sha256 : null);
        return root.Deserialize<ProgramRecord>(Options)
            ?? throw new JsonException("The program record deserialised to null.");
    }

    private static JsonSerializerOptions BuildOptions()
    {
        JsonSerializerOptions options = new()
        {
            PropertyNamingPolicy = JsonNamingPolicy.CamelCase,
            PropertyNameCaseInsensitive = true,
            WriteIndented = true,
            DefaultIgnoreCondition = JsonIgnoreCondition.WhenWritingNull
        };
        // The true argument also lets enums be read from integer values, while writing still emits
        // camelCase names.
        options.Converters.Add(new JsonStringEnumConverter(JsonNamingPolicy.CamelCase, true));
        return options;
    }
}
