namespace Dalvidex.Editing;

/// <summary>How <see cref="KeyChordRules.Classify"/> sorts one key press while a shortcut is captured.</summary>
public enum KeyChordCaptureOutcome
{
    /// <summary>The chord is free and can be assigned.</summary>
    Accepted,

    /// <summary>A modifier alone: capture keeps listening for the key that completes the chord.</summary>
    Ignored,

    /// <summary>Esc: capture ends and the shortcut stays as it was.</summary>
    Cancelled,

    /// <summary>The chord is one of the editor's own shortcuts.</summary>
    Reserved,

    /// <summary>Another button already carries the chord.</summary>
    Conflict,
}
