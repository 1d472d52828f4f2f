/*
 * The COM classes and interfaces of the shell's common file dialogs that FileDialog creates: the
 * FileOpenDialog and FileSaveDialog coclasses and their IFileOpenDialog and IFileSaveDialog
 * interfaces. Both interfaces derive from IFileDialog; every member FileDialog calls belongs to
 * IFileDialog, so each derived interface declares none of its own, and calls made through it
 * dispatch through IFileDialog's vtable.
 */
using System.Runtime.InteropServices;

namespace Dalvidex.WinUI;

internal static partial class FileDialog
{
    /// <summary>CLSID_FileOpenDialog; creating it gives the shell's Open dialog.</summary>
    [ComImport]
    [Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
    [ClassInterface(ClassInterfaceType.None)]
    private class FileOpenDialogRcw
    {
    }

    /// <summary>CLSID_FileSaveDialog; creating it gives the shell's Save As dialog.</summary>
    [ComImport]
    [Guid("C0B4E2F3-BA21-4773-8DBA-335EC946EB8B")]
    [ClassInterface(ClassInterfaceType.None)]
    private class FileSaveDialogRcw
    {
    }

    /// <summary>
    /// IID_IFileOpenDialog. Its own GetResults and GetSelectedItems follow IFileDialog's slots and
    /// are not called, so they are not declared.
    /// </summary>
    [ComImport]
    [Guid("d57c7288-d4ad-4768-be02-9d969532d960")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileOpenDialog : IFileDialog
    {
    }

    /// <summary>
    /// IID_IFileSaveDialog. Its own members (SetSaveAsItem, SetProperties...) follow IFileDialog's
    /// slots and are not called, so they are not declared.
    /// </summary>
    [ComImport]
    [Guid("84bccd23-5fde-4cdb-aea4-af64b83d78ab")]
    [InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IFileSaveDialog : IFileDialog
    {
    }
}
