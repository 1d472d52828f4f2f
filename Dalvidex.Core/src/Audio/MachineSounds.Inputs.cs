namespace Dalvidex.Core.Audio;

/// <summary>One driven frame, as the machine thread sees it.</summary>
/// <remarks>
///     The coin counters are running totals; the director voices only how far they rose
///     since the last frame, and reads a counter that falls as a new baseline.
/// </remarks>
/// <param name="Audible">The audio board is sampling this machine, so there is something to
/// hear it with. When this is false the director stays silent and takes the next audible
/// frame as a new baseline, so counters that rose unheard are not voiced afterwards.</param>
/// <param name="CoinsAccepted">Coins accepted so far.</param>
/// <param name="CoinsRefused">Coins refused so far.</param>
/// <param name="CoinsDispensed">Coins paid out so far.</param>
public readonly record struct MachineSoundInputs(bool Audible, long CoinsAccepted, long CoinsRefused, long CoinsDispensed);

/// <summary>Whether a reel is being driven this frame, and where it is.</summary>
/// <remarks>
///     Every reel is passed whether or not it is driven; only the driven reels' positions
///     are watched for movement.
/// </remarks>
public readonly record struct ReelSoundReading(int Position, bool Driven);
