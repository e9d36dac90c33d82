/*
 * Static helpers for the installer UI built on Win32 P/Invoke: one formats a byte count as a
 * readable size string through shlwapi, the other produces the UAC shield icon as a WPF
 * BitmapSource. On Windows Vista and later the shield comes from Shell32's stock icon API, whose
 * native handle is converted and then released; older systems fall back to System.Drawing's shield
 * icon. The enums and struct mirror the native declarations, so their values and field order must
 * stay as they are.
 */
using System;
using System.Windows.Media.Imaging;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;
using System.Windows.Interop;
using System.Windows;
using System.Text;

namespace Brivonix.Install
{
    public static class Helpers
    {

        //
        // Win32 API bindings
        //
        [Flags]
        public enum SHGSI : uint
        {
            /// <summary>
            /// SHGSI_LARGEICON below is also zero, so both values contribute nothing when OR-ed
            /// into the flags; a large icon is what the call returns without SHGSI_SMALLICON.
            /// </summary>
            SHGSI_ICONLOCATION = 0,
            SHGSI_ICON = 0x000000100,
            SHGSI_SYSICONINDEX = 0x000004000,
            SHGSI_LINKOVERLAY = 0x000008000,
            SHGSI_SELECTED = 0x000010000,
            SHGSI_LARGEICON = 0x000000000,
            SHGSI_SMALLICON = 0x000000001,
            SHGSI_SHELLICONSIZE = 0x000000004
        }


        /// <summary>
        /// Values are passed straight to Shell32 and must match the native identifiers, so gaps in
        /// the numbering must not be filled or values renumbered.
        /// </summary>
        public enum SHSTOCKICONID : uint
        {
            SIID_DOCNOASSOC = 0,
            SIID_DOCASSOC = 1,
            SIID_APPLICATION = 2,
            SIID_FOLDER = 3,
            SIID_FOLDEROPEN = 4,
            SIID_DRIVE525 = 5,
            SIID_DRIVE35 = 6,
            SIID_DRIVEREMOVE = 7,
            SIID_DRIVEFIXED = 8,
            SIID_DRIVENET = 9,
            SIID_DRIVENETDISABLED = 10,
            SIID_DRIVECD = 11,
            SIID_DRIVERAM = 12,
            SIID_WORLD = 13,
            SIID_SERVER = 15,
            SIID_PRINTER = 16,
            SIID_MYNETWORK = 17,
            SIID_FIND = 22,
            SIID_HELP = 23,
            SIID_SHARE = 28,
            SIID_LINK = 29,
            SIID_SLOWFILE = 30,
            SIID_RECYCLER = 31,
            SIID_RECYCLERFULL = 32,
            SIID_MEDIACDAUDIO = 40,
            SIID_LOCK = 47,
            SIID_AUTOLIST = 49,
            SIID_PRINTERNET = 50,
            SIID_SERVERSHARE = 51,
            SIID_PRINTERFAX = 52,
            SIID_PRINTERFAXNET = 53,
            SIID_PRINTERFILE = 54,
            SIID_STACK = 55,
            SIID_MEDIASVCD = 56,
            SIID_STUFFEDFOLDER = 57,
            SIID_DRIVEUNKNOWN = 58,
            SIID_DRIVEDVD = 59,
            SIID_MEDIADVD = 60,
            SIID_MEDIADVDRAM = 61,
            SIID_MEDIADVDRW = 62,
            SIID_MEDIADVDR = 63,
            SIID_MEDIADVDROM = 64,
            SIID_MEDIACDAUDIOPLUS = 65,
            SIID_MEDIACDRW = 66,
            SIID_MEDIACDR = 67,
            SIID_MEDIACDBURN = 68,
            SIID_MEDIABLANKCD = 69,
            SIID_MEDIACDROM = 70,
            SIID_AUDIOFILES = 71,
            SIID_IMAGEFILES = 72,
            SIID_VIDEOFILES = 73,
            SIID_MIXEDFILES = 74,
            SIID_FOLDERBACK = 75,
            SIID_FOLDERFRONT = 76,
            SIID_SHIELD = 77,
            SIID_WARNING = 78,
            SIID_INFO = 79,
            SIID_ERROR = 80,
            SIID_KEY = 81,
            SIID_SOFTWARE = 82,
            SIID_RENAME = 83,
            SIID_DELETE = 84,
            SIID_MEDIAAUDIODVD = 85,
            SIID_MEDIAMOVIEDVD = 86,
            SIID_MEDIAENHANCEDCD = 87,
            SIID_MEDIAENHANCEDDVD = 88,
            SIID_MEDIAHDDVD = 89,
            SIID_MEDIABLURAY = 90,
            SIID_MEDIAVCD = 91,
            SIID_MEDIADVDPLUSR = 92,
            SIID_MEDIADVDPLUSRW = 93,
            SIID_DESKTOPPC = 94,
            SIID_MOBILEPC = 95,
            SIID_USERS = 96,
            SIID_MEDIASMARTMEDIA = 97,
            SIID_MEDIACOMPACTFLASH = 98,
            SIID_DEVICECELLPHONE = 99,
            SIID_DEVICECAMERA = 100,
            SIID_DEVICEVIDEOCAMERA = 101,
            SIID_DEVICEAUDIOPLAYER = 102,
            SIID_NETWORKCONNECT = 103,
            SIID_INTERNET = 104,
            SIID_ZIPFILE = 105,
            SIID_SETTINGS = 106,
            SIID_DRIVEHDDVD = 132,
            SIID_DRIVEBD = 133,
            SIID_MEDIAHDDVDROM = 134,
            SIID_MEDIAHDDVDR = 135,
            SIID_MEDIAHDDVDRAM = 136,
            SIID_MEDIABDROM = 137,
            SIID_MEDIABDR = 138,
            SIID_MEDIABDRE = 139,
            SIID_CLUSTEREDDRIVE = 140,
            SIID_MAX_ICONS = 175
        }

