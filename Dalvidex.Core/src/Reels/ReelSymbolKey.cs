/*
 * Builds and recognises qualified symbol references that join program, bank and name with a slash.
 */
using System;

namespace Dalvidex.Core.Reels;

/// <summary>The qualified form a symbol is named by: program, bank and name.</summary>
/// <remarks>
/// Symbol names are unique only within a program's bank, so a reference that named one alone
/// could collide across programs.
/// </remarks>
public static class ReelSymbolKey
{
    /// <summary>The separator between the program, the bank, and the name.</summary>
    public const char Separator = '/';

    /// <summary>Qualifies a symbol by its program, bank and name.</summary>
    public static string For(string program, string bank, string name)
    {
        // Each part must be non-blank, so a key never has an empty segment; for example,
        // For("base", "reel1", "seven") gives "base/reel1/seven".
        ArgumentException.ThrowIfNullOrWhiteSpace(program);
        ArgumentException.ThrowIfNullOrWhiteSpace(bank);
        ArgumentException.ThrowIfNullOrWhiteSpace(name);

        return $"{program}{Separator}{bank}{Separator}{name}";
    }

    /// <summary>Whether a reference is qualified.</summary>
    public static bool IsSymbolKey(string? key) => key is not null && key.Contains(Separator);
}
