/*
 * Talks to the update feed. The feed's address is the manifest's URL, taken from the
 * DALVIDEX_UPDATE_FEED environment variable; without it there is no feed and no check finds
 * anything. FetchManifestAsync reads the manifest and accepts it only when it names a version and
 * every file it points at carries a well-formed SHA-256 digest. Every file fetched afterwards is
 * hashed and refused unless it matches its digest: TryRefreshHotfixesAsync installs the published
 * hot-fix table in the layouts folder's auto-fetch sub-folder, where ContentHotfixTable.TryLoadFrom
 * reads it, and DownloadAndStageAsync stages the new build in DalvidexStorage.UpdatesDirectory for
 * the launcher to run at the next start.
 */
using System.IO;
using System.Net.Http;
using System.Security.Cryptography;
using System.Text.Json;
using Dalvidex.Core.Content;

namespace Dalvidex.WinUI.Updates;

internal static class UpdateChecker
{
    /// <summary>The environment variable holding the manifest's URL, e.g. http://127.0.0.1:8765/manifest.json.</summary>
    public const string FeedVariable = "DALVIDEX_UPDATE_FEED";

    private static readonly HttpClient Http = new();

    private static readonly JsonSerializerOptions ManifestJson = new(JsonSerializerDefaults.Web);

    /// <summary>
    /// The feed's manifest, or null when no feed is set, it cannot be reached, or the manifest is not
    /// one whose files can be verified.
    /// </summary>
    public static async Task<UpdateManifest?> FetchManifestAsync()
    {
        if (!Uri.TryCreate(Environment.GetEnvironmentVariable(FeedVariable), UriKind.Absolute, out Uri? address)
            || (address.Scheme != Uri.UriSchemeHttp && address.Scheme != Uri.UriSchemeHttps))
        {
            return null;
        }

        try
        {
            using HttpResponseMessage response = await Http.GetAsync(address);
            if (!response.IsSuccessStatusCode)
            {
                return null;
            }

            UpdateManifest? manifest = JsonSerializer.Deserialize<UpdateManifest>(
                await response.Content.ReadAsStringAsync(), ManifestJson);
            if (manifest is null
                || string.IsNullOrWhiteSpace(manifest.Version)
                || !IsVerifiable(address, manifest.Package)
                || !IsVerifiable(address, manifest.Hotfixes))
            {
                return null;
            }

            manifest.Address = address;
            return manifest;
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException)
        {
            return null;
        }
    }

