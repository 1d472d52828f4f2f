/*
 * Save serialises the machine into an in-memory payload first. It then writes a header of magic,
 * format version, ROM image hash string, payload length and payload SHA-256, followed by the
 * payload. Restore checks these in order and verifies the digest before calling
 * machine.RestoreState, so a foreign, stale or corrupt stream throws StateFormatException with the
 * machine untouched. Only a failure inside RestoreState, or trailing bytes afterwards, can leave
 * the machine partly restored. The file helpers add replace-on-rename saving and a restore that
 * reports failure as false.
 */
using System.Security.Cryptography;
using System.Text;

namespace Dalvidex.Core.State;

/// <summary>
/// Saved emulator state for the whole machine.
///
/// The saved state carries the SHA-256 of the ROM image it was taken against, and a restore
/// refuses state taken against any other image. Only states of the current format version are
/// accepted.
/// </summary>
public static class MachineState
{
    /// <summary>
    /// Restore accepts only an exact match, so any change to a section's layout needs a new number.
    /// </summary>
    public const int FormatVersion = 6;

    private const int Sha256ByteCount = 32;

    /// <summary>
    /// Eight ASCII bytes, written raw with no length prefix.
    /// </summary>
    public static readonly byte[] Magic = Encoding.ASCII.GetBytes("PFMESTAT");

    public static void Save(Machine machine, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(stream);

        using MemoryStream payload = new();
        // leaveOpen lets disposing the writer flush it without closing the payload stream, which
        // is read below.
        using (BinaryWriter payloadWriter = new(payload, Encoding.UTF8, leaveOpen: true))
        {
            machine.SaveState(payloadWriter);
            payloadWriter.Flush();
        }

        // GetBuffer exposes the stream's whole buffer, which can be longer than the data, so it is
        // sliced to Length to avoid hashing spare capacity.
        Span<byte> payloadBytes = payload.GetBuffer().AsSpan(0, checked((int)payload.Length));
        byte[] digest = SHA256.HashData(payloadBytes);

        using BinaryWriter writer = new(stream, Encoding.UTF8, leaveOpen: true);
        writer.Write(Magic);
        writer.Write(FormatVersion);
        // Written as a length-prefixed string, which is why Restore reads it with ReadString.
        writer.Write(machine.ImageSha256);
        writer.Write(payloadBytes.Length);
        writer.Write(digest);
        writer.Write(payloadBytes);
        writer.Flush();
    }

    public static void SaveToFile(Machine machine, string path)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        // Write to a sibling first and rename over the destination: a crash mid-save must leave the
        // previous state intact, because auto-resume treats a corrupt file as "no state" and would
        // otherwise cost a player their credit.
        string temporaryPath = path + ".tmp";
        using (FileStream destination = File.Create(temporaryPath))
        {
            Save(machine, destination);
        }

        // Until this rename, the destination still holds the previous state.
        File.Move(temporaryPath, path, overwrite: true);
    }

    /// <summary>
    /// Restores saved state onto a machine built from the identical image.
    /// Throws <see cref="StateFormatException"/> rather than applying anything when the stream is
    /// not a state, is from another version, or carries a different ROM's hash: partially restored
    /// state under the wrong ROM is worse than a refusal.
    /// </summary>
    public static void Restore(Machine machine, Stream stream)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentNullException.ThrowIfNull(stream);

        byte[] payload;
        try
        {
            using BinaryReader reader = new(stream, Encoding.UTF8, leaveOpen: true);
            // A stream shorter than the magic yields a short array, which fails the comparison and
            // is reported as not a state.
            if (!reader.ReadBytes(Magic.Length).AsSpan().SequenceEqual(Magic))
            {
                throw new StateFormatException("The stream is not a DALVIDEX machine state.");
            }

            int version = reader.ReadInt32();
            if (version != FormatVersion)
            {
                throw new StateFormatException(
                    $"Machine state format version {version} cannot be restored by version {FormatVersion}.");
            }

            string imageHash = reader.ReadString();
            // Compared ignoring case, so the same hash in upper- or lower-case hex still matches.
            if (!string.Equals(imageHash, machine.ImageSha256, StringComparison.OrdinalIgnoreCase))
            {
                throw new StateFormatException(
                    "Machine state was saved from a different ROM image " +
                    $"({imageHash}); this machine runs {machine.ImageSha256}.");
            }

            int payloadLength = reader.ReadInt32();
            // Rejected here because ReadBytes throws ArgumentOutOfRangeException on a negative
            // count, which the catch below would not convert.
            if (payloadLength < 0)
            {
                throw new StateFormatException(
                    $"Machine state declares a negative payload length {payloadLength}.");
            }

            // ReadBytes returns short arrays at end of stream rather than throwing, hence explicit
            // length checks; ReadInt32 and ReadString do throw EndOfStreamException, handled
            // below.
            byte[] digest = reader.ReadBytes(Sha256ByteCount);
            if (digest.Length != Sha256ByteCount)
            {
                throw new StateFormatException("Machine state is truncated in its header digest.");
            }

            payload = reader.ReadBytes(payloadLength);
            if (payload.Length != payloadLength)
            {
                throw new StateFormatException(
                    $"Machine state is truncated: {payload.Length} of {payloadLength} " +
                    "payload bytes are present.");
            }

            // The machine is still untouched when this check fails.
            if (!SHA256.HashData(payload).AsSpan().SequenceEqual(digest))
            {
                throw new StateFormatException("Machine state payload failed its digest check.");
            }
        }
        catch (EndOfStreamException exception)
        {
            throw new StateFormatException("Machine state is truncated in its header.", exception);
        }

        // Restore out of an exact window, so no section can quietly mistake trailing garbage for
        // more state.
        using MemoryStream payloadStream = new(payload, writable: false);
        using BinaryReader payloadReader = new(payloadStream, Encoding.UTF8, leaveOpen: true);
        try
        {
            // From here on, a failure can leave the machine partly restored.
            machine.RestoreState(payloadReader);
        }
        catch (EndOfStreamException exception)
        {
            throw new StateFormatException("Machine state payload is truncated.", exception);
        }

        // For example, if a section reads 10 bytes fewer than it wrote, 10 trailing bytes remain
        // and this throws after the machine has already been changed.
        if (payloadStream.Position != payloadStream.Length)
        {
            throw new StateFormatException(
                $"Machine state payload has {payloadStream.Length - payloadStream.Position} unread " +
                "trailing bytes; the writer and reader disagree.");
        }
    }

    /// <returns>
    /// <c>true</c> when the file existed and restored cleanly. <c>false</c> when there is no
    /// usable state: a missing file, a corrupt file (truncated write, edited store, a state
    /// belonging to another version or ROM), or state this platform cannot honour. Only
    /// <paramref name="machine"/> may be left half restored on a <c>false</c>.
    /// </returns>
    public static bool TryRestoreFromFile(Machine machine, string path)
    {
        ArgumentNullException.ThrowIfNull(machine);
        ArgumentException.ThrowIfNullOrWhiteSpace(path);

        try
        {
            if (!File.Exists(path))
            {
                return false;
            }

            using FileStream stream = File.OpenRead(path);
            Restore(machine, stream);
            return true;
        }
        catch (Exception exception)
        when (exception is StateFormatException or IOException or UnauthorizedAccessException
            or NotSupportedException)
        {
            return false;
        }
    }
}

/// <summary>Raised when machine-state bytes do not describe state this build can restore.</summary>
public sealed class StateFormatException : Exception
{
    public StateFormatException(string message)
        : base(message)
    {
    }

    public StateFormatException(string message, Exception innerException)
        : base(message, innerException)
    {
    }
}
