/*
 * Checks key chords (a virtual-key code plus a modifier bit mask) captured for macro buttons, and
 * formats chords as text. Classify is the entry point. It decides whether a press keeps the dialog
 * listening, cancels it, hits the reserved table through IsReserved, or clashes with another
 * button through a caller-supplied lookup, for which FindConflict is a natural backing. Describe
 * and KeyName build the text shown in the dialog and on buttons.
 */
using Dalvidex.Layout;

namespace Dalvidex.Editing;

/// <summary>
/// Macro-button key chord validation, UI-independent so the per-button
/// assignment cannot collide with the editor's own shortcuts or with
/// other buttons' chords.
/// </summary>
public static class KeyChordRules
{
    /// <summary>
    /// Reserved (virtual key, modifier mask) pairs. Modifier bits: Ctrl=1,
    /// Alt=2, Shift=4, Win=8. Key names: ,=188 Z=90 Y=89 A=65 X=88
    /// C=67 V=86 D=68 G=71 M=77 N=78 O=79 P=80 Q=81 R=82 S=83 T=84 W=87,
    /// 0=48 [=219 ]=221, Delete=46 Left=37 Up=38 Right=39 Down=40, F1..F12=112..123.
    /// </summary>
    private static readonly (int Key, int Modifiers)[] Reserved =
    [
        (79, 1), (78, 1), (87, 1),
        (83, 1), (83, 5), (188, 1),
        (90, 1), (89, 1), (65, 1),
        (88, 1), (67, 1), (67, 5),
        (86, 1), (68, 1), (71, 5),
        (219, 1), (221, 1), (46, 0),
        (37, 0), (39, 0), (38, 0), (40, 0),
        (37, 4), (39, 4), (38, 4), (40, 4),
        (84, 1), (80, 1), (82, 1),
        (82, 5), (71, 1), (77, 1),
        (48, 1), (68, 5), (81, 5),
        (0x70, 0), (0x71, 0), (0x7A, 0), (0x72, 0), (0x73, 0), (0x74, 0),
        (0x75, 0), (0x76, 0), (0x77, 0), (0x78, 0), (0x7B, 0), (0x73, 2),
    ];

    /// <summary>True when the exact (key, modifiers) pair is reserved.</summary>
    public static bool IsReserved(int key, int modifiers)
    {
        // A linear scan that needs the whole mask to match: Ctrl+Shift+S (83, 5) is reserved, but
        // Ctrl+Alt+S (83, 3) is not, and neither is plain S (83, 0).
        foreach (var (reservedKey, reservedModifiers) in Reserved)
        {
            if (reservedKey == key && reservedModifiers == modifiers)
            {
                return true;
            }
        }
        return false;
    }

    /// <summary>The first other button already carrying the chord, else null:
    /// two buttons sharing a chord would race.</summary>
    public static LayoutElement? FindConflict(IEnumerable<LayoutElement> elements, string selfId, int key, int modifiers)
    {
        // A null or unmatched selfId excludes nothing, so every button in elements is checked.
        ArgumentNullException.ThrowIfNull(elements);
        foreach (var candidate in elements)
        {
            if (string.Equals(candidate.Id, selfId, StringComparison.Ordinal))
            {
                continue;
            }
            // Only buttons with a chord assigned count, and the first in enumeration order is
            // returned, even if several share the chord.
            if (candidate is ButtonElement { Key: { } chord } && chord.Key == key && chord.Modifiers == modifiers)
            {
                return candidate;
            }
        }
        return null;
    }

    /// <summary>Classify a captured chord in the order the dialog reports:
    /// a modifier-only press keeps listening, Esc cancels, reserved pairs and
    /// then conflicts (<paramref name="findConflict"/> returns the conflicting
    /// button's label, else null) are refused, anything else is accepted.</summary>
    public static KeyChordCaptureOutcome Classify(int key, int modifiers, Func<int, int, string?> findConflict, out KeyChord? chord, out string? conflictLabel)
    {
        ArgumentNullException.ThrowIfNull(findConflict);
        chord = null;
        conflictLabel = null;
        // A lone modifier press reports Ignored, so the dialog waits for the key that completes
        // the chord.
        if (VirtualKeys.IsModifier(key))
        {
            return KeyChordCaptureOutcome.Ignored;
        }
        // Esc is tested before the reserved table and ignores the modifier mask, so Esc with any
        // modifiers cancels and can never be assigned.
        if (key == 27)
        {
            return KeyChordCaptureOutcome.Cancelled;
        }
        // Reserved pairs are refused before findConflict runs, so the lookup is never called for
        // them.
        if (IsReserved(key, modifiers))
        {
            return KeyChordCaptureOutcome.Reserved;
        }
        // conflictLabel is set only here, so it is non-null only when the outcome is Conflict.
        conflictLabel = findConflict(key, modifiers);
        if (conflictLabel != null)
        {
            return KeyChordCaptureOutcome.Conflict;
        }
        // chord is non-null only on Accepted; every other outcome leaves it null.
        chord = new KeyChord(key, modifiers);
        return KeyChordCaptureOutcome.Accepted;
    }

    /// <summary>"Ctrl+O", "Shift+F5" - modifier names in bit order -
    /// or "(none)" when the chord is null (no trigger assigned).</summary>
    public static string Describe(KeyChord? chord) => chord is null ? "(none)" : Describe(chord.Key, chord.Modifiers);

    /// <summary>The same description from a raw key and modifier mask.</summary>
    public static string Describe(int key, int modifiers)
    {
        // The capacity of 5 covers the four modifier names plus the key name.
        var parts = new List<string>(5);
        // Names follow bit order whatever order the keys were pressed in: mask 5 with key 83 gives
        // "Ctrl+Shift+S". Bits above 8 are ignored.
        if ((modifiers & 1) != 0)
        {
            parts.Add("Ctrl");
        }
        if ((modifiers & 2) != 0)
        {
            parts.Add("Alt");
        }
        if ((modifiers & 4) != 0)
        {
            parts.Add("Shift");
        }
        if ((modifiers & 8) != 0)
        {
            parts.Add("Win");
        }
        // Codes KeyName does not know fall back to hex, for example 255 gives "key 0xFF", so every
        // chord still has a printable name.
        parts.Add(KeyName(key));
        return string.Join("+", parts);
    }

    /// <summary>A readable name for a raw virtual-key code: letters, digits,
    /// the numpad digits, F1..F24, and the named specials.</summary>
    public static string KeyName(int key) => key switch
    {
        >= 65 and <= 90 => ((char)key).ToString(),
        >= 48 and <= 57 => ((char)key).ToString(),
        >= 96 and <= 105 => "Num " + (char)('0' + (key - 96)),
        >= 112 and <= 135 => "F" + (key - 112 + 1),
        32 => "Space",
        13 => "Enter",
        9 => "Tab",
        8 => "Backspace",
        27 => "Esc",
        46 => "Delete",
        45 => "Insert",
        36 => "Home",
        35 => "End",
        33 => "Page Up",
        34 => "Page Down",
        37 => "Left",
        39 => "Right",
        38 => "Up",
        40 => "Down",
        188 => ",",
        219 => "[",
        221 => "]",
        192 => "`",
        _ => $"key 0x{key:X2}",
    };
}
