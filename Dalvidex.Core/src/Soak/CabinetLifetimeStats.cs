using System.Text.Json;

namespace Dalvidex.Core.Soak;

/// <summary>
/// The player's running account across every session played on one cabinet image, kept beside the
/// battery (<c>image.nvram.lifestats.json</c>) and never fed back into the machine -- it is an
/// engineer's note. Each session's totals are added to it, so its cash-in and payout can be matched
/// against the owner's lifetime report directly.
/// <para>Cash-in rides along even where no game has produced a non-zero cash-in yet, so the first run
/// that inserts a coin is already recorded.</para>
/// </summary>
public sealed class CabinetLifetimeStats
{
    /// <summary>The most punishing run of unbroken non-winning games ever seen on this image -- highest
    /// wins.</summary>
    public int HighestLosingSpinsEver { get; set; }

    public long GamesPlayed { get; set; }

    public long StakedPence { get; set; }

    public long WinningsPence { get; set; }

    public long CashInPence { get; set; }

    /// <summary>The widest drift a session that verdicted <c>Match</c> ran within its own noise floor.
    /// Null until such a session has been recorded.</summary>
    public long? MaxDriftPence { get; set; }

    /// <summary>The deepest drift a session that verdicted <c>Match</c> ran within its own noise
    /// floor.</summary>
    public long? MinDriftPence { get; set; }

    /// <inheritdoc cref="CabinetAccountingSnapshot.MaxMeterDriftPence"/>
    public long? MaxMeterDriftPence { get; set; }

    /// <inheritdoc cref="CabinetAccountingSnapshot.MinMeterDriftPence"/>
    public long? MinMeterDriftPence { get; set; }

    /// <summary>Returns a new snapshot with <paramref name="session"/> added to this account -- the
    /// highest losing run keeps its running maximum, and the drift records are carried over
    /// unchanged.</summary>
    public CabinetLifetimeStats Add(CabinetAccountingSnapshot session)
    {
        ArgumentNullException.ThrowIfNull(session);
        return new CabinetLifetimeStats
        {
            HighestLosingSpinsEver = Math.Max(HighestLosingSpinsEver, session.HighestLosingSpins),
            GamesPlayed = GamesPlayed + session.GamesPlayed,
            StakedPence = StakedPence + session.StakedPence,
            WinningsPence = WinningsPence + session.WinningsPence,
            CashInPence = CashInPence + session.CashInPence,
            MaxDriftPence = MaxDriftPence,
            MinDriftPence = MinDriftPence,
            MaxMeterDriftPence = MaxMeterDriftPence,
            MinMeterDriftPence = MinMeterDriftPence,
        };
    }
}

/// <summary>Sidecar persistence for <see cref="CabinetLifetimeStats"/> -- one file beside the battery,
/// so swapping that battery swaps the account. A missing or unreadable sidecar is treated as a fresh
/// account rather than an error: first run, and a damaged file must not stop play.</summary>
public static class CabinetLifetimeStatsStore
{
    public const string SidecarSuffix = ".lifestats.json";

    private static readonly JsonSerializerOptions JsonOptions = new()
    {
        PropertyNameCaseInsensitive = true,
        WriteIndented = true,
    };

    public static string SidecarPath(string batteryPath)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(batteryPath);
        return batteryPath + SidecarSuffix;
    }

    public static CabinetLifetimeStats Load(string batteryPath)
    {
        try
        {
            string path = SidecarPath(batteryPath);
            return !File.Exists(path)
                ? new CabinetLifetimeStats()
                : JsonSerializer.Deserialize<CabinetLifetimeStats>(File.ReadAllText(path), JsonOptions)
                    ?? new CabinetLifetimeStats();
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or JsonException or ArgumentException)
        {
            return new CabinetLifetimeStats();
        }
    }

    public static void Save(string batteryPath, CabinetLifetimeStats stats)
    {
        ArgumentNullException.ThrowIfNull(stats);
        try
        {
            string path = SidecarPath(batteryPath);
            string? directory = Path.GetDirectoryName(path);
            if (!string.IsNullOrEmpty(directory))
            {
                Directory.CreateDirectory(directory);
            }
            File.WriteAllText(path, JsonSerializer.Serialize(stats, JsonOptions));
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException)
        {
            // A sidecar that cannot be written must never stop play.
        }
    }

    public static void Delete(string batteryPath)
    {
        try
        {
            string path = SidecarPath(batteryPath);
            if (File.Exists(path))
            {
                File.Delete(path);
            }
        }
        catch (Exception exception) when (exception is IOException
            or UnauthorizedAccessException or ArgumentException)
        {
        }
    }
}
