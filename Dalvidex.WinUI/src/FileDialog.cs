/*
 * Shows the Win32 common open and save dialogs through COM interop and returns the chosen
 * file-system path, or null when the user cancels. Both public methods follow the same sequence:
 * create the dialog object, copy the caller's filter pairs into a native FilterSpec array, set the
 * title and any save-specific defaults, point the dialog at an existing starting folder, then show
 * it modally over the owner window and read back the result item. Every COM object obtained along
 * the way is released in a finally block, so a throw from Show or GetResult still frees it.
 */
using System.Runtime.InteropServices;

namespace Dalvidex.WinUI;

/// <summary>
/// Native Windows file dialogs for unpackaged WinUI windows, using the common Win32
/// IFileDialog directly.
/// </summary>
internal static partial class FileDialog
{
    /// <summary>
    /// HRESULT that Show returns when the dialog is closed without a choice; ShowAndGetPath turns
    /// it into a null result instead of an exception.
    /// </summary>
    private const int ErrorCancelled = unchecked((int)0x800704C7);
    /// <summary>
    /// Display-name form passed to GetDisplayName so the result item comes back as a plain
    /// file-system path string.
    /// </summary>
    private const uint SigdnFileSystemPath = 0x80058000;

    /// <summary>
    /// PreserveSig = false makes a failing HRESULT surface as a thrown exception, which
    /// ApplyInitialFolder catches as COMException.
    /// </summary>
    [DllImport("shell32.dll", CharSet = CharSet.Unicode, PreserveSig = false)]
    private static extern void SHCreateItemFromParsingName(
        [MarshalAs(UnmanagedType.LPWStr)] string path,
        nint bindContext,
        [MarshalAs(UnmanagedType.LPStruct)] Guid interfaceId,
        out IShellItem item);

    /// <param name="filters">Pairs of (display name, ";"-separated extension list).</param>
    /// <returns>The chosen path, or null if the user cancelled.</returns>
    public static string? PickSingleFile(nint ownerHandle, string? initialFolder,
        (string Name, string Spec)[]? filters, string title)
    {
        IFileOpenDialog dialog = (IFileOpenDialog)new FileOpenDialogRcw();

        try
        {
            // A null or empty array skips SetFileTypes entirely; otherwise each pair such as
            // ("Text", "*.txt;*.log") becomes one entry in the type drop-down.
            if (filters is { Length: > 0 })
            {
                FilterSpec[] specs = new FilterSpec[filters.Length];

                // The value tuples are copied into sequential structs because generic tuple types
                // cannot be marshalled to native code.
                for (int i = 0; i < filters.Length; i++)
                    specs[i] = new FilterSpec { Name = filters[i].Name, Spec = filters[i].Spec };

                dialog.SetFileTypes((uint)specs.Length, specs);
            }

            dialog.SetTitle(title);
            ApplyInitialFolder(dialog, initialFolder);
            // Blocks until the dialog closes.
            return ShowAndGetPath(dialog, ownerHandle);
        }
        finally
        {
            // Runs on every path, including cancel and exceptions, so the native dialog is
            // released deterministically rather than left for the finalizer.
            Marshal.ReleaseComObject(dialog);
        }
    }

    /// <summary>
    /// Opens the native "Save As" dialog, which asks for overwrite confirmation itself.
    /// </summary>
    /// <returns>The chosen path, or null if the user cancelled.</returns>
    public static string? PickSaveFile(nint ownerHandle, string? initialFolder,
        string suggestedName, (string Name, string Spec)[]? filters,
        string defaultExtension, string title)
    {
        IFileSaveDialog dialog = (IFileSaveDialog)new FileSaveDialogRcw();

        try
        {
            if (filters is { Length: > 0 })
            {
                FilterSpec[] specs = new FilterSpec[filters.Length];

                for (int i = 0; i < filters.Length; i++)
                    specs[i] = new FilterSpec { Name = filters[i].Name, Spec = filters[i].Spec };

                dialog.SetFileTypes((uint)specs.Length, specs);
            }

            dialog.SetTitle(title);
            // SetFileName pre-fills the name box; SetDefaultExtension appends the extension when
            // the typed name has none, so "report" with "txt" is saved as "report.txt".
            dialog.SetFileName(suggestedName);
            dialog.SetDefaultExtension(defaultExtension);
            ApplyInitialFolder(dialog, initialFolder);
            return ShowAndGetPath(dialog, ownerHandle);
        }
        finally
        {
            Marshal.ReleaseComObject(dialog);
        }
    }

