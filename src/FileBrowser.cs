/*
 * Shows the standard Windows open-file dialog, filtered to PNG and JPEG images, and returns the
 * chosen path. PickImage delegates to Win32Open, which fills an unmanaged UTF-16 buffer through
 * GetOpenFileNameW and frees that buffer on every exit path.
 */
using System;
using System.Runtime.InteropServices;

namespace NewLabyrinth
{
    public static class FileBrowser
    {
        [DllImport("comdlg32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
        static extern bool GetOpenFileNameW(ref OpenFileName ofn);

        /// <summary>
        /// Gives the dialog an owner window so it opens in front of the active window.
        /// </summary>
        [DllImport("user32.dll")]
        static extern IntPtr GetActiveWindow();

        // Returns null on cancel.
        public static string PickImage(string title)
        {
            return Win32Open(title);
        }

        static string Win32Open(string title)
        {
            // Counted in characters; the allocation doubles it because each UTF-16 character takes
            // two bytes.
            const int bufSize = 4096;
            IntPtr buf = Marshal.AllocHGlobal(bufSize * 2);
            try
            {
                // Zeroes the buffer so the dialog starts without a preselected file name.
                Marshal.Copy(new byte[bufSize * 2], 0, buf, bufSize * 2);
                // The filter separates each description and its pattern with a null character and
                // ends the list with a double null, as the Win32 API expects. nMaxFile is given in
                // characters.
                var ofn = new OpenFileName
                {
                    lStructSize = Marshal.SizeOf<OpenFileName>(),
                    hwndOwner = GetActiveWindow(),
                    lpstrFilter = "Images (*.png;*.jpg;*.jpeg)\0*.png;*.jpg;*.jpeg\0All files\0*.*\0\0",
                    nFilterIndex = 1,
                    lpstrFile = buf,
                    nMaxFile = bufSize,
                    lpstrTitle = title,
                    Flags = 0x00000008 | 0x00001000 | 0x00000800 | 0x00080000
                };
                // GetOpenFileNameW returns false both on cancel and on error, so either case gives
                // null.
                if (!GetOpenFileNameW(ref ofn)) return null;
                // Reads the path up to its first null character.
                return Marshal.PtrToStringUni(buf);
            }
            finally { Marshal.FreeHGlobal(buf); }
        }

        /// <summary>
        /// Sequential Unicode layout mirrors the native OPENFILENAMEW structure field for field,
        /// and lStructSize reports its marshalled size to the API.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct OpenFileName
        {
            public int lStructSize;
            public IntPtr hwndOwner;
            public IntPtr hInstance;
            public string lpstrFilter;
            public string lpstrCustomFilter;
            public int nMaxCustFilter;
            public int nFilterIndex;
            public IntPtr lpstrFile;
            public int nMaxFile;
            public string lpstrFileTitle;
            public int nMaxFileTitle;
            public string lpstrInitialDir;
            public string lpstrTitle;
            public int Flags;
            public short nFileOffset;
            public short nFileExtension;
            public string lpstrDefExt;
            public IntPtr lCustData;
            public IntPtr lpfnHook;
            public string lpTemplateName;
            public IntPtr pvReserved;
            public int dwReserved;
            public int FlagsEx;
        }
    }
}
