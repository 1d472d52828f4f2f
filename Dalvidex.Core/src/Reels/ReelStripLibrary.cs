/*
 * Builds an immutable reel-strip catalogue from JSON and answers which strips belong to a program
 * image. Parse reads the symbol banks first, then each program's reels. It checks every bank and
 * symbol reference against those banks, every strip length against its declared count and every
 * ROM reel index for repeats, and throws JsonException at the first breach. Programs are indexed
 * by image, ignoring case, and the named fallback is resolved only after all programs are read.
 * Lookups ask the record store first, then the built-in image index, then return the fallback
 * program.
 */
using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.IO;
using System.Linq;
using System.Text.Json;
using Dalvidex.Core.Programs;

namespace Dalvidex.Core.Reels;

/// <summary>
/// Reel strips for any program, keyed by the exact program image.
/// </summary>
/// <remarks>
/// <see cref="ForImage(string, ProgramRecordStore)"/> consults the record store first and
/// uses the built-in catalogue when the store holds no record for the image or the record
/// carries no strips. A miss on both returns the fallback program.
/// </remarks>
public sealed class ReelStripLibrary
{
    /// <summary>
    /// Maps each image to its catalogue, ignoring case as built by Parse, and is wrapped read-only,
    /// so it never changes after construction.
    /// </summary>
    private readonly IReadOnlyDictionary<string, ReelStripCatalog> _byImage;
    private readonly ReelStripCatalog _fallback;

    /// <summary>
    /// Private, so every instance comes through Parse, which has already checked the pieces it
    /// passes in.
    /// </summary>
    private ReelStripLibrary(
        IReadOnlyDictionary<string, ReelStripCatalog> byImage,
        IReadOnlyList<ReelStripCatalog> programs,
        ReelStripCatalog fallback)
    {
        _byImage = byImage;
        Programs = programs;
        _fallback = fallback;
    }

    /// <summary>Every program the catalogue defines, in the order they are declared.</summary>
    public IReadOnlyList<ReelStripCatalog> Programs { get; }

    /// <summary>
    /// The program the catalogue names as its fallback, used when no program claims the image.
    /// </summary>
    public ReelStripCatalog Fallback => _fallback;

    /// <summary>Loads a catalogue from its JSON representation.</summary>
    public static ReelStripLibrary Load(string path)
    {
        // Refuses a null, empty or blank path before touching the file system; file errors from
        // ReadAllText propagate unchanged.
        ArgumentException.ThrowIfNullOrWhiteSpace(path);
        return Parse(File.ReadAllText(path));
    }

    /// <summary>Parses a catalogue from its JSON representation.</summary>
    public static ReelStripLibrary Parse(string json)
    {
        // A blank string is refused here as an argument error, while malformed JSON surfaces from
        // Deserialize as JsonException.
        ArgumentException.ThrowIfNullOrWhiteSpace(json);

        JsonElement root = JsonSerializer.Deserialize<JsonElement>(json);
        if (root.ValueKind != JsonValueKind.Object)
        {
            throw new JsonException("The reel-strip catalogue root must be an object.");
        }

        // Banks are parsed before programs because ParseReels checks each strip symbol against
        // them; every program shares this one bank map.
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>> symbols
            = ParseSymbols(RequiredProperty(root, "symbols"));

        JsonElement programsElement = RequiredProperty(root, "programs");
        RequireObject(programsElement, "programs");

        var catalogs = new List<ReelStripCatalog>();
        // Ignores case, so two programs whose image strings differ only in letter case count as
        // the same image and are refused as a duplicate.
        var byImage = new Dictionary<string, ReelStripCatalog>(StringComparer.OrdinalIgnoreCase);
        // Ordinal, so the fallback name must match a program key exactly, including case.
        var byProgramId = new Dictionary<string, ReelStripCatalog>(StringComparer.Ordinal);

        foreach (JsonProperty property in programsElement.EnumerateObject())
        {
            string programId = property.Name;
            string context = $"programs.{programId}";
            RequireObject(property.Value, context);

            string image = RequiredString(property.Value, "image", context);
            IReadOnlyDictionary<int, ReelStripDefinition> strips
                = ParseReels(RequiredProperty(property.Value, "reels"), symbols, context);

            // A reels object that is empty, or whose entries all map zero ROM reels, yields no
            // strips and is refused.
            if (strips.Count == 0)
            {
                throw new JsonException($"{context} declares no reels.");
            }

            var catalog = new ReelStripCatalog(programId, image, symbols, strips);
            catalogs.Add(catalog);

            // The catalogue was already added to the list, but the exception abandons the whole
            // parse, so nothing half-built escapes.
            if (!byImage.TryAdd(image, catalog))
            {
                throw new JsonException($"{context} claims image {image}, which another program already claims.");
            }

            byProgramId.Add(programId, catalog);
        }

        // An empty programs object would leave no fallback to resolve.
        if (catalogs.Count == 0)
        {
            throw new JsonException("The reel-strip catalogue contains no programs.");
        }

        // Resolved only after every program is read, so the fallback may name a program declared
        // anywhere in the object.
        string fallbackProgram = RequiredString(root, "fallback", "root");
        if (!byProgramId.TryGetValue(fallbackProgram, out ReelStripCatalog? fallbackCatalog))
        {
            throw new JsonException($"The fallback program '{fallbackProgram}' is not declared.");
        }

        return new ReelStripLibrary(
            new ReadOnlyDictionary<string, ReelStripCatalog>(byImage),
            catalogs.AsReadOnly(),
            fallbackCatalog);
    }

