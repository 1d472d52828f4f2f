/*
 * Stands in as the link's master when the cabinet's own master is absent or stays silent. Each
 * Advance call adds emulated cycles and checks whether the declared master's port has ever sent
 * anything. Once the silence window has passed with nothing heard and there are seats to poll,
 * Seat creates one CommunityMaster per seat and attaches its own port to the bus. From then on
 * each Advance drives every seat's master, and their counters feed the totals and Describe's
 * summary text.
 */
namespace Dalvidex.Core.Devices;

/// <summary>
/// A master that supplies the one a dump does not have, or whose dumped master stays silent.
///
/// It watches the declared master's port. If that master puts nothing on the link for
/// <see cref="SilenceWindowMilliseconds"/> of emulated time, this one is seated: it attaches its own port to
/// the bus and polls each configured seat through its own <see cref="CommunityMaster"/>. A declared master
/// that has spoken keeps it from seating, and one that speaks after seating is recorded, because two
/// senders on one link interleave their traffic.
///
/// It is a default, not an assertion that this is what the cabinet had.
/// </summary>
public sealed class StandInMaster
{
    /// <summary>Emulated cycles in one millisecond.</summary>
    private const long CyclesPerMillisecond = 40000;

    /// <summary>How long the link must stay silent before a master is taken as absent.</summary>
    public const long SilenceWindowMilliseconds = 60_000;
    private readonly LinkBus _bus;
    private readonly LinkPort? _declaredMasterPort;

    private readonly IReadOnlyList<int> _seats;
    private readonly IReadOnlyDictionary<byte, int>? _replyLengths;

    /// <summary>
    /// Every seat's master sends through this one port, and all replies come back through it.
    /// </summary>
    private readonly LinkPort _port = new();
    private readonly List<CommunityMaster> _masters = [];

    private long _elapsedCycles;

    public StandInMaster(
        LinkBus bus,
        LinkPort? declaredMasterPort,
        IReadOnlyList<int> seats,
        IReadOnlyDictionary<byte, int>? replyLengths = null)
    {
        ArgumentNullException.ThrowIfNull(bus);
        ArgumentNullException.ThrowIfNull(seats);
        _bus = bus;
        _declaredMasterPort = declaredMasterPort;
        // The seats are copied, so later changes to the caller's list do not change which seats
        // are polled.
        _seats = [.. seats];
        _replyLengths = replyLengths;
    }

    /// <summary>
    /// A stand-in with no declared master to wait for. With seats it is seated at once and polls them.
    /// </summary>
    public static StandInMaster WithNoDeclaredMaster(LinkBus bus, IReadOnlyList<int> seats, IReadOnlyDictionary<byte, int>? replyLengths = null)
    {
        var standIn = new StandInMaster(bus, null, seats, replyLengths);
        // With no seats it is never seated, because Advance also refuses to seat when there are no
        // seats.
        if (seats.Count > 0) standIn.Seat();
        return standIn;
    }

    public bool DeclaresAMaster => _declaredMasterPort is not null;

    public bool Seated { get; private set; }
    public long SeatedAtMilliseconds { get; private set; } = -1;

    /// <summary>Whether the cabinet's own master has been heard at all. Watching does not by itself withhold
    /// anything; a master that has spoken is what stops this one seating.</summary>
    public bool DeclaredMasterHasSpoken { get; private set; }

    /// <summary>Whether it was heard once DALVIDEX's master had taken the link, which makes the run no evidence at
    /// all — two senders' traffic interleaves.</summary>
    public bool DeclaredMasterSpokeAfterSeating { get; private set; }

    public IReadOnlyList<int> Seats => _seats;

    /// <summary>Polls across every seat this master polls.</summary>
    public long PollCount => _masters.Sum(master => master.PollCount);

    /// <summary>Replies across every seat this master polls.</summary>
    public long ReplyCount => _masters.Sum(master => master.ReplyCount);

    /// <summary>Polls that were answered, across every seat this master polls.</summary>
    public long PollReplyCount => _masters.Sum(master => master.PollReplyCount);

    /// <summary>Bytes that went through this master's port.</summary>
    public long StationByteCount => _port.ReceivedCount;

    /// <summary>
    /// The fewest replies any one seat's master counted with a bad checksum; 0 when nothing is polled.
    /// </summary>
    public long BadChecksumFrameCount => _masters.Count == 0 ? 0 : _masters.Min(master => master.BadChecksumReplyCount);

