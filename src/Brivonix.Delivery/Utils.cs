/*
 * Finds the installed runtime folder and the executables and assemblies inside it. It also reads
 * and writes registry values under a Software subkey for each app name, where the empty name means
 * the shared parent key. Reads go from GetRegistryValue, which builds the key path, to the typed
 * GetRegistryValueFull, which picks one or two registry views and calls the private overload that
 * searches HKCU before HKLM. Writes go through GetAppRegistryKey, which prefers HKLM and falls
 * back to HKCU, so a value written and then read back can come from different hives. The flag
 * helpers treat a missing value as zero and therefore false.
 */
using Brivonix;
using Brivonix.Delivery;
using System;
using System.Runtime.InteropServices;
using System.Reflection;
using System.Text;
using System.Windows;
using System.IO;
using System.Collections.Generic;
using System.ServiceProcess;
using Microsoft.Win32;

namespace Brivonix.Delivery
{
    public static class Utils
    {
        /// <summary>
        /// Formats a byte count into a readable size string written into buffer; bufferSize is the
        /// buffer capacity in characters, matched by SpacePresenter.
        /// </summary>
        [DllImport("shlwapi.dll", CharSet = CharSet.Unicode)]
        private static extern int StrFormatByteSizeW(long sz, [MarshalAs(UnmanagedType.LPTStr)] StringBuilder buffer, int bufferSize);

        // This ideally needs moving to a better place, but doesn't really fit anywhere else.
        // Not going to create a whole project for this.

        private static string resourcePath_ = InitResourcePath();
        /// <summary>
        /// The value is computed once, when the class is first initialised, so later registry or
        /// layout changes are not seen until the process restarts. If InitResourcePath throws,
        /// every member of Utils fails with a type initialization error.
        /// </summary>
        public static String ResourcePath
        {
            get
            {
                return resourcePath_;
            }
        }

        private static String InitResourcePath()
        {
            // Reads InstallPath from the Runtime key in HKLM only, using the 64-bit view (OSArch),
            // so a 32-bit process on a 64-bit OS still sees the 64-bit entry.
            string path = GetRegistryValue<string>("Runtime", "InstallPath", RegistryOptions.MachineOnly, RegistryUsed.OSArch);
            if (String.IsNullOrEmpty(path))
            {
                Assembly thisAssembly = Assembly.GetExecutingAssembly();
                // With no registry entry, the folder is inferred from where this assembly was
                // loaded, which only works outside the GAC.
                if (!thisAssembly.GlobalAssemblyCache)
                {
                    Assembly entryAssembly = Assembly.GetEntryAssembly();
                    // An MSIL entry assembly means the files sit directly in the resource folder.
                    // Otherwise, including when there is no managed entry assembly, this assembly
                    // is taken to sit one level down; for example, C:\App\x64\lib.dll gives
                    // C:\App.
                    if (entryAssembly != null && entryAssembly.GetName().ProcessorArchitecture == ProcessorArchitecture.MSIL)
                        path = Path.GetDirectoryName(thisAssembly.Location);
                    else
                        path = new FileInfo(thisAssembly.Location).Directory.Parent.FullName;
                }
                else
                    throw new ArgumentException("No reg key for DDRuntime, but dlls in GAC");
            }
            return path;
        }

        /// <summary>
        /// Returns a full path or null. For "tool.exe" in a 64-bit process it tries
        /// &lt;ResourcePath&gt;\tool.exe, then &lt;ResourcePath&gt;\x64\tool.exe; a 32-bit process
        /// tries x86 instead. AssemblyResolver also uses it to find DLLs.
        /// </summary>
        public static String ExeLocation(String exeName)
        {
            string path = ResourcePath;
            string exePath = Path.Combine(path, exeName);
            if (File.Exists(exePath))
                return exePath;

            string platformSpecificPath = "";
            if (System.Environment.Is64BitProcess)
            {
                platformSpecificPath = Path.Combine(path, "x64", exeName);
            }
            else
            {
                platformSpecificPath = Path.Combine(path, "x86", exeName);
            }
            if (File.Exists(platformSpecificPath))
                return platformSpecificPath;

            return null;
        }

