namespace Dalvidex.Core.Programs.Mining;

/// <summary>
/// The coin values the image credits per coin-acceptor channel.
/// </summary>
/// <param name="TableAddress">The unoffset address of the image's coin-value table.</param>
/// <param name="Pence">
/// One value per ccTalk credit code, code 1 first; 0 for a channel that credits nothing.
/// </param>
public sealed record CoinChannelMatch(
    uint TableAddress,
    IReadOnlyList<int> Pence);
