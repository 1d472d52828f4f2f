/*
 * Loads program records lazily, first from the shipped folder and then from the user folder, into
 * one case-insensitive dictionary keyed by SHA-256, so a user file with the same SHA replaces the
 * shipped entry. All cached state sits behind one lock. The first read of the records, diagnostics
 * or corrections builds the cache together with the skip messages and hot-fix notes. Invalidate
 * drops all three so the next read loads both folders again. Files that fail to read, parse or
 * validate are reported and skipped rather than thrown.
 */
using System.Collections.ObjectModel;
using System.Diagnostics;
using Dalvidex.Core.Content;
using Dalvidex.Core.State;

namespace Dalvidex.Core.Programs;

// The data capability is a dependency root, not a global registry the hardware
// layer reaches into. A UI or exporter can ask for a record; a decoder lower in
// the stack never queries this store and therefore cannot grow a dependency back
// onto a specific cabinet firmware or a UI object.
public sealed class ProgramRecordStore
{
    /// <summary>
    /// Built on first access, using the data-directory and shipped-folder constructor.
    /// </summary>
    private static readonly Lazy<ProgramRecordStore> DefaultStore = new(() => new());
    private readonly Action<string>? _diagnostic;
    private readonly object _gate = new();
    /// <summary>
    /// Null marks the cache as unloaded; the two lists below are always replaced together with it.
    /// </summary>
    private IReadOnlyDictionary<string, ProgramRecord>? _records;
    private IReadOnlyList<string> _diagnostics = Array.Empty<string>();
    private IReadOnlyList<string> _corrections = Array.Empty<string>();

    public ProgramRecordStore()
        : this(Path.Combine(DalvidexDataDirectory.Resolve(), "programs"), ResolveShippedDirectory())
    {
    }

