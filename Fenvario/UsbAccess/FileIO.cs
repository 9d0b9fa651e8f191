/*
 * Declares kernel32's CreateFile along with constants for its access, sharing, creation and flag
 * arguments, so other code can open a device or file by path name.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace Fenvario.UsbAccess
{


    /// <summary>
    /// Summary description for FileIO.
    /// </summary>
    internal sealed class FileIO
    {

        internal const int FILE_ATTRIBUTE_NORMAL = 0X00000080;
        internal const int FILE_FLAG_DELETE_ON_CLOSE = 67108864;
        internal const int FILE_FLAG_OVERLAPPED = 0X40000000;
        internal const int FILE_FLAG_SEQUENTIAL_SCAN = 0X08000000;

        internal const int FILE_SHARE_DELETE = 4;
        internal const int FILE_SHARE_READ = 1;
        internal const int FILE_SHARE_WRITE = 2;

        internal const UInt32 GENERIC_READ = 0X80000000;
        internal const UInt32 GENERIC_WRITE = 0X40000000;

        internal const int INVALID_HANDLE_VALUE = -1;
        internal const int OPEN_EXISTING = 3;
        internal const int OPEN_ALWAYS = 4;

        /// <summary>
        /// Returns a SafeFileHandle, so the handle is closed when the wrapper is disposed or
        /// finalized; on failure the handle is invalid, and SetLastError lets
        /// Marshal.GetLastWin32Error report the cause.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Auto)]
        internal static extern SafeFileHandle CreateFile(
            string lpFileName,
            UInt32 dwDesiredAccess,
            Int32 dwShareMode,
            IntPtr lpSecurityAttributes,
            Int32 dwCreationDisposition,
            Int32 dwFlagsAndAttributes,
            Int32 hTemplateFile);



    }

}
