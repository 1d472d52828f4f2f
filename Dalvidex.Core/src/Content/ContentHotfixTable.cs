/*
 * Loads, validates and applies a local JSON correction table to program and layout part documents.
 * Parse or TryLoadFrom builds an immutable snapshot keyed by section and entry name, Install
 * publishes it process-wide, and ApplyCurrent reads the published snapshot on every call, so a
 * later install takes effect. Apply first copies supplement values into keys the document lacks.
 * It then walks dotted paths and rewrites a value only when its canonical form equals the recorded
 * expected value. Each applied change is named and folded into a short SHA-256 fingerprint, and
 * ExtractJson unwraps downloaded payloads that may arrive zipped.
 */
using System.Globalization;
using System.IO.Compression;
using System.Text;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace Dalvidex.Core.Content;

/// <summary>
/// The JSON hot-fix table a player drops into the <c>content</c> folder to
/// correct the shipped JSON part layer (<see cref="ContentHotfixKind.Program"/>
/// and <see cref="ContentHotfixKind.Layout"/>) without waiting for a release.
///
/// The table is pure data, parsed once at startup into an immutable snapshot.
/// The selection-style part builders consult <see cref="Current"/> at the exact
/// seam where a program's parameters come out of <c>ProgramXml.ReadParameters</c>
/// and a layout's blocks come out of the layout JSON; an empty table contributes
/// nothing, so shipping none visibly changes no behaviour.
///
/// The file is an ESCAPE HATCH, not a place to invent content. Two operations
/// are permitted:
/// <list type="bullet">
/// <item><description><b>fill</b>: imports <i>absent</i> keys from a
/// shipped-style supplement, taken verbatim. It cannot change a value the game
/// already reports, because it writes only where the game wrote nothing.</description></item>
/// <item><description><b>replace</b>: rewrites a single value, but only after
/// proving the value is still what it was when this correction was made. A stale
/// replacement is skipped; it never rewrites a later retail build's layout.</description></item>
/// </list>
/// </summary>
public sealed class ContentHotfixTable
{
    /// <summary>The file name that designates the manual hot-fix table.</summary>
    public const string FileName = "hotfixes.json";

    /// <summary>
    /// The sub-folder that designates the <b>auto-fetched</b> hot-fix table.
    /// Any file placed here is removed and re-fetched from the dedicated
    /// <c>content-data</c> release asset on a network-enabled launch, making it
    /// file-manager-driven without a rebuild. Safe: hot-fixes only fill absent
    /// keys and prove-then-replace, and a wrong one is caught (checksum/codestream)
    /// and falls back to the bundled JSON. The serving references are NEVER under
    /// here (they keep their own gated, shape-validated fetch).
    /// </summary>
    public const string AutoFetchFolder = "hotfixes";

    /// <summary>
    /// The only file schema this build implements. A newer table is refused
    /// whole, naming both numbers, rather than having its unknown operations
    /// skipped.
    /// </summary>
    private const int SupportedSchema = 1;

    /// <summary>Process-wide installed snapshot. An empty snapshot means "no
    /// hot-fix allowed", never "all of them".</summary>
    private static ContentHotfixTable _current =
        new(new Dictionary<ContentHotfixKind, Dictionary<string, Entry>>());

    /// <summary>
    /// Only the Program and Layout sections exist after Parse. The Empty snapshot has no sections
    /// at all, so Apply's section lookup misses and returns None.
    /// </summary>
    private readonly IReadOnlyDictionary<ContentHotfixKind, Dictionary<string, Entry>> _sections;

    private ContentHotfixTable(IReadOnlyDictionary<ContentHotfixKind, Dictionary<string, Entry>> sections) =>
        _sections = sections;

    /// <summary>The contribution-free snapshot: every lookup misses.</summary>
    public static ContentHotfixTable Empty { get; } =
        new(new Dictionary<ContentHotfixKind, Dictionary<string, Entry>>());

    /// <summary>
    /// The installed snapshot. Lock-free and garbage-free after the one load at
    /// startup; never null.
    /// </summary>
    public static ContentHotfixTable Current => Volatile.Read(ref _current);

    /// <summary>True when the table carries no entry in any section.</summary>
    public bool IsEmpty => _sections.Values.All(section => section.Count == 0);

