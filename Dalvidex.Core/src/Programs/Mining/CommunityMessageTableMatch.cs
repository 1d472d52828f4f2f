namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// The community message table an image carries: the frame length of each message id.
/// </summary>
/// <param name="TableAddress">The unoffset address of the table.</param>
/// <param name="Lengths">
/// The frame length of message id 0 upward, counting the id, the address and both checksum bytes.
/// </param>
public sealed record CommunityMessageTableMatch(
    uint TableAddress,
    IReadOnlyList<int> Lengths)
{
    /// <summary>Message id to frame length, for every id the table covers.</summary>
    public IReadOnlyDictionary<byte, int> AsMap() =>
        Lengths.Select((length, id) => (Id: (byte)id, Length: length))
            .ToDictionary(entry => entry.Id, entry => entry.Length);
}
