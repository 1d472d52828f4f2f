/*
 * Where the engine host stands in a cabinet's life, as a published snapshot reports it.
 */
namespace Dalvidex.WinUI;

/// <summary>
/// The run state a <see cref="CabinetSnapshot"/> carries.
/// </summary>
public enum CabinetRunState
{
    /// <summary>The host exists but its thread has not built a board yet.</summary>
    Starting,

    /// <summary>A board is built and stepping, but has not reached a playable state.</summary>
    Booting,

    /// <summary>Boot completed; the cabinet is paced to the wall clock.</summary>
    Running,

    /// <summary>No board is stepped; snapshots still publish.</summary>
    Paused,

    /// <summary>The engine ended without a restart.</summary>
    Stopped,

    /// <summary>The engine ended on an exception.</summary>
    Error,
}
