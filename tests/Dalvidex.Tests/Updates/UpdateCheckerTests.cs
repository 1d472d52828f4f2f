/*
 * Runs the update checker end to end against a local feed folder. It fetches and validates the
 * update manifest, installs the published hot-fix table into a layouts folder, and downloads and
 * stages the release package under the data directory. The constructor points the feed and data
 * directory environment variables at a temporary root. Dispose puts back the values and hot-fix
 * table it found, then deletes the root. Publish writes the package, the table and the manifest
 * into the feed, with digests that either match the files or do not.
 */
using System.Security.Cryptography;
using System.Text;
using Dalvidex.Core.Content;
using Dalvidex.Core.State;
using Dalvidex.Stubs;
using Dalvidex.Tests.App;
using Dalvidex.WinUI;
using Dalvidex.WinUI.Updates;

namespace Dalvidex.Tests.Updates;

/// <summary>
/// The checker reads process-wide state (the feed address, the data directory and the installed
/// hot-fix table), so these tests run alone.
/// </summary>
[Collection(DataDirectoryCollection.Name)]
public sealed class UpdateCheckerTests : IDisposable
{
    /// <summary>
    /// This hot-fix table holds one program entry and is served as hotfixes.json; its digest in the
    /// manifest decides whether it gets installed.
    /// </summary>
    private const string Table = """{"schema":1,"programs":{"game-a":{"fill":{"meta":{"title":"Game A"}}}}}""";