        /// <summary>
        /// Matches the AppDomain.AssemblyResolve handler signature. It searches the resource folder
        /// for the requested assembly and returns null when nothing loads, leaving resolution to
        /// other handlers or the default failure.
        /// </summary>
        public static Assembly AssemblyResolver(object sender, ResolveEventArgs e)
        {
            AssemblyName name = new AssemblyName(e.Name);
            List<string> files = new List<string>();
            files.Add(name.Name + ".dll");
            // For a name such as "Foo, Culture=fr-FR" the candidates are Foo.dll, fr-FR\Foo.dll
            // and Foo.exe, tried in that order.
            if (name.CultureInfo != null)
                files.Add(Path.Combine(name.CultureInfo.Name, name.Name) + ".dll");
            files.Add(name.Name + ".exe");
            foreach (string file in files)
            {
                string fullPath = ExeLocation(file);
                if (!string.IsNullOrEmpty(fullPath))
                {
                    // A load failure on one candidate is swallowed so that the next file name is
                    // still tried.
                    try
                    {
                        return Assembly.LoadFrom(fullPath);
                    }
                    catch (Exception)
                    {
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Selects which hives a lookup or write touches; All means both, and the order is fixed by
        /// the method that uses it.
        /// </summary>
        public enum RegistryOptions
        {
            MachineOnly = 0,
            UserOnly = 1,
            All = 2,
        };
        /// <summary>
        /// Selects registry views: OSArch forces the 64-bit view, ProcessArch uses the process's
        /// own view, and Both tries the process view and then the other one.
        /// </summary>
        public enum RegistryUsed
        {
            OSArch = 0,
            ProcessArch = 1,
            Both = 2,
        };

        /// <summary>
        /// Returns a writable key, creating it if needed, or null; the caller owns the key and must
        /// dispose it. HKLM is tried first, and any failure there, such as lacking rights, is
        /// swallowed so that All can fall back to HKCU. Errors from HKCU are not caught.
        /// </summary>
        private static Microsoft.Win32.RegistryKey GetAppRegistryKey(string appName, RegistryOptions options)
        {
            string keyPath = @"Software\Brivonix\" + appName;

            using (Microsoft.Win32.RegistryKey baseKeyLM = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, Microsoft.Win32.RegistryView.Default))
            using (Microsoft.Win32.RegistryKey baseKeyCU = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default))
            {
                Microsoft.Win32.RegistryKey key = null;

                //First, try to open HKLM key
                if (options == RegistryOptions.All || options == RegistryOptions.MachineOnly)
                {
                    try
                    {
                        key = baseKeyLM.OpenSubKey(keyPath, true);
                    }
                    catch (Exception)
                    {
                        key = null;
                    }
                    if (key == null)
                    {
                        try
                        {
                            key = baseKeyLM.CreateSubKey(keyPath);
                        }
                        catch (Exception)
                        {
                            key = null;
                        }
                    }
                }

                //If we don't have one open, and we only want the HKCU one, try to open the HKCU one 
                if (options == RegistryOptions.All || options == RegistryOptions.UserOnly)
                {
                    if (key == null)
                    {
                        key = baseKeyCU.OpenSubKey(keyPath, true);
                        if (key == null)
                        {
                            key = baseKeyCU.CreateSubKey(keyPath);
                        }
                    }
                }

                return key;
            }
        }


        // default view is appropriate for the runtime process
        private static object GetRegistryValueFull(string keyPath, string valueName, RegistryOptions options, Microsoft.Win32.RegistryView registry)
        {
            // Only HKLM is opened in the requested view; HKCU always uses the default view. HKCU
            // is searched first, so a per-user value overrides a machine value, and a key or value
            // missing from both gives null.
            using (Microsoft.Win32.RegistryKey baseKeyLM = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.LocalMachine, registry))
            using (Microsoft.Win32.RegistryKey baseKeyCU = Microsoft.Win32.RegistryKey.OpenBaseKey(Microsoft.Win32.RegistryHive.CurrentUser, Microsoft.Win32.RegistryView.Default))
            {
                //First, try the HKCU key
                if (options == RegistryOptions.All || options == RegistryOptions.UserOnly)
                {
                    using (Microsoft.Win32.RegistryKey key = baseKeyCU.OpenSubKey(keyPath, false))
                    {
                        if (key != null)
                        {
                            object userValue = key.GetValue(valueName, null);
                            if (userValue != null)
                                return userValue;
                        }
                    }
                }
                if (options == RegistryOptions.All || options == RegistryOptions.MachineOnly)
                {
                    //If nothing was found there, look in the HKLM key
                    using (Microsoft.Win32.RegistryKey key = baseKeyLM.OpenSubKey(keyPath, false))
                    {
                        if (key != null)
                        {
                            object machineValue = key.GetValue(valueName, null);
                            if (machineValue != null)
                                return machineValue;
                        }
                    }
                }
                return null;
            }
        }

        public static object GetRegistryValueFull(string keyPath, string valueName, RegistryOptions options, RegistryUsed registry)
        {
            bool is64OS = System.Environment.Is64BitOperatingSystem;
            bool is64Process = System.Environment.Is64BitProcess;

            Microsoft.Win32.RegistryView primaryView = Microsoft.Win32.RegistryView.Default;

            if (registry == RegistryUsed.ProcessArch)
            {
                primaryView = Microsoft.Win32.RegistryView.Default;
            }
            else if (registry == RegistryUsed.OSArch)
            {
                // On a 32-bit OS a request for the 64-bit view yields the 32-bit view, so OSArch
                // also works there.
                primaryView = Microsoft.Win32.RegistryView.Registry64;
            }
            else if (registry == RegistryUsed.Both)
            {
                primaryView = Microsoft.Win32.RegistryView.Default;
            }

            object result = GetRegistryValueFull(keyPath, valueName, options, primaryView);
            // A second lookup happens only for Both on a 64-bit OS. For example, a 32-bit process
            // that finds nothing in its default 32-bit view retries in the 64-bit view.
            if (result == null && registry == RegistryUsed.Both && is64OS)
            {
                // try the other hive if 64 bit
                if (is64Process)
                {
                    primaryView = Microsoft.Win32.RegistryView.Registry32;
                }
                else 
                {
                    primaryView = Microsoft.Win32.RegistryView.Registry64;
                }
                result = GetRegistryValueFull(keyPath, valueName, options, primaryView);
            }
            return result;
        }

        /// <summary>
        /// Converts the raw value to T. A missing value gives default(T), so a missing DWORD flag
        /// reads as 0 and a missing string as null. A value whose runtime type already equals T is
        /// returned unchanged.
        /// </summary>
        public static T GetRegistryValueFull<T>(string keyPath, string valueName, RegistryOptions options, RegistryUsed registry)
        {
            object val = GetRegistryValueFull(keyPath, valueName, options, registry);
            if (val == null)
                return default(T);
            else if (typeof(T) == val.GetType())
                return (T)val;
            else
            {
                if (typeof(T) == typeof(bool) || typeof(T) == typeof(bool?))
                {
                    // special cast here as registry cant store bools, only dword
                    try
                    {
                        // A REG_DWORD arrives as a boxed int, so 1 becomes true and 0 false. Any
                        // other stored type, such as a string, fails to unbox and is rethrown with
                        // context.
                        int ival = (int)val;
                        return (T)(object)(ival != 0);
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Confused about registry types while trying to get a bool value", ex);
                    }
                }
                else
                {
                    try
                    {
                        // Unboxing needs the exact type, so, for example, a DWORD read as long
                        // throws here and is rethrown with a message naming both types.
                        return (T)val;
                    }
                    catch (Exception ex)
                    {
                        throw new Exception("Wrong registry type for " + valueName + ". " + typeof(T).ToString() + " != " + val.GetType().ToString(), ex);
                    }
                }
            }
        }

        /// <summary>
        /// Uses the process's own registry view.
        /// </summary>
        public static T GetRegistryValue<T>(string appName, string valueName, RegistryOptions opts)
        {
            return GetRegistryValue<T>(appName, valueName, opts, RegistryUsed.ProcessArch);
        }

        public static T GetRegistryValue<T>(string appName, string valueName, RegistryOptions opts, RegistryUsed registry)
        {
            string keyPath = @"Software\Brivonix\" + appName;
            return GetRegistryValueFull<T>(keyPath, valueName, opts, registry);
        }


        /// <summary>
        /// Writes into the key from GetAppRegistryKey, so with All the value lands in HKLM when
        /// that is writable and in HKCU otherwise. Booleans are stored as DWORD and every other T
        /// as a string kind; a null key skips the write without error.
        /// </summary>
        public static void SetRegistryValue<T>(string appName, string valueName, RegistryOptions opts, T value)
        {
            using (Microsoft.Win32.RegistryKey key = GetAppRegistryKey(appName, opts))
            {
                if (key != null)
                {
                    Microsoft.Win32.RegistryValueKind kind;
                    Type type = typeof(T);
                    if (type == typeof(System.Boolean))
                        kind = Microsoft.Win32.RegistryValueKind.DWord;
                    else
                        kind = Microsoft.Win32.RegistryValueKind.String;

                    key.SetValue(valueName, value, kind);
                }
            }
        }

        /// <summary>
        /// Deletes from whichever hive GetAppRegistryKey picks; a missing value is not an error.
        /// </summary>
        public static void DeleteRegistryValue(string appName, string valueName, RegistryOptions opts)
        {
            using (Microsoft.Win32.RegistryKey key = GetAppRegistryKey(appName, opts))
            {
                if (key != null)
                {
                    key.DeleteValue(valueName, false);
                }
            }
        }

        /// <summary>
        /// Marks the app as evaluated for the current user only, as DWORD 1, the only value
        /// IsMachineEvaluated accepts.
        /// </summary>
        public static void ReportMachineEvaluated(string appName)
        {
            using (Microsoft.Win32.RegistryKey key = GetAppRegistryKey(appName, RegistryOptions.UserOnly))
            {
                string valName = "MachineEvaluated";
                if (key != null)
                {
                    key.SetValue(valName, 1, Microsoft.Win32.RegistryValueKind.DWord);
                }
            }
        }

        public static bool IsMachineEvaluated(string appName)
        {
            // A missing value reads as 0, so an app that was never reported reads as not
            // evaluated.
            int val = GetRegistryValue<int>(appName, "MachineEvaluated", RegistryOptions.UserOnly);
            return (val == 1);
        }

        /// <summary>
        /// Looks in HKLM across both registry views; if the value is absent, the literal "notset"
        /// is returned instead of null.
        /// </summary>
        public static string GetGTID(string appName)
        {
            string gtid = GetRegistryValue<string>(appName, "gTID", RegistryOptions.MachineOnly, RegistryUsed.Both);
            if (gtid == null)
            {
                gtid = "notset";
            }
            return gtid;
        }

        /// <summary>
        /// Probes the gTID value in HKLM, checking the 32-bit view first, so an app registered in
        /// both views reports x86. The 64-bit view is checked only on a 64-bit OS, and finding the
        /// value in neither view gives Unknown.
        /// </summary>
        public static Brivonix.Utils.Arch InstalledArch(string appName)
        {
            string keyPath = @"Software\Brivonix\" + appName;
            if (GetRegistryValueFull(keyPath, "gTID", RegistryOptions.MachineOnly, RegistryView.Registry32) != null)
            {
                return Brivonix.Utils.Arch.x86;
            }
            if (System.Environment.Is64BitOperatingSystem && GetRegistryValueFull(keyPath, "gTID", RegistryOptions.MachineOnly, RegistryView.Registry64) != null)
            {
                return Brivonix.Utils.Arch.x64;
            }
            return Brivonix.Utils.Arch.Unknown;
        }

        /// <summary>
        /// This method and GetBranding search HKLM in both views and return null when the value is
        /// absent.
        /// </summary>
        public static string GetPartnerID(string appName)
        {
            return GetRegistryValue<string>(appName, "Partner", RegistryOptions.MachineOnly, RegistryUsed.Both);
        }

        public static string GetBranding(string appName)
        {
            return GetRegistryValue<string>(appName, "Branding", RegistryOptions.MachineOnly, RegistryUsed.Both);
        }

        /// <summary>
        /// Stores Staging as DWORD 1 for a non-release install and 0 for a release, in HKLM when
        /// writable and in HKCU otherwise. It then turns the user's dev mode off, so
        /// IsAppInstallDev reflects the new flag.
        /// </summary>
        public static void ReportAppInstall(string appName, bool isRelease)
        {
            using (Microsoft.Win32.RegistryKey key = GetAppRegistryKey(appName, RegistryOptions.All))
            {
                key.SetValue("Staging", !isRelease, Microsoft.Win32.RegistryValueKind.DWord);
            }
            EnableDevMode(false);
        }

        public static bool IsAppInstallDev(string appName)
        {
            // Dev mode forces a false result regardless of the Staging value.
            if (DevMode())
            {
                return false;
            }
            // Searches both hives (HKCU first) and both views; a missing value means 0, that is,
            // not a dev install.
            int val = GetRegistryValue<int>(appName, "Staging", RegistryOptions.All, RegistryUsed.Both);
            return (val != 0);
        }

        public static bool IsTester()
        {
            // The empty app name refers to the shared Software\Brivonix key itself, not an app
            // subkey.
            int val = GetRegistryValue<int>("", "Testing", RegistryOptions.All);
            return (val != 0);
        }

        public static string TempDrive()
        {
            // Reads the machine-wide value only; returns null when it is not set.
            string val = GetRegistryValue<string>("", "TempDrive", RegistryOptions.MachineOnly);
            return val;
        }

        public static void EnableDevMode(bool val)
        {
            // Writes to the current user's shared key, the same hive DevMode reads from, so the
            // two stay in agreement.
            using (Microsoft.Win32.RegistryKey key = GetAppRegistryKey("", RegistryOptions.UserOnly))
            {
                key.SetValue("DevMode", val, Microsoft.Win32.RegistryValueKind.DWord);
            }
        }

        public static bool DevMode()
        {
            int val = GetRegistryValue<int>("", "DevMode", RegistryOptions.UserOnly);
            return (val != 0);
        }

        /// <summary>
        /// Passes a 100-character buffer with a matching size to the shell formatter and returns
        /// the text it wrote.
        /// </summary>
        public static string SpacePresenter(long sz)
        {
            StringBuilder sb = new StringBuilder(100);
            StrFormatByteSizeW(sz, sb, 100);
            return sb.ToString();
        }
    }

}