    /// <summary>The number of entries across all sections.</summary>
    public int Count => _sections.Values.Sum(section => section.Count);

    /// <summary>
    /// Installs a snapshot as the process-wide table, exactly once at startup.
    /// <c>null</c> installs <see cref="Empty"/>.
    /// </summary>
    public static void Install(ContentHotfixTable table) =>
        Volatile.Write(ref _current, table ?? Empty);

    /// <summary>
    /// Parses and validates a hot-fix table document.
    /// </summary>
    /// <exception cref="JsonException">The document is not strict JSON, an
    /// operation is malformed, or it names a schema this build does not
    /// implement.</exception>
    public static ContentHotfixTable Parse(string json)
    {
        ArgumentNullException.ThrowIfNull(json);

        // A root that is an array or a scalar is refused here with the same exception type a
        // malformed document raises.
        if (JsonNode.Parse(json) is not JsonObject root)
        {
            throw new JsonException("The hot-fix table's root is not a JSON object.");
        }

        // A table with no schema property, or with schema null, is read as the supported schema.
        // Only a stated number other than 1 is refused; for example, schema 2 throws with a
        // message naming 2 and 1.
        if (root.TryGetPropertyValue("schema", out var schemaNode))
        {
            if (schemaNode is not null &&
                (schemaNode is not JsonValue schemaValue || !schemaValue.TryGetValue<int>(out var schema) || schema != SupportedSchema))
            {
                throw new JsonException(
                    $"The hot-fix table declares schema {schemaNode.ToJsonString()}; this build reads " +
                    $"schema {SupportedSchema}.");
            }
        }

        // Both sections are always present in the result, empty when the table omits them, so
        // later lookups never need to test for a missing kind.
        return new ContentHotfixTable(new Dictionary<ContentHotfixKind, Dictionary<string, Entry>>
        {
            [ContentHotfixKind.Program] = ReadSection(root, SectionName(ContentHotfixKind.Program)),
            [ContentHotfixKind.Layout] = ReadSection(root, SectionName(ContentHotfixKind.Layout)),
        });
    }

    /// <summary>
    /// Reads the hot-fix table found in a content folder. Both designated
    /// locations are honoured; a file that exists but does not validate is
    /// skipped with a diagnostic and the next location is tried. A broken local
    /// hot-fix file is therefore never stronger than no hot-fix file at all, so
    /// it never blocks a launch.
    /// </summary>
    public static ContentHotfixTable? TryLoadFrom(string folder, Action<string>? diagnostic = null)
    {
        // A blank folder yields null without touching the file system.
        if (string.IsNullOrWhiteSpace(folder))
        {
            return null;
        }

        // The manual table at the folder root wins (a deliberate local override),
        // otherwise the auto-fetched table inside its sub-folder.
        foreach (var path in new[]
                 {
                     System.IO.Path.Combine(folder, FileName),
                     System.IO.Path.Combine(folder, AutoFetchFolder, FileName),
                 })
        {
            // Each location is tried on its own. If the manual file at the root is unreadable or
            // invalid, the failure is reported and the auto-fetched copy is still tried; the first
            // file that parses wins.
            try
            {
                if (!System.IO.File.Exists(path))
                {
                    continue;
                }

                return Parse(System.IO.File.ReadAllText(path));
            }
            catch (Exception ex) when (ex is JsonException or System.IO.IOException or UnauthorizedAccessException)
            {
                diagnostic?.Invoke($"Ignored the hot-fix table '{path}': {ex.Message}");
            }
        }

        // Null means neither location held a file that parsed.
        return null;
    }

