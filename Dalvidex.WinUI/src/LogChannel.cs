/*
 * The detail channels the diagnostic log can switch on one by one. Each channel writes its own
 * daily file, named after the channel, under the log folder.
 */
namespace Dalvidex.WinUI;

/// <summary>
/// One switchable channel of the diagnostic log; LoggingSettings holds one flag per member.
/// </summary>
public enum LogChannel
{
    Autoplay,
    Game,
    Sound,
    CcTalk,
    Reels,
    Errors,
}
