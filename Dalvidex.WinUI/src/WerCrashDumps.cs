/*
 * Arms Windows Error Reporting's local dumps for this executable, so a hard native crash that no
 * managed handler outlives still leaves a minidump. Register writes the per-program LocalDumps key
 * under the current user (DumpFolder, DumpCount, DumpType), pointing at a dumps folder under the
 * data directory. A registry that refuses the write leaves WER's own defaults in place.
 */
using Microsoft.Win32;

namespace Dalvidex.WinUI;

/// <summary>
/// The WER LocalDumps registration for the running executable.
/// </summary>
internal static class WerCrashDumps
{
    private const string LocalDumpsKey = @"Software\Microsoft\Windows\Windows Error Reporting\LocalDumps";

    /// <summary>The newest dumps WER keeps before it deletes the oldest.</summary>
    private const int DumpCount = 5;

    /// <summary>DumpType 1 is a minidump; 2 would be a full dump of the whole process.</summary>
    private const int MiniDump = 1;

    /// <summary>Where the dumps go, created on first use.</summary>
    public static string DumpsDirectory
    {
        get
        {
            string path = Path.Combine(DalvidexStorage.DataDirectory, "dumps");
            Directory.CreateDirectory(path);
            return path;
        }
    }

    public static void Register()
    {
        try
        {
            string? exe = Path.GetFileName(Environment.ProcessPath);
            if (string.IsNullOrEmpty(exe))
                return;
            using RegistryKey key = Registry.CurrentUser.CreateSubKey(LocalDumpsKey + @"\" + exe);
            key.SetValue("DumpFolder", DumpsDirectory, RegistryValueKind.ExpandString);
            key.SetValue("DumpCount", DumpCount, RegistryValueKind.DWord);
            key.SetValue("DumpType", MiniDump, RegistryValueKind.DWord);
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException
            or System.Security.SecurityException or PlatformNotSupportedException)
        {
            // Without the key WER still reports the crash; only the local dump is lost.
        }
    }
}