    /// <summary>
    /// Gets the strips for a loaded program, strips from the supplied store's record
    /// taking precedence over the built-in catalogue.
    /// </summary>
    /// <param name="imageSha256">The exact program image, as a lower-case Sha256.</param>
    /// <param name="store">The record store to consult.</param>
    /// <exception cref="ArgumentNullException"><paramref name="store"/> is null.</exception>
    public ReelStripCatalog ForImage(string imageSha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);

        // A record counts only when it exists and carries strips; a record without strips drops
        // through to the built-in lookup, just as a missing one does.
        if (store.TryGet(imageSha256, out ProgramRecord? record)
            && record?.Strips is not null)
        {
            // The store's strips win outright; the built-in catalogue is not consulted for this
            // image.
            return ProgramRecordCatalogAdapter.Strips(record, record.Strips);
        }

        return BuiltInForImage(imageSha256);
    }

    /// <summary>Gets the strips for a loaded program, or the fallback's.</summary>
    public ReelStripCatalog ForImage(string imageSha256)
        => ForImage(imageSha256, ProgramRecordStore.Default);

    /// <summary>The built-in catalogue alone.</summary>
    internal ReelStripCatalog BuiltInForImage(string imageSha256)
        => imageSha256?.Length > 0 && _byImage.TryGetValue(imageSha256, out ReelStripCatalog? strips)
            ? strips
            : _fallback;

    /// <summary>
    /// Whether strips are available for a program, supplied-store record strips or
    /// the built-in catalogue's.
    /// </summary>
    /// <param name="imageSha256">The exact program image, as a lower-case Sha256.</param>
    /// <param name="store">The record store to consult.</param>
    public bool IsCatalogued(string imageSha256, ProgramRecordStore store)
    {
        ArgumentNullException.ThrowIfNull(store);
        // Unlike ForImage, this never counts the fallback: an image unknown to both the store and
        // the built-ins reports false, even though ForImage would still return the fallback's
        // strips.
        return store.TryGet(imageSha256, out ProgramRecord? record) && record?.Strips is not null
            ? true
            : BuiltInIsCatalogued(imageSha256);
    }

    /// <summary>Whether strips are available for a program from either record or built-ins.</summary>
    public bool IsCatalogued(string imageSha256)
        => IsCatalogued(imageSha256, ProgramRecordStore.Default);

    /// <summary>
    /// The length test keeps a null or empty image away from the dictionary lookup, which would
    /// throw on a null key; both report false.
    /// </summary>
    internal bool BuiltInIsCatalogued(string imageSha256)
        => imageSha256?.Length > 0 && _byImage.ContainsKey(imageSha256);

    private static IReadOnlyDictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>> ParseSymbols(
        JsonElement symbolsElement)
    {
        // Expects an object of banks, each an object of symbols keyed by name, each an object with
        // a required kind and asset and an optional rank, value and note.
        RequireObject(symbolsElement, "symbols");

        var byBank = new Dictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>>(StringComparer.Ordinal);

        foreach (JsonProperty bank in symbolsElement.EnumerateObject())
        {
            RequireObject(bank.Value, $"symbols.{bank.Name}");

            var bankSymbols = new Dictionary<string, ReelSymbolDefinition>(StringComparer.Ordinal);
            foreach (JsonProperty entry in bank.Value.EnumerateObject())
            {
                string context = $"symbols.{bank.Name}.{entry.Name}";
                RequireObject(entry.Value, context);

                var symbol = new ReelSymbolDefinition(
                    entry.Name,
                    RequiredString(entry.Value, "kind", context),
                    RequiredString(entry.Value, "asset", context),
                    OptionalInt32(entry.Value, "rank", context),
                    OptionalInt32(entry.Value, "value", context),
                    OptionalString(entry.Value, "note", context));

                // TryAdd catches a name repeated within one bank object; names are compared
                // ordinally, so 'Bar' and 'bar' are distinct symbols.
                if (!bankSymbols.TryAdd(entry.Name, symbol))
                {
                    throw new JsonException($"Duplicate symbol '{entry.Name}' in {context}.");
                }
            }

            // An empty bank is refused even if no reel draws from it.
            if (bankSymbols.Count == 0)
            {
                throw new JsonException($"Symbol bank '{bank.Name}' is empty.");
            }

            byBank.Add(bank.Name, new ReadOnlyDictionary<string, ReelSymbolDefinition>(bankSymbols));
        }

        return new ReadOnlyDictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>>(byBank);
    }

    private static IReadOnlyDictionary<int, ReelStripDefinition> ParseReels(
        JsonElement reelsElement,
        IReadOnlyDictionary<string, IReadOnlyDictionary<string, ReelSymbolDefinition>> symbolsByBank,
        string programContext)
    {
        RequireObject(reelsElement, $"{programContext}.reels");

        var byReel = new Dictionary<int, ReelStripDefinition>();

        foreach (JsonProperty property in reelsElement.EnumerateObject())
        {
            string reelName = property.Name;
            string context = $"{programContext}.reels.{reelName}";
            RequireObject(property.Value, context);

            // A reel without a symbols property draws from the bank named like the reel itself;
            // for example, reel 'left' with no symbols property uses bank 'left'.
            string bank = OptionalString(property.Value, "symbols", context) ?? reelName;
            if (!symbolsByBank.TryGetValue(bank, out IReadOnlyDictionary<string, ReelSymbolDefinition>? bankSymbols))
            {
                throw new JsonException($"{context} draws from symbol bank '{bank}', which is not declared.");
            }

            // Zero or negative counts are refused, so every strip has at least one position.
            int symbolCount = RequiredInt32(property.Value, "symbolCount", context);
            if (symbolCount <= 0)
            {
                throw new JsonException($"{context}.symbolCount must be positive.");
            }

            // One reel entry may stand for several ROM reels: romReelIndex lists them, and strips
            // holds one strip per listed index, paired by position.
            int[] reelIndices = RequiredProperty(property.Value, "romReelIndex")
                .EnumerateArray()
                .Select(element => element.GetInt32())
                .ToArray();

            // Every strip of this reel entry shares the same resting step; a negative value is
            // refused, while an oversized one is kept and later replaced by the mid-symbol default
            // in RestingStepOrDefault.
            int? restingStep = property.Value.TryGetProperty("restingStep", out JsonElement resting)
                ? resting.GetInt32()
                : null;
            if (restingStep is int recorded && recorded < 0)
            {
                throw new JsonException($"{context}.restingStep cannot be negative.");
            }

            JsonElement[] stripArray = RequiredProperty(property.Value, "strips").EnumerateArray().ToArray();

            // For example, romReelIndex [0, 2] with two strips gives definitions for ROM reels 0
            // and 2, both drawing from the same bank; [0, 2] with three strips is refused.
            if (reelIndices.Length != stripArray.Length)
            {
                throw new JsonException(
                    $"{context} maps {reelIndices.Length} ROM reels but contains {stripArray.Length} strips.");
            }

            for (int strip = 0; strip < stripArray.Length; strip++)
            {
                // Each strip must be an array of strings; a JSON null symbol is refused here
                // rather than stored.
                string[] symbols = stripArray[strip]
                    .EnumerateArray()
                    .Select(element => element.GetString()
                        ?? throw new JsonException($"{context}.strips contains a null symbol."))
                    .ToArray();

                // Every strip must have exactly symbolCount entries, so all strips mapped by one
                // entry are the same length.
                if (symbols.Length != symbolCount)
                {
                    throw new JsonException(
                        $"{context}.strips[{strip}] contains {symbols.Length} symbols; {symbolCount} were declared.");
                }

                foreach (string symbol in symbols)
                {
                    // Symbols are looked up only in this reel's own bank, so a name defined only
                    // in another bank still fails.
                    if (!bankSymbols.ContainsKey(symbol))
                    {
                        throw new JsonException(
                            $"{context}.strips[{strip}] references undefined symbol '{symbol}'.");
                    }
                }

                int romReelIndex = reelIndices[strip];
                var definition = new ReelStripDefinition(
                    bank,
                    romReelIndex,
                    symbolCount,
                    Array.AsReadOnly(symbols),
                    restingStep);

                // byReel spans all reel entries of the program, so two entries listing the same
                // ROM reel index are refused, not just repeats within one entry.
                if (!byReel.TryAdd(romReelIndex, definition))
                {
                    throw new JsonException(
                        $"{programContext} maps ROM reel {romReelIndex} more than once.");
                }
            }
        }

        return new ReadOnlyDictionary<int, ReelStripDefinition>(byReel);
    }

    /// <summary>
    /// Throws JsonException when the property is absent; a present property holding null is
    /// returned as is, for the caller to judge.
    /// </summary>
    private static JsonElement RequiredProperty(JsonElement element, string name)
    {
        if (!element.TryGetProperty(name, out JsonElement value))
        {
            throw new JsonException($"Required property '{name}' is missing.");
        }

        return value;
    }

    private static string RequiredString(JsonElement element, string propertyName, string context)
    {
        // GetString throws InvalidOperationException for a non-string value; a JSON null gives
        // null, which is refused below together with empty and whitespace-only strings.
        string? value = RequiredProperty(element, propertyName).GetString();
        return string.IsNullOrWhiteSpace(value)
            ? throw new JsonException($"{context}.{propertyName} must not be empty.")
            : value;
    }

    private static int RequiredInt32(JsonElement element, string propertyName, string context)
    {
        try
        {
            return RequiredProperty(element, propertyName).GetInt32();
        }
        catch (InvalidOperationException exception)
        {
            // Rethrown as JsonException, so a non-number reaches callers in the same exception
            // type as the other catalogue errors.
            throw new JsonException($"{context}.{propertyName} must be an integer.", exception);
        }
    }

    private static int? OptionalInt32(JsonElement element, string propertyName, string context)
    {
        // An absent property means no value; a present one must still be a number.
        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }

        try
        {
            return value.GetInt32();
        }
        catch (InvalidOperationException exception)
        {
            throw new JsonException($"{context}.{propertyName} must be an integer.", exception);
        }
    }

    private static string? OptionalString(JsonElement element, string propertyName, string context)
    {
        if (!element.TryGetProperty(propertyName, out JsonElement value))
        {
            return null;
        }

        // Unlike RequiredString, an explicit JSON null is refused because its kind is not String,
        // and an empty string is accepted.
        return value.ValueKind is not JsonValueKind.String
            ? throw new JsonException($"{context}.{propertyName} must be a string.")
            : value.GetString();
    }

    private static void RequireObject(JsonElement element, string context)
    {
        if (element.ValueKind is not JsonValueKind.Object)
        {
            throw new JsonException($"{context} must be an object.");
        }
    }
}
