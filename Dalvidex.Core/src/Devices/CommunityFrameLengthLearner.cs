/*
 * Watches a terminal's reply stream and works out each message's length from where its trailing
 * checksum closes. Receive runs a lead-in, marker and id state machine, then fills a window of up
 * to 64 bytes starting at the id. Measure tries every prefix length and keeps one only if exactly
 * one prefix closes. A length moves from candidate to learned after three consecutive agreeing
 * captures for the same id, and once learned it never changes.
 */
using System.Runtime.InteropServices;

namespace Dalvidex.Core.Devices;

/// <summary>
/// Learns the length a peer's reply in each message occupies, from the bytes it actually sends.
/// </summary>
public sealed class CommunityFrameLengthLearner
{
    /// <summary>
    /// The agreeing measurements a length needs before it is entered: a single capture can close its
    /// checksum at a wrong length by chance, so one length must be measured this many times in a row.
    /// </summary>
    public const int ConfirmationsRequired = 3;

    public const int ShortestFrame = 4;

    /// <summary>The bytes a capture collects before it is measured.</summary>
    public const int LongestFrame = 64;

    private const byte FrameLeadIn = CommunityMaster.FrameLeadIn;

    /// <summary>Message id to confirmed body length: what <see cref="LengthFor" /> answers from.</summary>
    private readonly Dictionary<byte, int> _learned = [];

    /// <summary>A message's provisional length and how many captures have agreed on it, per id.</summary>
    private readonly Dictionary<byte, (int Length, int Confirmations)> _candidates = [];

    /// <summary>
    /// Holds the message id followed by the bytes after it; the list is reused for every capture
    /// and cleared when a new id arrives.
    /// </summary>
    private readonly List<byte> _window = new(LongestFrame);
    private byte _messageId;
    private State _state = State.LeadIn;

    /// <summary>The confirmed table: message id to body length, each confirmed <see cref="ConfirmationsRequired" /> times.</summary>
    public IReadOnlyDictionary<byte, int> Learned => _learned;

    public int LearnedCount => _learned.Count;

    public int LengthFor(byte messageId) =>
        _learned.TryGetValue(messageId, out var Length) ? Length : 0;

    /// <summary>
    /// One byte of the capture stream. <paramref name="fromTerminalMarker" /> and
    /// <paramref name="flaggedMarker" /> frame a peer's reply; the caller passes the pair its
    /// direction uses.
    /// </summary>
    public void Receive(byte value, byte fromTerminalMarker, byte flaggedMarker)
    {
        switch (_state)
        {
            case State.LeadIn:
                if (value == FrameLeadIn)
                    _state = State.Marker;
                break;
            case State.Marker:
                // A repeated lead-in keeps the marker state, so 1B 1B 13 still starts a frame; any
                // other byte that is not a marker restarts the search.
                if (value == fromTerminalMarker || value == flaggedMarker)
                    _state = State.MessageId;
                else if (value != FrameLeadIn)
                    _state = State.LeadIn;
                break;
            case State.MessageId:
                _messageId = value;
                _window.Clear();
                _window.Add(value);
                _state = State.Body;
                break;
            default:
                _window.Add(value);
                // Measurement waits for a full window rather than stopping at a plausible
                // checksum. Each capture therefore consumes 64 bytes, including any later frames
                // inside them, before the next lead-in is sought.
                if (_window.Count < LongestFrame)
                    break;
                // A full window is measured for the length its checksum closes at.
                Measure();
                _state = State.LeadIn;
                break;
        }
    }

    private enum State
    {
        LeadIn,
        Marker,
        MessageId,
        Body,
    }

    private void Measure()
    {
        // A window whose checksum closes at more than one length is ambiguous and teaches nothing.
        var Closed = new List<int>(2);
        // Each candidate length counts the id byte and both checksum bytes, so Length 4 checks the
        // first two bytes against a checksum stored at positions 2 and 3.
        for (var Length = ShortestFrame; Length <= _window.Count; Length++)
        {
            Span<byte> Frame = CollectionsMarshal.AsSpan(_window)[..Length];
            var Checksum = (ushort)(Frame[^2] | (Frame[^1] << 8));
            if (CommunityMaster.ComputeCrc(Frame[..^2]) != Checksum) continue;
            Closed.Add(Length);
            // The search stops at the second match, since the window is already ambiguous.
            if (Closed.Count > 1) return;
        }

        if (Closed.Count != 1)
            return;

        var Observed = Closed[0];
        // A learned length is final; later captures for that id are ignored.
        if (_learned.ContainsKey(_messageId))
            return;
        // A capture at a different length restarts the count at one, so the sequence 6, 6, 5, 6,
        // 6, 6 is learned only on the last capture.
        int Confirmations =
            _candidates.TryGetValue(_messageId, out (int Length, int Confirmations) Prior)
            && Prior.Length == Observed
                ? Prior.Confirmations + 1
                : 1;
        _candidates[_messageId] = (Observed, Confirmations);
        if (Confirmations >= ConfirmationsRequired)
            _learned[_messageId] = Observed;
    }
}