    private readonly string _root = Directory.CreateTempSubdirectory("dalvidex-updates-").FullName;
    private readonly string? _feedBefore = Environment.GetEnvironmentVariable(UpdateChecker.FeedVariable);
    private readonly string? _dataBefore = Environment.GetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable);
    /// <summary>
    /// The table is captured at construction so that Dispose can reinstall it.
    /// </summary>
    private readonly ContentHotfixTable _hotfixesBefore = ContentHotfixTable.Current;
    private readonly LocalUpdateFeed _feed;

    public UpdateCheckerTests()
    {
        Directory.CreateDirectory(Feed);
        _feed = new LocalUpdateFeed(Feed);
        // The checker fetches its manifest from this address, which the local feed serves from the
        // feed folder.
        Environment.SetEnvironmentVariable(UpdateChecker.FeedVariable, _feed.Address + "manifest.json");
        Environment.SetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable, Path.Combine(_root, "data"));
    }

    private string Feed => Path.Combine(_root, "feed");

    private string Layouts => Path.Combine(_root, "layouts");

    public void Dispose()
    {
        _feed.Dispose();
        Environment.SetEnvironmentVariable(UpdateChecker.FeedVariable, _feedBefore);
        Environment.SetEnvironmentVariable(DalvidexDataDirectory.EnvironmentVariable, _dataBefore);
        // The table is reinstalled so that one installed by a check does not carry into the next
        // test.
        ContentHotfixTable.Install(_hotfixesBefore);
        Directory.Delete(_root, recursive: true);
    }

    [Fact]
    public async Task CheckInstallsThePublishedCorrectionsAndStagesTheNewBuild()
    {
        byte[] package = RandomNumberGenerator.GetBytes(200_000);
        Publish(package, Digest(package), Digest(Encoding.UTF8.GetBytes(Table)));

        // The steps of MainWindow.CheckForUpdatesAsync and PromptAndApplyUpdateAsync.
        Assert.True(UpdatePolicy.ShouldAutoCheck(true, DateTimeOffset.UtcNow, null));
        UpdateManifest? manifest = await UpdateChecker.FetchManifestAsync();
        Assert.NotNull(manifest);
        Assert.Equal("2.0.0", manifest.Version);
        // The digest matches, so the table is written to Layouts and loads with its single entry.
        Assert.True(await UpdateChecker.TryRefreshHotfixesAsync(manifest, Layouts));
        Assert.Equal(1, ContentHotfixTable.TryLoadFrom(Layouts)?.Count);
        // The same table again is no update.
        Assert.False(await UpdateChecker.TryRefreshHotfixesAsync(manifest, Layouts));
        Assert.True(UpdatePolicy.ShouldOfferUpdate(true, "1.0.0", manifest.Version));

        var progress = new Recorder();
        // Recorder stores each report at once, so after the await it already holds the final value
        // of 1.0.
        UpdateApplyResult result = await UpdateChecker.DownloadAndStageAsync(manifest, progress);

        Assert.Equal(UpdateApplyOutcome.Staged, result.Outcome);
        Assert.Equal("2.0.0", result.InstalledVersion);
        // The staged file sits in the updates folder under the data directory set by the
        // constructor, and is named after the version.
        Assert.Equal(package, File.ReadAllBytes(Path.Combine(DalvidexStorage.UpdatesDirectory, "Dalvidex-2.0.0.zip")));
        Assert.Equal(1.0, progress.Last);
    }

    [Fact]
    public async Task FilesThatDoNotMatchTheirDigestsAreNeitherInstalledNorStaged()
    {
        byte[] package = RandomNumberGenerator.GetBytes(1000);
        string wrong = Digest(Encoding.UTF8.GetBytes("something else"));
        Publish(package, wrong, wrong);

        UpdateManifest? manifest = await UpdateChecker.FetchManifestAsync();
        Assert.NotNull(manifest);
        // A digest mismatch leaves Layouts without any table file.
        Assert.False(await UpdateChecker.TryRefreshHotfixesAsync(manifest, Layouts));
        Assert.Null(ContentHotfixTable.TryLoadFrom(Layouts));

        // A null progress reporter is accepted.
        UpdateApplyResult result = await UpdateChecker.DownloadAndStageAsync(manifest, null);

        Assert.Equal(UpdateApplyOutcome.Failed, result.Outcome);
        // The failed download leaves nothing at all in the updates folder.
        Assert.Empty(Directory.GetFileSystemEntries(DalvidexStorage.UpdatesDirectory));
    }

    [Theory]
    [InlineData("""{"version":"2.0.0","package":{"url":"a.zip"}}""")]
    [InlineData("""{"version":"2.0.0","hotfixes":{"url":"hotfixes.json","sha256":"abc123"}}""")]
    [InlineData("""{"notes":"no version","package":{"url":"a.zip","sha256":"00000000000000000000000000000000000000000000000000000000000000ff"}}""")]
    [InlineData("""not json""")]
    public async Task ManifestsWhoseFilesCannotBeVerifiedAreRefused(string manifest)
    {
        // The rows are a package with no digest, a hot-fix digest too short to be a 64-character
        // SHA-256 hex string, a manifest with no version, and text that is not JSON. Each one
        // makes the fetch return null.
        File.WriteAllText(Path.Combine(Feed, "manifest.json"), manifest);

        Assert.Null(await UpdateChecker.FetchManifestAsync());
    }

    private void Publish(byte[] package, string packageDigest, string hotfixDigest)
    {
        File.WriteAllBytes(Path.Combine(Feed, "Dalvidex-2.0.0.zip"), package);
        File.WriteAllText(Path.Combine(Feed, "hotfixes.json"), Table);
        // A triple-dollar raw string takes triple braces for interpolation, so the JSON's own
        // braces stay literal. The size written is the package's length.
        File.WriteAllText(Path.Combine(Feed, "manifest.json"), $$$"""
            {"version":"2.0.0","notes":"Second release.",
             "package":{"url":"Dalvidex-2.0.0.zip","sha256":"{{{packageDigest}}}","size":{{{package.Length}}}},
             "hotfixes":{"url":"hotfixes.json","sha256":"{{{hotfixDigest}}}"}}
            """);
    }

    /// <summary>
    /// This is the upper-case hex of the SHA-256 hash, which is the form written into the manifest.
    /// </summary>
    private static string Digest(byte[] data) => Convert.ToHexString(SHA256.HashData(data));

    /// <summary>Records progress synchronously, unlike Progress&lt;T&gt;, which posts.</summary>
    private sealed class Recorder : IProgress<double>
    {
        public double Last { get; private set; }

        public void Report(double value) => Last = value;
    }
}
