/*
 * Reads a JSON register that fits symbol artwork to firmware images and turns it into a read-only
 * lookup keyed by image digest. Load reads the file and hands the text to Parse. Parse checks the
 * root, builds every named set first, then builds one mask-to-symbol table per program from the
 * sets it references plus its inline symbols. Any malformed, empty, duplicated or unknown entry
 * stops the whole parse with a JsonException that names the dotted path to the entry, so a fitment
 * is either wholly built or not built at all. Once built the lookup never changes, and
 * TryGetProgram is how callers query it.
 */
using System.Collections.ObjectModel;
using System.Text.Json;

namespace Dalvidex.Core.Reels;

/// <summary>
/// Physical artwork per registered reel program.
///
/// <para>A fitment names, per firmware segment mask, which symbol image
/// belongs there. Masks can be declared once in named sets and referenced by
/// any number of programs, or declared inline per program. Programs are keyed
/// by the SHA-256 digest of their firmware image — see
/// <see cref="ReelArtworkProgram.ImageSha256"/>. Format:</para>
/// <code>
/// { "sets": { "&lt;set&gt;": { "0x&lt;mask&gt;": { "name": "...",
///                                          "asset": "&lt;cab&gt;/&lt;image&gt;",
///                                          "note": "..." } } },
///   "programs": { "&lt;sha256&gt;": { "title": "...", "evidence": "...",
///                               "sets": ["&lt;set&gt;"],
///                               "symbols": { "0x&lt;mask&gt;": { ...as above } } } } }
/// </code>
/// </summary>
public sealed class ReelArtworkFitment
{
    /// <summary>
    /// Built with case-insensitive ordinal comparison in both Parse and Empty, so a digest written
    /// in upper- or lower-case hex finds the same program.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ReelArtworkProgram> _byImage;

    /// <summary>
    /// Private, so every instance comes from Parse or Empty, which pass in a table that has already
    /// been checked and wrapped as read-only.
    /// </summary>
    private ReelArtworkFitment(IReadOnlyDictionary<string, ReelArtworkProgram> byImage) =>
        _byImage = byImage;

    /// <summary>Every program the fitment describes.</summary>
    public IEnumerable<ReelArtworkProgram> Programs => _byImage.Values;

    /// <summary>Loads a fitment from <paramref name="path"/>.</summary>
    /// <exception cref="IOException">The file could not be read.</exception>
    /// <exception cref="JsonException">The file is not a well-formed fitment.</exception>
    public static ReelArtworkFitment Load(string path)
    {
        // Null, empty or blank paths are refused before the file system is touched; read failures
        // from File.ReadAllText propagate unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(File.ReadAllText(path));
    }

