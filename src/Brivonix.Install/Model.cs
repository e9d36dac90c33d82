/*
 * Typed wrapper over the WiX Burn engine's variables for the installer UI. Each property reads or
 * writes a named engine string variable, returning a default ("", 0, false or null) when the
 * variable is missing; some run values through Engine.FormatString to expand variable references,
 * and a few cache what they read. The constructor immediately writes AcceptedEULA through the
 * engine, so the bootstrapper must already have an engine. A lock-guarded list gathers telemetry
 * key/value pairs.
 */
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System;
using System.Management;
using Brivonix.Install;
using System.Collections.Generic;


namespace Brivonix.Install
{
    /// <summary>
    /// Holds the data for the extension.
    /// </summary>
    public class Model
    {
        /// <summary>
        /// Names of Burn variables read or written below; they must match the variables the bundle
        /// defines.
        /// </summary>
        private const string BurnBundleInstallDirectoryVariable = "InstallFolder";
        private const string BurnBundleLayoutDirectoryVariable = "WixBundleLayoutDirectory";
        private const string BurnBundleVersionVariable = "WixBundleVersion";
        private const string BurnBundleLogFileVariable = "WixBundleLog";
        private const string BurnBundleOriginalSourceVariable = "WixBundleOriginalSource";
        private const string BurnBundleRequiredSpaceVariable = "RequiredSpace";
        private const string BurnBundleGameShortName = "GameShortName";
        private const string BurnBundleGTIDVariable = "BootstrapperGTID";
        private const string BurnBundlePartnerIDVariable = "BootstrapperPartnerID";
        private const string BurnBundleBrandingVariable = "Branding";
        private const string BurnBundleOnlyX64Variable = "OnlyX64";
        private const string BurnBundleAcceptedEULA = "AcceptedEULA";
        private const string BurnBundleName = "WixBundleName";
        private const string BurnRebootRequired = "RebootPending";
        private const string BurnPrivileged = "Privileged";
        private Version version;
        private string localInstallDirectory;
        /// <summary>
        /// Telemetry pairs appended under a lock on this Model instance by AddTelemetry.
        /// </summary>
        private List<KeyValuePair<string, string>> telemetry_;

        /// <summary>
        /// Model constructor
        /// </summary>
        /// <param name="bootstrapper">Bootstrapper application that is being extended.</param>
        public Model(BootstrapperApplication bootstrapper)
        {
            this.Bootstrapper = bootstrapper;
            // Stored as the string "0" in the engine, so AcceptedEULA reads 0 until something sets
            // another value.
            AcceptedEULA = 0;
            telemetry_ = new List<KeyValuePair<string, string>>();
        }

        /// <summary>
        /// Gets the engine used in the extension.
        /// </summary>
        public BootstrapperApplication Bootstrapper { get; private set; }

        /// <summary>
        /// Gets the extension's command line.
        /// </summary>
        public Command Command { get { return this.Bootstrapper.Command; } }

        /// <summary>
        /// Gets the Engine for the extension.
        /// </summary>
        public Engine Engine { get { return this.Bootstrapper.Engine; } }

        /// <summary>
        /// Exposes the live list, not a copy, so readers see entries added later.
        /// </summary>
        public IEnumerable<KeyValuePair<string, string>> Telemetry { get { return telemetry_; } }

        public int Result { get; set; }

        /// <summary>
        /// Gets the version of the bundle.
        /// </summary>
        public Version Version
        {
            get
            {
                // Read once from the engine and cached; later changes to the bundle version
                // variable are not seen.
                if (null == this.version)
                {
                    this.version = this.Engine.VersionVariables[BurnBundleVersionVariable];
                }

                return this.version;
            }
        }

        /// <summary>
        /// Gets or sets the install directory.
        /// </summary>
        public string InstallDirectory
        {
            get
            {
                // make sure we return a value that doesn't put us into a loop.
                if (!String.IsNullOrEmpty(localInstallDirectory))
                {
                    return localInstallDirectory;
                }
                if (this.Engine.StringVariables.Contains(BurnBundleInstallDirectoryVariable))
                {
                    string directory = this.Engine.StringVariables[BurnBundleInstallDirectoryVariable];
                    if (!String.IsNullOrEmpty(directory))
                    {
                        // FormatString expands Burn variable references in the stored value, such
                        // as a path beginning with [ProgramFilesFolder]; the expanded path is what
                        // gets cached.
                        directory = Engine.FormatString(directory);
                        localInstallDirectory = directory;
                        return directory;
                    }
                }

                return null;
            }
            set
            {
                // The engine receives the value as given, unformatted, and the cache is updated
                // too, so a later get returns it directly; setting null or "" makes the getter go
                // back to the engine variable.
                this.Engine.StringVariables[BurnBundleInstallDirectoryVariable] = value;
                localInstallDirectory = value;
            }
        }

        /// <summary>
        /// Gets or sets the layout directory.
        /// </summary>
        public string LayoutDirectory
        {
            get
            {
                // Unlike InstallDirectory, this value is neither formatted nor cached.
                if (!this.Engine.StringVariables.Contains(BurnBundleLayoutDirectoryVariable))
                {
                    return null;
                }

                return this.Engine.StringVariables[BurnBundleLayoutDirectoryVariable];
            }

            set
            {
                this.Engine.StringVariables[BurnBundleLayoutDirectoryVariable] = value;
            }
        }