    private static void ApplyInitialFolder(IFileDialog dialog, string? folder)
    {
        // Blank or nonexistent folders are ignored up front, leaving the dialog on its own default
        // location.
        if (string.IsNullOrWhiteSpace(folder) || !Directory.Exists(folder))
            return;

        try
        {
            // SetFolder only accepts an IShellItem, so the path is parsed into one first.
            SHCreateItemFromParsingName(folder, nint.Zero, typeof(IShellItem).GUID, out IShellItem item);

            try
            {
                dialog.SetFolder(item);
            }
            finally
            {
                Marshal.ReleaseComObject(item);
            }
        }
        catch (COMException)
        {
            // A folder we can't resolve just falls back to the dialog's own default.
        }
    }

    private static string? ShowAndGetPath(IFileDialog dialog, nint ownerHandle)
    {
        // Show is declared PreserveSig, so cancellation arrives as a return code rather than an
        // exception; the call is modal over ownerHandle.
        int hr = dialog.Show(ownerHandle);

        if (hr == ErrorCancelled)
            return null;

        // With cancel filtered out, any other non-zero code is rethrown as an exception.
        if (hr != 0)
            Marshal.ThrowExceptionForHR(hr);

        dialog.GetResult(out IShellItem item);

        try
        {
            // The shell allocates the returned string buffer and the caller owns it, which is why
            // it is freed below even if the conversion throws.
            item.GetDisplayName(SigdnFileSystemPath, out nint display);

            try
            {
                return Marshal.PtrToStringUni(display);
            }
            finally
            {
                Marshal.FreeCoTaskMem(display);
            }
        }
        finally
        {
            Marshal.ReleaseComObject(item);
        }
    }

    /// <summary>
    /// Sequential Unicode layout mirrors the native pair of two wide-string pointers that
    /// SetFileTypes expects per filter.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct FilterSpec
    {
        [MarshalAs(UnmanagedType.LPWStr)] public string Name;
        [MarshalAs(UnmanagedType.LPWStr)] public string Spec;
    }

    /// <summary>
    /// COM calls dispatch by vtable slot, not by name, so these methods must stay in native
    /// declaration order; inserting, removing or reordering one shifts every later call.
    /// </summary>
    [ComImport]
    [Guid("42f85136-db7e-439c-85f1-e4075d135fc8")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileDialog
    {
        [PreserveSig]
        int Show(nint owner);

        void SetFileTypes(uint count, [MarshalAs(UnmanagedType.LPArray)] FilterSpec[] filters);
        void SetFileTypeIndex(uint index);
        void GetFileTypeIndex(out uint index);
        void Advise(nint events, out uint cookie);
        void Unadvise(uint cookie);
        void SetOptions(uint options);
        void GetOptions(out uint options);
        void SetDefaultFolder(IShellItem folder);
        void SetFolder(IShellItem folder);
        void GetFolder(out IShellItem folder);
        void GetCurrentSelection(out IShellItem item);
        void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
        void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
        void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
        void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
        void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
        void GetResult(out IShellItem item);
        void AddPlace(IShellItem item, int alignment);
        void SetDefaultExtension([MarshalAs(UnmanagedType.LPWStr)] string extension);
    }

    /// <summary>
    /// Same slot-order rule as IFileDialog: only GetDisplayName is called, but the earlier members
    /// hold its position.
    /// </summary>
    [ComImport]
    [Guid("43826d1e-e718-42ee-bc55-a1e261c37bfe")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IShellItem
    {
        void BindToHandler(nint bindContext, [In] ref Guid handler, [In] ref Guid interfaceId, out nint result);
        void GetParent(out IShellItem parent);
        void GetDisplayName(uint form, out nint name);
        void GetAttributes(uint mask, out uint attributes);
        void Compare(IShellItem other, uint hint, out int order);
    }
}
