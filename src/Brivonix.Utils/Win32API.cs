/*
 * Declares kernel32 functions in their Unicode forms with SetLastError, so
 * Marshal.GetLastWin32Error gives the cause after a failure.
 */
using System;
using System.Runtime.InteropServices;
namespace Brivonix.Utils {
    /// <summary>
    /// kernel32 imports used by FileSystem.
    /// </summary>
    public static class Win32API {
        /// <summary>
        /// Free bytes are free clusters × sectors per cluster × bytes per sector, e.g. 1000 × 8 ×
        /// 512 = 4,096,000.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetDiskFreeSpaceW", SetLastError = true)]
        public static extern bool GetDiskFreeSpace(string lpRootPathName, out UInt32 lpSectorsPerCluster,
                                                   out UInt32 lpBytesPerSector, out UInt32 lpNumberOfFreeClusters,
                                                   out UInt32 lpTotalNumberOfClusters);
        /// <summary>
        /// Returns the low 32 bits of the size; the high 32 bits come back in lpFileSizeHigh.
        /// </summary>
        [DllImport("kernel32.dll", CharSet = CharSet.Unicode, EntryPoint = "GetCompressedFileSizeW", SetLastError = true)]
        public static extern UInt32 GetCompressedFileSizeAPI(string lpFileName, out UInt32 lpFileSizeHigh);
        [DllImport("kernel32.dll", SetLastError = true)]
        public static extern bool GetFileSizeEx(IntPtr hFile, out long lpFileSize);
    }
}