    /// <summary>Parses a fitment from its JSON text.</summary>
    /// <exception cref="JsonException">The text is not a well-formed fitment.</exception>
    public static ReelArtworkFitment Parse(string json)
    {
        // Blank text is refused with an ArgumentException, not a JsonException, so callers can
        // tell a missing input from a malformed one.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        // Deserializing to JsonElement keeps the whole tree in memory so each section can be
        // walked by hand; malformed JSON already throws JsonException here.
        var document = JsonSerializer.Deserialize<JsonElement>(json);
        if (document.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("The reel artwork fitment root must be an object.");
        }
        // 'programs' is required, while 'sets' is optional and may be left out entirely.
        if (!document.TryGetProperty("programs", out var programs) || programs.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("The reel artwork fitment must carry a 'programs' object.");
        }

        // Named symbol sets first, so programs can list them by name.
        var sets = new Dictionary<string, IReadOnlyDictionary<uint, ReelArtworkSymbol>>(StringComparer.Ordinal);
        if (document.TryGetProperty("sets", out var declaredSets))
        {
            if (declaredSets.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException("The reel artwork fitment's 'sets' must be an object.");
            }
            foreach (var set in declaredSets.EnumerateObject())
            {
                // Set names compare ordinally, so names differing only in case are distinct sets.
                // Each set is checked on its own and must declare at least one symbol, even if no
                // program references it.
                if (!sets.TryAdd(set.Name, ParseSymbols(set.Value, $"sets.{set.Name}")))
                {
                    throw new JsonException($"sets.{set.Name} is declared twice.");
                }
            }
        }

        // Case-insensitive keys mean two digests that differ only in letter case count as the same
        // program and trip the duplicate check below.
        var byImage = new Dictionary<string, ReelArtworkProgram>(StringComparer.OrdinalIgnoreCase);
        foreach (var entry in programs.EnumerateObject())
        {
            var imageSha256 = entry.Name;
            var context = $"programs.{imageSha256}";
            // A SHA-256 digest is 32 bytes, which is 64 hex characters; Uri.IsHexDigit accepts
            // both letter cases.
            if (imageSha256.Length != 64 || !imageSha256.All(Uri.IsHexDigit))
            {
                throw new JsonException($"{context} is not a 64-character hexadecimal image digest.");
            }
            if (entry.Value.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException($"{context} must be an object.");
            }

            // Title and evidence must be present, non-blank strings, or RequiredString throws with
            // this program's path.
            var title = RequiredString(entry.Value, "title", context);
            var evidence = RequiredString(entry.Value, "evidence", context);

            // Collects the program's final table: sets in the order listed, then inline symbols,
            // with TryAdd ensuring each mask comes from exactly one source.
            var symbols = new Dictionary<uint, ReelArtworkSymbol>();

            if (entry.Value.TryGetProperty("sets", out var referenced))
            {
                if (referenced.ValueKind != JsonValueKind.Array)
                {
                    throw new JsonException($"{context}.sets must be an array of set names.");
                }
                foreach (var name in referenced.EnumerateArray())
                {
                    // A JSON null in the list yields a null name and is reported as undeclared.
                    var setName = name.GetString();
                    if (setName is null || !sets.TryGetValue(setName, out var set))
                    {
                        throw new JsonException($"{context}.sets names '{setName}', which is not declared.");
                    }
                    // Two listed sets that share a mask, or the same set listed twice, is an error
                    // rather than a silent override.
                    foreach (var (mask, symbol) in set)
                    {
                        if (!symbols.TryAdd(mask, symbol))
                        {
                            throw new JsonException($"{context} takes mask 0x{mask:X8} from more than one set.");
                        }
                    }
                }
            }

            // Inline symbols may not fit a mask again that a set already supplies, and
            // ParseSymbols also requires the inline object to be non-empty.
            if (entry.Value.TryGetProperty("symbols", out var inline))
            {
                foreach (var (mask, symbol) in ParseSymbols(inline, $"{context}.symbols"))
                {
                    if (!symbols.TryAdd(mask, symbol))
                    {
                        throw new JsonException($"{context}.symbols repeats mask 0x{mask:X8}, which a set already fits.");
                    }
                }
            }

            // A program with neither sets nor inline symbols is refused, so every program that
            // loads has at least one symbol.
            if (symbols.Count == 0)
            {
                throw new JsonException($"{context} fits no symbols.");
            }
            // Wrapping in ReadOnlyDictionary keeps callers from changing the table through the
            // record.
            if (!byImage.TryAdd(
                imageSha256,
                new ReelArtworkProgram(imageSha256, title, evidence, new ReadOnlyDictionary<uint, ReelArtworkSymbol>(symbols))))
            {
                throw new JsonException($"{context} is declared twice.");
            }
        }

        return new ReelArtworkFitment(new ReadOnlyDictionary<string, ReelArtworkProgram>(byImage));
    }

    /// <summary>True when the fitment carries artwork for the image.</summary>
    public bool TryGetProgram(string? imageSha256, out ReelArtworkProgram? program)
    {
        // Cleared first because the null and empty checks below can short-circuit before
        // TryGetValue runs, and a false result must leave the out value null.
        program = null;
        return imageSha256 is not null
               && imageSha256.Length > 0
               && _byImage.TryGetValue(imageSha256, out program);
    }