    /// <summary>
    /// Extracts the JSON text from a downloaded asset. A bare table is returned
    /// as-is; an asset delivered inside a ZIP archive is unwrapped to its
    /// <c>hotfixes.json</c> entry, matched by name rather than position. Every
    /// failure returns <c>null</c>, which the caller turns into "no table".
    /// </summary>
    public static string? ExtractJson(byte[] payload)
    {
        ArgumentNullException.ThrowIfNull(payload);

        try
        {
            // Throwing on invalid bytes sends a corrupted payload to the catch below, which
            // returns null instead of garbled JSON.
            var utf8 = new UTF8Encoding(false, true);
            // A payload is treated as an archive only when it starts with the four-byte signature
            // that begins a ZIP local file header. Anything shorter or different is decoded as
            // plain text.
            var isZip = payload.Length >= 4 &&
                        payload[0] == (byte)'P' &&
                        payload[1] == (byte)'K' &&
                        payload[2] == 0x03 &&
                        payload[3] == 0x04;
            if (!isZip)
            {
                return utf8.GetString(payload);
            }

            using var stream = new System.IO.MemoryStream(payload, writable: false);
            using var archive = new ZipArchive(stream, ZipArchiveMode.Read);
            // Entry.Name is the file name without its directory, so a hotfixes.json in any folder
            // matches, compared case-insensitively. The first such entry in archive order is used.
            var entry = archive.Entries.FirstOrDefault(candidate =>
                string.Equals(candidate.Name, FileName, StringComparison.OrdinalIgnoreCase));
            if (entry is null)
            {
                return null;
            }

            // With BOM detection on, a byte-order mark in the entry selects its encoding;
            // otherwise the strict UTF-8 decoder applies.
            using var reader = new System.IO.StreamReader(entry.Open(), utf8, detectEncodingFromByteOrderMarks: true);
            return reader.ReadToEnd();
        }
        catch (Exception ex) when (ex is InvalidDataException or DecoderFallbackException or System.IO.IOException)
        {
            // A truncated or corrupt archive raises InvalidDataException while opening or reading,
            // and it is reported as no JSON, the same as a missing entry.
            return null;
        }
    }

    /// <summary>
    /// Applies this table to a part document whose root program is
    /// <paramref name="key"/>: absent keys are filled, then verified
    /// replacements are applied.
    /// </summary>
    public ContentHotfixResult Apply(JsonObject document, ContentHotfixKind kind, string key)
    {
        ArgumentNullException.ThrowIfNull(document);

        // An unnamed or unrecognized program has no entry: no key is invented,
        // and the part is left exactly as the shipped JSON builder produced it.
        // Falling through to another key's correction would let one program's
        // row reshape another program's layout.
        if (string.IsNullOrWhiteSpace(key) ||
            !_sections.TryGetValue(kind, out var section) ||
            !section.TryGetValue(key.Trim(), out var entry))
        {
            return ContentHotfixResult.None;
        }

        // Each successful change is recorded as fill:path or replace:path, for example
        // fill:meta.title or replace:blocks.0.x. The list decides whether anything happened and
        // also feeds the fingerprint.
        var applied = new List<string>();
        // Fills run before replacements, so a replacement's expected value is checked against the
        // document after absent keys have been filled.
        if (entry.Fill is not null)
        {
            FillMissing(document, entry.Fill, string.Empty, applied);
        }

        foreach (var replacement in entry.Replacements)
        {
            if (TryReplace(document, replacement))
            {
                applied.Add("replace:" + replacement.Path);
            }
        }

        // The key is trimmed here as in the lookup, so surrounding whitespace in the caller's key
        // does not change the fingerprint. When nothing applied, None is returned rather than a
        // zero-count result.
        return applied.Count == 0 ? ContentHotfixResult.None : new ContentHotfixResult(applied.Count, Fingerprint(kind, key.Trim(), applied));
    }

    /// <summary>
    /// Applies the installed snapshot. The build entry points call this rather
    /// than holding a snapshot, so a hot-fix file installed after the builders
    /// were constructed is still honoured.
    /// </summary>
    public static ContentHotfixResult ApplyCurrent(JsonObject document, ContentHotfixKind kind, string key) =>
        Current.Apply(document, kind, key);

    /// <summary>
    /// The top-level table section holding one kind's entries.
    /// </summary>
    public static string SectionName(ContentHotfixKind kind) =>
        kind == ContentHotfixKind.Program ? "programs" : "layouts";

    private static Dictionary<string, Entry> ReadSection(JsonObject root, string name)
    {
        // Keys are matched ignoring case and are trimmed below. Names that differ only in case or
        // surrounding spaces therefore collapse to one entry, and the later one read replaces the
        // earlier.
        var section = new Dictionary<string, Entry>(StringComparer.OrdinalIgnoreCase);
        // A missing section and a section stated as null both give an empty section; any other
        // non-object value rejects the whole table.
        if (!root.TryGetPropertyValue(name, out var sectionNode) || sectionNode is null)
        {
            return section;
        }

        if (sectionNode is not JsonObject values)
        {
            throw new JsonException($"The hot-fix table's \"{name}\" is not a JSON object.");
        }

        foreach (var (key, body) in values)
        {
            if (string.IsNullOrWhiteSpace(key))
            {
                throw new JsonException($"A \"{name}\" entry has an empty key.");
            }

            if (body is not JsonObject entry)
            {
                throw new JsonException($"The \"{name}\" entry \"{key}\" is not a JSON object.");
            }

            section[key.Trim()] = ReadEntry(name, key, entry);
        }

        return section;
    }

