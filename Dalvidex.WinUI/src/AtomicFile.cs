/*
 * Replaces a file's contents in one step: the text goes to a temporary file beside the target,
 * which is then moved over it. A crash or full disk part-way through leaves the old file whole
 * instead of a truncated one; the temporary file is removed when the write fails.
 */
using System.Text;

namespace Dalvidex.WinUI;

/// <summary>
/// Whole-file writes that never leave a half-written target behind.
/// </summary>
internal static class AtomicFile
{
    public static void WriteAllText(string path, string text)
    {
        string full = Path.GetFullPath(path);
        string directory = Path.GetDirectoryName(full)!;
        Directory.CreateDirectory(directory);
        // Same folder, so the move is a rename on one volume.
        string temporary = Path.Combine(directory, "." + Path.GetFileName(full) + "." + Guid.NewGuid().ToString("N") + ".tmp");
        try
        {
            File.WriteAllText(temporary, text, new UTF8Encoding(encoderShouldEmitUTF8Identifier: false));
            File.Move(temporary, full, overwrite: true);
        }
        catch
        {
            try { File.Delete(temporary); }
            catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
            throw;
        }
    }
}
