/*
 * Owns a TorrentMan and serves as its event sink, sending its log messages to the application log.
 * The constructor sets the HTTP seed parameters, raising the HTTP seed byte-rate threshold to
 * Int32.MaxValue when a nonzero Testing registry value is found. It then applies the current
 * AllowSeeding setting and subscribes to later changes. Dispose unsubscribes before disposing the
 * manager, so no seeding change reaches a disposed manager.
 */
using System;
using Brivonix.Torrent;
using Brivonix.Utils;

namespace Brivonix.Web
{
    internal class TorrentsState : ITorrentEvents, System.IDisposable
    {
        private TorrentMan manager_;

        public TorrentsState()
        {
            var p = new HttpSeedParams();
            p.fastStart = true;
            // 150 * 1024 = 153600 bytes per second.
            p.removeHttpBytesPerSec = 150 * 1024;

            // Any failure while reading the registry is logged and the default threshold is kept.
            try
            {
                if (IsTester())
                {
                    p.removeHttpBytesPerSec = Int32.MaxValue;
                    Brivonix.Utils.Log.Add("Web: Enabling permanent http seeds");
                }
            }
            catch (Exception e)
            {
                Brivonix.Utils.Log.Add("Web: Tester check failed: " + e.Message);
            }

            manager_ = new TorrentMan(this, p);
            manager_.EnableLogging(LogFlag.ToggleSectionTrue);
            ConfigureSeeding(this, DownloaderManager.AllowSeeding);
            DownloaderManager.AllowSeedingChanged += ConfigureSeeding;
        }

        public override void Log(string msg)
        {
            Brivonix.Utils.Log.Add(msg);
        }

        /// <summary>
        /// Called once from the constructor and then on each AllowSeedingChanged; passes 0 and 0
        /// when seeding is allowed, and 0 and 10240 when it is not.
        /// </summary>
        private void ConfigureSeeding(object sender, bool value)
        {
            if (value)
            {
                manager_.SetRateLimit(0, 0);
            }
            else
            {
                manager_.SetRateLimit(0, 10 * 1024);
            }
        }

        public Brivonix.Torrent.Torrent Add(string torrentFile, string contentDir, System.Uri requestUri, bool fastStart)
        {
            // A null requestUri is passed on as an empty string.
            string uri = "";
            if (requestUri != null)
            {
                uri = requestUri.ToString();
            }
            
            return manager_.AddTorrent(contentDir, torrentFile, uri, fastStart);
        }

        private void Pause()
        {
            manager_.Pause();
        }

        private void Resume()
        {
            manager_.Resume();
        }

        /// <summary>
        /// Looks under HKLM in the default view, then on a 64-bit OS in the other view (a 32-bit
        /// process tries the 64-bit view and vice versa), then under HKCU. Returns true only if
        /// Testing is a DWORD and nonzero.
        /// </summary>
        private static bool IsTester()
        {
	        string rootStr = @"SOFTWARE\Brivonix";
            string testingStr = @"Testing";
	        Microsoft.Win32.RegistryKey registry = Microsoft.Win32.RegistryKey.OpenBaseKey(
                    Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default).OpenSubKey(
                            rootStr, false);

            if (registry == null && Environment.Is64BitOperatingSystem)
            {
                Microsoft.Win32.RegistryView view = Microsoft.Win32.RegistryView.Registry64;
                if (Environment.Is64BitProcess)
                    view = Microsoft.Win32.RegistryView.Registry32;

                registry = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.LocalMachine, view).OpenSubKey(rootStr, false);
            }

            if (registry == null)
            {
                registry = Microsoft.Win32.RegistryKey.OpenBaseKey(
                        Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default).OpenSubKey(
                                rootStr, false);
            }

            if (registry == null) {
                return false;
            }

            object verObj = registry.GetValue(testingStr);
            if (verObj == null || registry.GetValueKind(testingStr) != Microsoft.Win32.RegistryValueKind.DWord) {
                return false;
            }
	        else 
            {
                return Convert.ToInt32(verObj.ToString()) != 0;
            }
        }


        public void Dispose()
        {
            DownloaderManager.AllowSeedingChanged -= ConfigureSeeding;
            manager_.Dispose();
        }
    }
}