    private static Entry ReadEntry(string section, string key, JsonObject body)
    {
        JsonObject? fill = null;
        // A null fill is accepted as no fill, but a fill of any other non-object type rejects the
        // table.
        if (body.TryGetPropertyValue("fill", out var fillNode) && fillNode is not null)
        {
            fill = fillNode as JsonObject
                   ?? throw new JsonException($"The \"fill\" of {section} entry \"{key}\" is not a JSON object.");
        }

        var replacements = new List<Replacement>();
        if (body.TryGetPropertyValue("replace", out var replaceNode) && replaceNode is not null)
        {
            if (replaceNode is not JsonArray operations)
            {
                throw new JsonException($"The \"replace\" of {section} entry \"{key}\" is not a JSON array.");
            }

            foreach (var operation in operations)
            {
                if (operation is not JsonObject change)
                {
                    throw new JsonException($"A \"replace\" of {section} entry \"{key}\" is not a JSON object.");
                }

                // The path must be a JSON string. A missing, null or blank path is refused, and an
                // accepted path is stored trimmed.
                var path = change.TryGetPropertyValue("path", out var pathNode) && pathNode is JsonValue pathValue &&
                           pathValue.TryGetValue<string>(out var pathText) ? pathText : null;
                if (string.IsNullOrWhiteSpace(path))
                {
                    throw new JsonException($"A \"replace\" of {section} entry \"{key}\" has no \"path\".");
                }

                // A replacement must state the exact value it expects, so a
                // renamed block or field is an apply-time refusal instead of a
                // silent overwrite of data the game wrote.
                if (!change.TryGetPropertyValue("was", out var was))
                {
                    throw new JsonException(
                        $"The \"replace\" of \"{path}\" in {section} entry \"{key}\" has no " +
                        "\"was\"; a correction must name the stale value it is replacing.");
                }

                // Both keys must be present, but either may be JSON null. A was of null matches
                // only a null current value, and a now of null writes null into the document.
                if (!change.TryGetPropertyValue("now", out var now))
                {
                    throw new JsonException($"The \"replace\" of \"{path}\" in {section} entry \"{key}\" has no \"now\".");
                }

                // The expected value is canonicalized once at load, so each apply only has to
                // canonicalize the document's current value for the comparison.
                replacements.Add(new Replacement(path.Trim(), Canonical(was), now));
            }
        }

        return new Entry(fill, replacements);
    }

    private static void FillMissing(JsonObject target, JsonObject fill, string prefix, ICollection<string> applied)
    {
        foreach (var (name, supplied) in fill)
        {
            // Dotted paths are built as the recursion descends; for example, fill key title under
            // meta is recorded as meta.title.
            var path = prefix.Length == 0 ? name : prefix + "." + name;
            // An existing non-null scalar or array is never touched. Only an absent key, a key
            // stated as null, or a nested object reached by the recursion below is filled. The
            // supplement node is cloned because a JsonNode can have only one parent, which also
            // keeps the table's entry usable for later documents.
            if (!target.TryGetPropertyValue(name, out var existing) || existing is null)
            {
                // A key the shipped JSON states as null is treated like an
                // absent one: the reader handles the two the same way, so the
                // supplement fills both.
                target[name] = supplied?.DeepClone();
                applied.Add("fill:" + path);
                continue;
            }

            // Recursion gives a nested object the same "absent, not present"
            // treatment, so a supplement can complete one record within a part
            // the shipped JSON only partly states.
            if (existing is JsonObject nested && supplied is JsonObject completion)
            {
                FillMissing(nested, completion, path, applied);
            }
        }
    }

