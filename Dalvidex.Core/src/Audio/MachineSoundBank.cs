/*
 * Loads five optional recordings from one folder when the bank is built. Each goes through WavPcm
 * at the output rate with a per-sound loudness target and is exposed as a nullable sample array.
 * TryLoad records each outcome in LoadedCount or MissingCount, so the two add up to five unless an
 * exception of another kind escapes the constructor. MachineSoundProbe reads its environment
 * variable once, in its static constructor.
 */
using System;
using System.IO;
using Dalvidex.Core.Audio;

namespace Dalvidex.Core.Audio;

/// <summary>The machine's own sound recordings, loaded once at the output rate.</summary>
/// <remarks>
///     Every recording is optional: one that cannot be read is counted in
///     <see cref="MissingCount"/> and left null, so the director still runs and only that
///     sound stays silent.
/// </remarks>
public sealed class MachineSoundBank
{
    public const string FolderName = "MachineSounds";

    public const double DefaultTargetRms = 0.25;

    /// <summary>
    /// Passed in place of DefaultTargetRms for the hopper-coin recording only.
    /// </summary>
    public const double HopperCoinTargetRms = 0.5;

    public MachineSoundBank(string root, int outputSampleRateHz)
    {
        ArgumentException.ThrowIfNullOrWhiteSpace(root);
        ArgumentOutOfRangeException.ThrowIfNegativeOrZero(outputSampleRateHz);
        Root = root;
        CoinIn = TryLoad(root, "Coin In.wav", outputSampleRateHz, DefaultTargetRms);
        CoinRejected = TryLoad(root, "Coin Rejected.wav", outputSampleRateHz, DefaultTargetRms);
        HopperCoin = TryLoad(root, "Hopper Coin.wav", outputSampleRateHz, HopperCoinTargetRms);
        HopperMotor = TryLoad(root, "Hopper Motor.wav", outputSampleRateHz, DefaultTargetRms);
        ReelSpin = TryLoad(root, "Reel Spin.wav", outputSampleRateHz, DefaultTargetRms);
    }

    public string Root { get; }

    public short[]? CoinIn { get; }

    public short[]? CoinRejected { get; }

    public short[]? HopperCoin { get; }

    public short[]? HopperMotor { get; }

    public short[]? ReelSpin { get; }

    public int LoadedCount { get; private set; }

    public int MissingCount { get; private set; }

    /// <summary>True when at least one recording loaded.</summary>
    public bool Any => LoadedCount > 0;

    private short[]? TryLoad(string root, string filename, int outputSampleRateHz, double targetRms)
    {
        try
        {
            // A failure in either the load or the loudness step reaches the catch, so LoadedCount
            // counts only recordings that passed both.
            var pcm = WavPcm.Load(Path.Combine(root, filename), outputSampleRateHz);
            var gain = WavPcm.NormaliseLoudness(pcm, targetRms, 0.98, 24d);
            LoadedCount++;
            MachineSoundProbe.Log($"bank: loaded '{filename}' ({pcm.Length} samples at {outputSampleRateHz} Hz, gain x{gain:F2})");
            return pcm;
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException or InvalidDataException
                                       or ArgumentException or NotSupportedException)
        {
            // Only the exception kinds in the filter become a missing recording; any other kind
            // propagates out of the constructor.
            MissingCount++;
            MachineSoundProbe.Log($"bank: FAILED '{filename}': {ex.Message}");
            return null;
        }
    }
}

/// <summary>Diagnostics for the sound director and its mixer. Never shown to players.</summary>
/// <remarks>
///     Off unless <c>DALVIDEX_SOUND_LOG</c> names a file.
/// </remarks>
public static class MachineSoundProbe
{
    /// <inheritdoc cref="MachineSoundProbe"/>
    public const string PathVariable = "DALVIDEX_SOUND_LOG";

    private static readonly object Gate = new object();
    private static readonly string? LogPath;

    static MachineSoundProbe()
    {
        var path = Environment.GetEnvironmentVariable(PathVariable);
        LogPath = string.IsNullOrEmpty(path) ? null : path;
    }

    /// <summary>
    /// Fixed for the life of the process, since the variable is read only in the static
    /// constructor.
    /// </summary>
    public static bool Enabled => LogPath is not null;

    /// <summary>
    /// Appends one line stamped with the local time. Writers on the engine and audio threads take
    /// turns under Gate, and a line that cannot be written is dropped.
    /// </summary>
    public static void Log(string message)
    {
        if (LogPath is null)
            return;
        lock (Gate)
        {
            try
            {
                File.AppendAllText(LogPath, $"{DateTime.Now:HH:mm:ss.fff} {message}{Environment.NewLine}");
            }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
            {
            }
        }
    }
}