    /// <summary>A fitment that describes no programs.</summary>
    public static ReelArtworkFitment Empty { get; } =
        new(new ReadOnlyDictionary<string, ReelArtworkProgram>(new Dictionary<string, ReelArtworkProgram>(StringComparer.OrdinalIgnoreCase)));

    /// <summary>
    /// Turns one mask-keyed object into a symbol table; it serves both named sets and a program's
    /// inline symbols, and context prefixes every error path.
    /// </summary>
    private static IReadOnlyDictionary<uint, ReelArtworkSymbol> ParseSymbols(JsonElement element, string context)
    {
        if (element.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException($"{context} must be an object.");
        }

        var symbols = new Dictionary<uint, ReelArtworkSymbol>();
        foreach (var entry in element.EnumerateObject())
        {
            var entryContext = $"{context}.{entry.Name}";
            // Example: '0x0000FF00' parses to mask 65280, while '0xFF00' (too short) and
            // 'FF00FF00' (no prefix) are refused.
            if (!TryParseMask(entry.Name, out var mask))
            {
                throw new JsonException($"{entryContext} is not an 0x-prefixed eight-digit hexadecimal mask.");
            }
            if (entry.Value.ValueKind != JsonValueKind.Object)
            {
                throw new JsonException($"{entryContext} must be an object.");
            }

            var symbol = new ReelArtworkSymbol(
                mask,
                RequiredString(entry.Value, "name", entryContext),
                RequiredString(entry.Value, "asset", entryContext),
                RequiredString(entry.Value, "note", entryContext));
            // Keys such as '0x0000ff00' and '0x0000FF00' are different JSON names but parse to the
            // same mask, so they are caught here.
            if (!symbols.TryAdd(mask, symbol))
            {
                throw new JsonException($"{entryContext} names mask 0x{mask:X8} twice.");
            }
        }

        if (symbols.Count <= 0)
        {
            throw new JsonException($"{context} declares no symbols.");
        }
        return symbols;
    }

    /// <summary>
    /// The key must begin with the lower-case '0x' prefix and be ten characters long. The remainder
    /// is parsed as hexadecimal with the invariant culture, so the result does not depend on the
    /// machine's locale.
    /// </summary>
    private static bool TryParseMask(string text, out uint mask)
    {
        mask = 0;
        return text.StartsWith("0x", StringComparison.Ordinal)
               && text.Length == 10
               && uint.TryParse(text.AsSpan(2), System.Globalization.NumberStyles.HexNumber, System.Globalization.CultureInfo.InvariantCulture, out mask);
    }

    /// <summary>
    /// Accepts only a present, string-typed, non-blank value. A missing, null or numeric value, or
    /// one that is only whitespace, throws with the dotted path, for example
    /// 'sets.fruit.0x00000001.note must be a string.'
    /// </summary>
    private static string RequiredString(JsonElement element, string name, string context)
    {
        if (!element.TryGetProperty(name, out var value) || value.ValueKind != JsonValueKind.String)
        {
            throw new JsonException($"{context}.{name} must be a string.");
        }
        var text = value.GetString();
        if (string.IsNullOrWhiteSpace(text))
        {
            throw new JsonException($"{context}.{name} must not be empty.");
        }
        return text;
    }
}

/// <summary>One firmware image and the artwork that fits it.</summary>
public sealed record ReelArtworkProgram(
    string ImageSha256,
    string Title,
    string Evidence,
    IReadOnlyDictionary<uint, ReelArtworkSymbol> Symbols);

/// <summary>
/// The artwork fitted to one firmware segment mask of a program.
///
/// <para><see cref="Asset"/> is the path of the symbol image, given as
/// cabinet and image.</para>
/// </summary>
public sealed record ReelArtworkSymbol(uint Mask, string Name, string Asset, string Note);
