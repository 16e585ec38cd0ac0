/*
 * Shows a folder picker and returns the chosen file-system path, or null. Zeigen tries Modern,
 * which creates the shell file-open dialog through COM, switches it to folder picking, preselects
 * an existing start folder, and reads the result as a file-system path. Any exception there is
 * logged, and the WinForms FolderBrowserDialog opens instead. The COM interfaces bind by
 * declaration order, so their method lists define the call slots.
 */
using System;
using System.Runtime.InteropServices;
using System.Windows.Forms;

namespace Sky
{
    // Ordnerauswahl im Explorer-Stil (IFileDialog mit FOS_PICKFOLDERS) statt des
    // altertümlichen Baumdialogs.
    public static class OrdnerDialog
    {
        /// <summary>
        /// Declaration order fixes each method's slot, so methods above a called one must not be
        /// reordered or removed. Show keeps PreserveSig, so a cancel comes back as an HRESULT
        /// instead of an exception.
        /// </summary>
        [ComImport, Guid("42f85136-db7e-439c-85f1-e4075d135fc8"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IFileDialog
        {
            [PreserveSig] int Show(IntPtr parent);
            void SetFileTypes(uint c, IntPtr f);
            void SetFileTypeIndex(uint i);
            void GetFileTypeIndex(out uint i);
            void Advise(IntPtr e, out uint cookie);
            void Unadvise(uint cookie);
            void SetOptions(uint fos);
            void GetOptions(out uint fos);
            void SetDefaultFolder(IShellItem si);
            void SetFolder(IShellItem si);
            void GetFolder(out IShellItem si);
            void GetCurrentSelection(out IShellItem si);
            void SetFileName([MarshalAs(UnmanagedType.LPWStr)] string name);
            void GetFileName([MarshalAs(UnmanagedType.LPWStr)] out string name);
            void SetTitle([MarshalAs(UnmanagedType.LPWStr)] string title);
            void SetOkButtonLabel([MarshalAs(UnmanagedType.LPWStr)] string text);
            void SetFileNameLabel([MarshalAs(UnmanagedType.LPWStr)] string label);
            void GetResult(out IShellItem si);
        }

        /// <summary>
        /// Only GetDisplayName is called; the methods before it keep its slot position.
        /// </summary>
        [ComImport, Guid("43826D1E-E718-42EE-BC55-A1E261C37BFE"),
         InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
        private interface IShellItem
        {
            void BindToHandler(IntPtr pbc, ref Guid bhid, ref Guid riid, out IntPtr ppv);
            void GetParent(out IShellItem si);
            void GetDisplayName(uint sigdn, out IntPtr name);
            void GetAttributes(uint mask, out uint attribs);
            void Compare(IShellItem other, uint hint, out int order);
        }

        /// <summary>
        /// Creating this class creates the COM object for its class id, and the cast in Modern
        /// queries it for IFileDialog.
        /// </summary>
        [ComImport, Guid("DC1C5A9C-E88A-4DDE-A5A1-60F82A20AEF7")]
        private class FileOpenDialogKlasse { }

        /// <summary>
        /// Returns an HRESULT, zero on success, plus the shell item for the parsed path.
        /// </summary>
        [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
        private static extern int SHCreateItemFromParsingName(
            string pfad, IntPtr pbc, [In] ref Guid riid,
            [MarshalAs(UnmanagedType.Interface)] out IShellItem item);

        /// <summary>
        /// Option bits added to the dialog's existing options: pick folders, accept only
        /// file-system items, and require the path to exist.
        /// </summary>
        private const uint FOS_PICKFOLDERS = 0x20;
        private const uint FOS_FORCEFILESYSTEM = 0x40;
        private const uint FOS_PATHMUSTEXIST = 0x800;
        /// <summary>
        /// Display-name form that asks GetDisplayName for a full file-system path.
        /// </summary>
        private const uint SIGDN_FILESYSPATH = 0x80058000;
        /// <summary>
        /// HRESULT that Show returns when the user cancels.
        /// </summary>
        private const int ERROR_CANCELLED = unchecked((int)0x800704C7);

        // Gibt den gewählten Ordnerpfad zurück, null bei Abbruch. Scheitert der moderne
        // Dialog, springt der alte FolderBrowserDialog ein.
        public static string Zeigen(IntPtr besitzer, string titel, string start)
        {
            // A cancel in Modern returns null without throwing, so the fallback opens only on
            // errors.
            try { return Modern(besitzer, titel, start); }
            catch (Exception e)
            {
                Log.Schreiben("Ordnerdialog: " + e.Message);
                using (FolderBrowserDialog alt = new FolderBrowserDialog())
                {
                    alt.Description = titel;
                    // A null start becomes an empty path.
                    alt.SelectedPath = start ?? "";
                    return alt.ShowDialog() == DialogResult.OK ? alt.SelectedPath : null;
                }
            }
        }

        private static string Modern(IntPtr besitzer, string titel, string start)
        {
            IFileDialog dlg = (IFileDialog)new FileOpenDialogKlasse();
            // The outer finally releases the dialog's COM reference on every exit, including
            // cancel and errors.
            try
            {
                uint fos;
                dlg.GetOptions(out fos);
                dlg.SetOptions(fos | FOS_PICKFOLDERS | FOS_FORCEFILESYSTEM | FOS_PATHMUSTEXIST);
                dlg.SetTitle(titel);
                // The start folder is preselected only if it exists; a failed lookup leaves the
                // dialog at its default location.
                if (!string.IsNullOrEmpty(start) && System.IO.Directory.Exists(start))
                {
                    Guid iid = typeof(IShellItem).GUID;
                    IShellItem ort;
                    if (SHCreateItemFromParsingName(start, IntPtr.Zero, ref iid, out ort) == 0 && ort != null)
                        dlg.SetFolder(ort);
                }
                int erg = dlg.Show(besitzer);
                if (erg == ERROR_CANCELLED) return null;
                // Other non-zero results become exceptions, which Zeigen catches to show the
                // fallback dialog.
                if (erg != 0) Marshal.ThrowExceptionForHR(erg);

                IShellItem wahl;
                dlg.GetResult(out wahl);
                IntPtr namePtr;
                wahl.GetDisplayName(SIGDN_FILESYSPATH, out namePtr);
                // The name buffer comes from COM memory and is freed after it is copied into a
                // managed string, even if the copy throws.
                try { return Marshal.PtrToStringUni(namePtr); }
                finally { Marshal.FreeCoTaskMem(namePtr); }
            }
            finally { Marshal.ReleaseComObject(dlg); }
        }
    }
}