    /// <summary>
    /// True when a new hot-fix table was installed: it was published, matched its digest, held a
    /// valid table and differs from the one already installed. The table also becomes the
    /// process-wide one (the layouts folder's manual table still wins), so it applies to each
    /// machine the next time it is opened.
    /// </summary>
    public static async Task<bool> TryRefreshHotfixesAsync(UpdateManifest manifest, string layoutsFolder)
    {
        if (manifest.Hotfixes is not { } asset || string.IsNullOrWhiteSpace(layoutsFolder))
        {
            return false;
        }

        try
        {
            byte[] payload = await Http.GetByteArrayAsync(Resolve(manifest, asset));
            if (!Matches(SHA256.HashData(payload), asset))
            {
                return false;
            }

            string? json = ContentHotfixTable.ExtractJson(payload);
            if (json is null)
            {
                return false;
            }

            // Parse throws on a table this build cannot read, which is then not installed.
            ContentHotfixTable.Parse(json);
            string folder = Path.Combine(layoutsFolder, ContentHotfixTable.AutoFetchFolder);
            string target = Path.Combine(folder, ContentHotfixTable.FileName);
            if (File.Exists(target) && File.ReadAllText(target) == json)
            {
                return false;
            }

            AtomicFile.WriteAllText(target, json);
            ContentHotfixTable.Install(ContentHotfixTable.TryLoadFrom(layoutsFolder) ?? ContentHotfixTable.Empty);
            return true;
        }
        // Parse raises InvalidOperationException for a value of the wrong JSON type, e.g. a text
        // schema number.
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException or JsonException
            or InvalidOperationException or IOException or UnauthorizedAccessException)
        {
            return false;
        }
    }

    /// <summary>
    /// Downloads the release's build into the updates folder, reporting the fraction done, and keeps
    /// it only when it matches its digest. A release without a build is a correction-only release.
    /// </summary>
    public static async Task<UpdateApplyResult> DownloadAndStageAsync(UpdateManifest manifest, IProgress<double>? progress)
    {
        if (manifest.Package is not { } asset)
        {
            return new UpdateApplyResult(UpdateApplyOutcome.CorrectionOnly,
                "This release publishes corrections only; there is no new build to download.", null);
        }

        string? partial = null;
        try
        {
            Uri source = Resolve(manifest, asset);
            string name = Path.GetFileName(source.LocalPath);
            string target = Path.Combine(DalvidexStorage.UpdatesDirectory,
                name.Length > 0 ? name : "Dalvidex-" + manifest.Version);
            partial = target + ".partial";

            using HttpResponseMessage response = await Http.GetAsync(source, HttpCompletionOption.ResponseHeadersRead);
            response.EnsureSuccessStatusCode();
            long total = response.Content.Headers.ContentLength ?? asset.Size;
            using var hash = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);
            await using (Stream input = await response.Content.ReadAsStreamAsync())
            await using (var output = new FileStream(partial, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                byte[] buffer = new byte[81920];
                long received = 0;
                int read;
                while ((read = await input.ReadAsync(buffer)) > 0)
                {
                    hash.AppendData(buffer, 0, read);
                    await output.WriteAsync(buffer.AsMemory(0, read));
                    received += read;
                    if (total > 0)
                    {
                        progress?.Report(Math.Min(1.0, (double)received / total));
                    }
                }
            }

            if (!Matches(hash.GetHashAndReset(), asset))
            {
                File.Delete(partial);
                return new UpdateApplyResult(UpdateApplyOutcome.Failed,
                    "The download did not match the SHA-256 digest the update feed published for it.", null);
            }

            File.Move(partial, target, overwrite: true);
            return new UpdateApplyResult(UpdateApplyOutcome.Staged, target, manifest.Version);
        }
        catch (Exception ex) when (ex is HttpRequestException or TaskCanceledException
            or IOException or UnauthorizedAccessException)
        {
            if (partial is not null)
            {
                try
                {
                    File.Delete(partial);
                }
                catch (Exception cleanup) when (cleanup is IOException or UnauthorizedAccessException)
                {
                    // The partial file is overwritten by the next attempt.
                }
            }

            return new UpdateApplyResult(UpdateApplyOutcome.Failed, ex.Message, null);
        }
    }

    /// <summary>
    /// An absent asset is fine; a present one needs an http(s) address, relative to the manifest or
    /// absolute, and a 32-byte hex digest.
    /// </summary>
    private static bool IsVerifiable(Uri manifestAddress, UpdateManifest.Asset? asset) =>
        asset is null
        || (Uri.TryCreate(manifestAddress, asset.Url, out Uri? source)
            && (source.Scheme == Uri.UriSchemeHttp || source.Scheme == Uri.UriSchemeHttps)
            && asset.Sha256 is { Length: 64 } digest
            && digest.All(Uri.IsHexDigit));

    private static bool Matches(byte[] digest, UpdateManifest.Asset asset) =>
        string.Equals(Convert.ToHexString(digest), asset.Sha256, StringComparison.OrdinalIgnoreCase);

    /// <summary>FetchManifestAsync set the address and checked that the asset's URL resolves against it.</summary>
    private static Uri Resolve(UpdateManifest manifest, UpdateManifest.Asset asset) =>
        new(manifest.Address!, asset.Url);
}
