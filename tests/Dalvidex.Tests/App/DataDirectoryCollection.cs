using Dalvidex.Core.State;

namespace Dalvidex.Tests.App;

/// <summary>
/// Tests that point DALVIDEX_DATA_DIR at a temporary folder run one at a time: the variable is
/// process-wide, and the app's storage paths read it on every call, so they run apart from all others.
/// </summary>
[CollectionDefinition(Name, DisableParallelization = true)]
public sealed class DataDirectoryCollection
{
    public const string Name = DalvidexDataDirectory.EnvironmentVariable;
}

/// <summary>A temporary data directory, set as DALVIDEX_DATA_DIR for the life of the test.</summary>
internal sealed class TempDataDirectory : IDisposable
{
    private readonly string? _previous = Environment.GetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable);

    public TempDataDirectory()
    {
        Path = Directory.CreateTempSubdirectory("dalvidex-app-").FullName;
        Environment.SetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable, Path);
    }

    public string Path { get; }

    public void Dispose()
    {
        Environment.SetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable, _previous);
        try { Directory.Delete(Path, recursive: true); } catch (IOException) { }
    }
}