        /// <summary>
        /// Sequential Unicode layout mirrors the native structure; cbSize must hold the marshalled
        /// size before the call, and szPath is marshalled as a fixed buffer of MAX_PATH characters.
        /// </summary>
        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        public struct SHSTOCKICONINFO
        {
            public uint cbSize;
            public IntPtr hIcon;
            public Int32 iSysIconIndex;
            public Int32 iIcon;
            [MarshalAs(UnmanagedType.ByValTStr, SizeConst = MAX_PATH)]
            public string szPath;
        }
        private const int MAX_PATH = 260;

        /// <summary>
        /// Returns an HRESULT rather than setting the last error, which is why GetShieldIcon checks
        /// the return value.
        /// </summary>
        [DllImport("Shell32.dll", SetLastError = false)]
        static extern int SHGetStockIconInfo(SHSTOCKICONID siid, SHGSI uFlags, ref SHSTOCKICONINFO psii);

        [DllImport("user32.dll", SetLastError = true)]
        [return: MarshalAs(UnmanagedType.Bool)]
        static extern bool DestroyIcon(IntPtr hIcon);

        /// <summary>
        /// Writes the formatted size into the caller's buffer, whose capacity in characters is
        /// passed as bufferSize.
        /// </summary>
        [DllImport("shlwapi.dll",
                         CharSet = CharSet.Unicode)]
        static extern int StrFormatByteSizeW(long sz,
                 [MarshalAs(UnmanagedType.LPTStr)]
                 StringBuilder buffer,
                 int bufferSize);

        /// <summary>
        /// Formats a byte count with Windows size units, such as "1.00 KB" for 1024; the
        /// 100-character buffer capacity matches the size passed to the call.
        /// </summary>
        public static string SpacePresenter(long sz)
        {
            StringBuilder sb = new StringBuilder(100);
            Helpers.StrFormatByteSizeW(sz, sb, 100);
            return sb.ToString();
        }
        //
        // Get the stock shield icon for the current platform.
        //
        public static BitmapSource GetShieldIcon()
        {

            BitmapSource shieldIcon = null;
            // Major version 6 and above is where SHGetStockIconInfo exists, so older systems take
            // the else branch.
            if (Environment.OSVersion.Version.Major >= 6)
            {
                Helpers.SHSTOCKICONINFO info = new Helpers.SHSTOCKICONINFO();
                info.cbSize = (uint)Marshal.SizeOf(typeof(Helpers.SHSTOCKICONINFO));

                // Get the small icon for this system
                Marshal.ThrowExceptionForHR(Helpers.SHGetStockIconInfo(Helpers.SHSTOCKICONID.SIID_SHIELD, Helpers.SHGSI.SHGSI_ICON | Helpers.SHGSI.SHGSI_SMALLICON, ref info));

                // Create a BitmapSource out of the HIcon, and destroy the HIcon
                shieldIcon = Imaging.CreateBitmapSourceFromHIcon(info.hIcon, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
                // The handle belongs to the caller after the call, so it is released here, only
                // after the BitmapSource has been built from it.
                Helpers.DestroyIcon(info.hIcon);
            }
            else
            {
                // This icon comes from System.Drawing's shared system icons and is not destroyed
                // here.
                shieldIcon = Imaging.CreateBitmapSourceFromHIcon(System.Drawing.SystemIcons.Shield.Handle, System.Windows.Int32Rect.Empty, BitmapSizeOptions.FromEmptyOptions());
            }

            return shieldIcon;
        }
    }
}