    public ProgramRecordStore(string userDirectory, string shippedDirectory,
        Action<string>? diagnostic = null)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(userDirectory);
        ArgumentException.ThrowIfNullOrWhiteSpace(shippedDirectory);
        UserDirectory = Path.GetFullPath(userDirectory);
        ShippedDirectory = Path.GetFullPath(shippedDirectory);
        _diagnostic = diagnostic;
    }

    public static ProgramRecordStore Default => DefaultStore.Value;
    public string UserDirectory { get; }
    public string ShippedDirectory { get; }
    public IReadOnlyList<string> Diagnostics
    {
        get
        {
            // Loading first means a reader gets the messages of the current load rather than the
            // empty placeholders.
            EnsureLoaded();
            lock (_gate)
            {
                return _diagnostics;
            }
        }
    }

    public IReadOnlyList<string> Corrections
    {
        get
        {
            EnsureLoaded();
            lock (_gate)
            {
                return _corrections;
            }
        }
    }

    public bool TryGet(string imageSha256, out ProgramRecord? record)
    {
        if (string.IsNullOrWhiteSpace(imageSha256))
        {
            record = null;
            return false;
        }

        // The dictionary compares ordinally ignoring case, so an upper-case digest still finds a
        // record stored under lower-case hex.
        return EnsureLoaded().TryGetValue(imageSha256, out record);
    }

    public IEnumerable<ProgramRecord> All() => EnsureLoaded().Values;

    public void Invalidate()
    {
        lock (_gate)
        {
            // A dictionary already handed out stays unchanged, because each load builds a fresh
            // one.
            _records = null;
            _diagnostics = Array.Empty<string>();
            _corrections = Array.Empty<string>();
        }
    }

    private IReadOnlyDictionary<string, ProgramRecord> EnsureLoaded()
    {
        lock (_gate)
        {
            if (_records is not null)
            {
                return _records;
            }

            Dictionary<string, ProgramRecord> loaded = new(StringComparer.OrdinalIgnoreCase);
            List<string> diagnostics = new();
            List<string> corrections = new();
            // The order matters: user files are read last, so their assignments overwrite shipped
            // records with the same SHA.
            LoadDirectory(ShippedDirectory, loaded, diagnostics, corrections);
            LoadDirectory(UserDirectory, loaded, diagnostics, corrections);
            _records = new ReadOnlyDictionary<string, ProgramRecord>(loaded);
            _diagnostics = diagnostics.AsReadOnly();
            _corrections = corrections.AsReadOnly();
            return _records;
        }
    }

    private void LoadDirectory(string directory, IDictionary<string, ProgramRecord> records,
        ICollection<string> diagnostics, ICollection<string> corrections)
    {
        if (!Directory.Exists(directory))
        {
            return;
        }

        string[] files;
        try
        {
            // The user's directory overlays, rather than blindly overwrites,
            // equal SHA-256 entries regardless of platform enumeration order.
            files = Directory.GetFiles(directory, "*.json", SearchOption.TopDirectoryOnly);
            // Within one folder, two files with the same SHA resolve to the alphabetically later
            // name, on every platform.
            Array.Sort(files, StringComparer.OrdinalIgnoreCase);
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException)
        {
            Report(diagnostics, $"Skipped program-record folder '{directory}': {exception.Message}");
            return;
        }

        foreach (string file in files)
        {
            try
            {
                ProgramRecord record = ProgramRecordJson
                    .Deserialize(File.ReadAllText(file), out ContentHotfixResult hotfix);
                ProgramRecordValidation.Validate(record);
                // Only a record that passed validation reaches the dictionary, so a failing user
                // file leaves any shipped record in place.
                records[record.Sha256] = record;
                if (hotfix.Any)
                {
                    // For example, one applied correction reads "(1 value)" and three read "(3
                    // values)".
                    corrections.Add(
                        $"Program record '{Path.GetFileName(file)}' was corrected by hot fix {hotfix.Fingerprint} ({hotfix.Applied} {(hotfix.Applied == 1 ? "value" : "values")}).");
                }
            }
            catch (Exception exception) when (exception is System.Text.Json.JsonException
                or InvalidDataException or IOException or UnauthorizedAccessException
                or ArgumentException)
            {
                // A bad user override must not erase a valid shipped record, and
                // a single malformed shipped file must not break the desktop.
                Report(diagnostics, $"Skipped malformed program record '{file}': {exception.Message}");
            }
        }
    }

    private void Report(ICollection<string> diagnostics, string message)
    {
        diagnostics.Add(message);
        Trace.TraceWarning(message);
        try
        {
            // This runs while EnsureLoaded holds the lock, so a throwing callback would otherwise
            // abort the whole load.
            _diagnostic?.Invoke(message);
        }
        catch
        {
            // Diagnostics are deliberately best-effort and never the data owner.
        }
    }

    private static string ResolveShippedDirectory()
    {
        string beside = Path.Combine(AppContext.BaseDirectory, "ROMs", "programs");
        // If neither candidate exists, the missing beside path is still returned; LoadDirectory
        // then finds nothing and loads no shipped records.
        if (Directory.Exists(beside))
        {
            return beside;
        }

        string? root = RepositoryRoot();
        return root is null ? beside : Path.Combine(root, "ROMs", "programs");
    }

    // Source-checkout fallback, so running from the solution and running the
    // published app resolve the same built-in record.
    private static string? RepositoryRoot()
    {
        string[] starts = [AppContext.BaseDirectory, Environment.CurrentDirectory];
        foreach (string start in starts)
        {
            // Walks up through the parent folders from each start until one holds DALVIDEX.slnx,
            // trying the base directory before the working directory.
            DirectoryInfo? directory = new(Path.GetFullPath(start));
            while (directory is not null)
            {
                if (File.Exists(Path.Combine(directory.FullName, "DALVIDEX.slnx")))
                {
                    return directory.FullName;
                }

                directory = directory.Parent;
            }
        }

        return null;
    }
}