        public String LogFile
        {
            get
            {
                // Returns an empty string rather than null when the variable is missing; otherwise
                // the path is expanded by FormatString on every read.
                if (!this.Engine.StringVariables.Contains(BurnBundleLogFileVariable))
                {
                    return "";
                }
                return this.Engine.FormatString(this.Engine.StringVariables[BurnBundleLogFileVariable]);
            }
        }

        public long RequiredSpace
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnBundleRequiredSpaceVariable))
                {
                    return 0;
                }
                // For "1048576" this returns 1048576; an empty, missing or non-numeric value after
                // formatting yields 0, so callers cannot tell unknown from zero.
                string size = this.Engine.StringVariables[BurnBundleRequiredSpaceVariable];
                if (!String.IsNullOrEmpty(size))
                {
                    size = Engine.FormatString(size);
                    Int64 longsize = 0;
                    if (Int64.TryParse(size, out longsize))
                    {
                        return longsize;
                    }
                }
                return 0;
            }
        }

        /// <summary>
        /// Like GTID, PartnerID, BrandingName and OriginalSourceFile, the raw variable is returned
        /// unformatted, with "" for a missing variable.
        /// </summary>
        public string GameShortName
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnBundleGameShortName))
                {
                    return "";
                }
                return this.Engine.StringVariables[BurnBundleGameShortName];
            }
        }

        public string GTID
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnBundleGTIDVariable))
                {
                    return "";
                }
                return this.Engine.StringVariables[BurnBundleGTIDVariable];
            }
            // Setters write through to the engine with no cache, so the next get reads back what
            // was written.
            set
            {
                this.Engine.StringVariables[BurnBundleGTIDVariable] = value;
            }
        }

        public string PartnerID
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnBundlePartnerIDVariable))
                {
                    return "";
                }
                return this.Engine.StringVariables[BurnBundlePartnerIDVariable];
            }
            set
            {
                this.Engine.StringVariables[BurnBundlePartnerIDVariable] = value;
            }
        }

        public string BrandingName
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnBundleBrandingVariable))
                {
                    return "";
                }
                return this.Engine.StringVariables[BurnBundleBrandingVariable];
            }
            set
            {
                this.Engine.StringVariables[BurnBundleBrandingVariable] = value;
            }
        }

        public bool RebootRequired
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnRebootRequired))
                {
                    return false;
                }
                int r = 0;
                // Only a value parsing to exactly 1 counts: "1" gives true, while "true", "2" or
                // other text gives false because a failed parse leaves r at 0.
                int.TryParse(this.Engine.StringVariables[BurnRebootRequired],out r);
                return r == 1 ? true : false;
            }
        }

        public bool Privileged
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnPrivileged))
                {
                    return false;
                }
                int r = 0;
                // Same rule as RebootRequired: only an integer 1 is true.
                int.TryParse(this.Engine.StringVariables[BurnPrivileged], out r);
                return r == 1 ? true : false;
            }
        }

        public string OriginalSourceFile
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnBundleOriginalSourceVariable))
                {
                    return "";
                }
                return this.Engine.StringVariables[BurnBundleOriginalSourceVariable];
            }
        }

        public bool OnlyX64
        {
            get
            {
                if (this.Engine.StringVariables.Contains(BurnBundleOnlyX64Variable))
                {
                    bool flag = false;
                    // Unlike the integer flags, this uses bool.TryParse, so "True" or "true" give
                    // true and "1" gives false.
                    if (bool.TryParse(this.Engine.StringVariables[BurnBundleOnlyX64Variable], out flag))
                    {
                        return flag;
                    }
                }
                return false;
            }
        }

        public bool Staging
        {
            get
            {
                if (!this.Engine.StringVariables.Contains(BurnBundleName))
                {
                    return false;
                }
                // The match is an ordinal, case-sensitive substring test on the bundle name, so
                // "MyStaging" counts but "staging" does not.
                if (this.Engine.StringVariables[BurnBundleName].Contains("Staging"))
                {
                    return true;
                }
                return false;
            }
        }

        public int AcceptedEULA
        {
            get
            {
                if (this.Engine.StringVariables.Contains(BurnBundleAcceptedEULA))
                {
                    int r = 0;
                    // An unparsable value reads as 0, the same as the constructor's default.
                    int.TryParse(this.Engine.StringVariables[BurnBundleAcceptedEULA],out r);
                    return r;
                }
                return 0;
            }

            set
            {
                // Stored as the integer's decimal text, so 1 becomes "1", which the getter parses
                // back.
                this.Engine.StringVariables[BurnBundleAcceptedEULA] = value.ToString();
            }
        }

        /// <summary>
        /// Held only in this object, not in an engine variable.
        /// </summary>
        public LaunchAction PlannedAction { get; set; }

        public void AddTelemetry(string key, string value)
        {
            // Locking on this serialises concurrent adds, since List<T> is not safe for concurrent
            // writes.
            lock(this)
            {
                telemetry_.Add(new KeyValuePair<string,string>(key, value));
            }
        }
    }
}