    /// <summary>The fewest replies any one seat's master counted as misaddressed; 0 when nothing is polled.</summary>
    public long MisaddressedFrameCount => _masters.Count == 0 ? 0 : _masters.Min(master => master.MisaddressedReplyCount);

    /// <summary>
    /// Time only moves forward. Seating and polling both depend on the accumulated cycle count, so
    /// callers must pass the real cycles run since the last call.
    /// </summary>
    public void Advance(long cycles)
    {
        ArgumentOutOfRangeException.ThrowIfNegative(cycles);
        _elapsedCycles += cycles;

        // LifetimeSentCount is cumulative, so once the declared master has sent any byte, both
        // flags stay set on every later call.
        if (_declaredMasterPort is { LifetimeSentCount: > 0L } declaredMaster)
        {
            DeclaredMasterHasSpoken = true;
            // The declared master can only be heard after seating if it had sent nothing before,
            // because any earlier byte blocks seating.
            DeclaredMasterSpokeAfterSeating |= Seated;
        }

        if (!Seated)
        {
            // The declared master spoke, or the bus has not been watched long enough for "silent" to mean
            // anything, or there is no station here to talk to.
            if (DeclaredMasterHasSpoken
                || _elapsedCycles / CyclesPerMillisecond < SilenceWindowMilliseconds
                || _seats.Count == 0)
                return;
            Seat();
        }

        // Masters exist only after seating. On the call that seats, they receive the full cycle
        // count of that call.
        foreach (CommunityMaster master in _masters)
            master.Advance(cycles);
    }

    /// <summary>
    /// Picks one of three texts: not seated, seated with no declared master, or seated after the
    /// declared master stayed silent. The last of these drops the counts if the dumped master spoke
    /// later.
    /// </summary>
    public string Describe()
    {
        if (!Seated)
            return DeclaredMasterHasSpoken
                ? "the cabinet's own dumped master is driving the link"
                : "the cabinet's own dumped master is driving the link, and has not been watched long enough for anything else to be said";

        // The invariant culture makes seat numbers read the same whatever the host's locale.
        string seats = string.Join(", ", _seats.Select(seat => seat.ToString(System.Globalization.CultureInfo.InvariantCulture)));

        if (!DeclaresAMaster)
            return "THIS CABINET'S MASTER WAS NEVER DUMPED, so DALVIDEX's own master drives the bank " +
                   $"and polls seats {seats}; {PollReplyCount:N0} of {PollCount:N0} polls were " +
                   $"answered, and the stations put {StationByteCount:N0} byte(s) on the wire " +
                   $"({BadChecksumFrameCount:N0} frame(s) failed their checksum, {MisaddressedFrameCount:N0} were addressed to nobody we poll). " +
                   "It polls, frames and addresses, and runs no community game of its own";

        return "THE DUMPED MASTER IS NOT DRIVING THIS CABINET. " +
               $"It put nothing on its own link in {SilenceWindowMilliseconds:N0} ms, so DALVIDEX's own master " +
               $"was seated at {SeatedAtMilliseconds:N0} ms and polls seats {seats}" +
               (DeclaredMasterSpokeAfterSeating
                   ? ". The dumped master then spoke, so this run is not evidence about the machine"
                   : $"; {PollReplyCount:N0} of {PollCount:N0} polls were answered, and the stations " +
                     $"put {StationByteCount:N0} byte(s) on the wire " +
                     $"({BadChecksumFrameCount:N0} frame(s) failed their checksum, {MisaddressedFrameCount:N0} were addressed to nobody we poll)");
    }

    /// <summary>
    /// Callers reach this only while unseated, so masters are added once and the port is attached
    /// once.
    /// </summary>
    private void Seat()
    {
        Seated = true;
        SeatedAtMilliseconds = _elapsedCycles / CyclesPerMillisecond;

        foreach (int seat in _seats)
            _masters.Add(new CommunityMaster(value => _port.ReceiveByte(value, _elapsedCycles, 0), seat, _replyLengths));

        // One reply line, however many seats are polled: every master sees each byte.
        _port.ReceiveSink = value =>
        {
            // Each master decides for itself which replies belong to its seat, so a reply
            // addressed elsewhere is still offered to all of them.
            foreach (CommunityMaster master in _masters)
                master.ReceiveFromTerminal(value);
        };
        // The sink is set before attaching, so bytes delivered through the bus have somewhere to
        // go.
        _bus.Attach(_port);
    }
}