    private static bool TryReplace(JsonObject document, Replacement replacement)
    {
        // Paths are split on every dot, and each segment names an object key or a non-negative
        // array index; for example, blocks.2.width reads the width of the third block.
        var segments = replacement.Path.Split('.');
        JsonNode? cursor = document;
        // All segments but the last are walked here. Any step that misses a key or an index skips
        // the replacement, and no intermediate node is ever created.
        for (var index = 0; index < segments.Length - 1; index++)
        {
            cursor = Step(cursor, segments[index]);
            if (cursor is null)
            {
                return false;
            }
        }

        var last = segments[^1];
        switch (cursor)
        {
            // The last segment must already exist, so a replacement never adds a key. An array
            // index past the end falls to default and is skipped.
            case JsonObject owner when owner.TryGetPropertyValue(last, out var current):
                // The exact-value guard is the whole point: it fails closed
                // against a layout a later build changed, and it carries no
                // trust in a checksum check the caller may not have run.
                if (!string.Equals(Canonical(current), replacement.Was, StringComparison.Ordinal))
                {
                    return false;
                }

                // Now is cloned for the same single-parent reason as fills, so the table can apply
                // it to any number of documents.
                owner[last] = replacement.Now?.DeepClone();
                return true;
            case JsonArray list when TryIndex(last, list.Count, out var position):
                if (!string.Equals(Canonical(list[position]), replacement.Was, StringComparison.Ordinal))
                {
                    return false;
                }

                list[position] = replacement.Now?.DeepClone();
                return true;
            default:
                return false;
        }
    }

    /// <summary>
    /// A scalar cursor, a missing key, a key holding null or an index out of range yields null,
    /// which TryReplace treats as a path that no longer exists.
    /// </summary>
    private static JsonNode? Step(JsonNode? node, string segment) =>
        node switch
        {
            JsonObject owner when owner.TryGetPropertyValue(segment, out var value) => value,
            JsonArray list when TryIndex(segment, list.Count, out var position) => list[position],
            _ => null,
        };

    /// <summary>
    /// NumberStyles.None accepts digits only, so "-1", " 0" and "1,0" are not indices. The bounds
    /// check then limits the index to the range 0 through count minus one.
    /// </summary>
    private static bool TryIndex(string segment, int count, out int index) =>
        int.TryParse(segment, NumberStyles.None, CultureInfo.InvariantCulture, out index) &&
        index >= 0 && index < count;

    /// <summary>
    /// Deterministic serialization used only to compare a layout value against
    /// the one a replacement was written against: scalars compare through their
    /// JSON rendering, containers compare structurally with object keys in
    /// ordinal order. It is a fingerprint, never persisted, so its shape may
    /// change between builds without invalidating any table file.
    /// </summary>
    private static string Canonical(JsonNode? node) =>
        node switch
        {
            null => "null",
            JsonObject owner => "{" + string.Join(",", owner
                .OrderBy(pair => pair.Key, StringComparer.Ordinal)
                .Select(pair => JsonSerializer.Serialize(pair.Key) + ":" + Canonical(pair.Value))) + "}",
            JsonArray list => "[" + string.Join(",", list.Select(Canonical)) + "]",
            _ => node.ToJsonString(),
        };

    private static string Fingerprint(ContentHotfixKind kind, string key, IEnumerable<string> applied)
    {
        // The material is the section, the lowercased key and the applied changes sorted
        // ordinally, for example programs|abc|fill:meta.title,replace:blocks.0.x. The same set of
        // changes therefore gives the same fingerprint in any order.
        var material = new StringBuilder()
            .Append(SectionName(kind)).Append('|')
            .Append(key.ToLowerInvariant()).Append('|')
            .AppendJoin(',', applied.OrderBy(entry => entry, StringComparer.Ordinal))
            .ToString();
        // Twelve hex characters keep the first six bytes of the SHA-256 digest.
        return Convert.ToHexString(System.Security.Cryptography.SHA256.HashData(Encoding.UTF8.GetBytes(material)))[..12];
    }

    /// <summary>
    /// One program's or layout's correction: imputations for absent keys and
    /// verified replacements for stale ones.
    /// </summary>
    private sealed record Entry(JsonObject? Fill, IReadOnlyList<Replacement> Replacements);

    /// <summary>
    /// One verified value replacement. <paramref name="Was"/> is held in
    /// canonical form so the comparison is independent of the file's own
    /// formatting.
    /// </summary>
    private sealed record Replacement(string Path, string Was, JsonNode? Now);
}
