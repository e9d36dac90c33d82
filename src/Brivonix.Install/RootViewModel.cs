/*
 * Drives a WiX managed bootstrapper's UI by turning engine callbacks into bindable state and
 * commands. The constructor subscribes to every engine event on model_.Bootstrapper. The usual
 * order is: DetectBegin sets the first State, DetectRelatedBundle records Downgrade/Upgrade, and
 * DetectComplete parses the command line and either plans automatically or waits for a command.
 * Commands call WixBA.Plan, PlanComplete starts Engine.Apply, and ApplyComplete or ExecuteError
 * settle the final State. The Cancelled flag and the progress counters are shared between the UI
 * commands and the engine callbacks under lock(this). Package timing, error codes and free-space
 * checks are reported through the model's telemetry and event objects.
 */
using System;
using System.Windows.Input;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.IO;
using System.Windows;
using System.ComponentModel;
using System.Windows.Controls;
using System.Reflection;
using System.Diagnostics;
using Microsoft.Win32;
using System.Collections.Generic;
using System.Management;
using System.ServiceProcess;
/// <summary>
/// Provides data and services to the bootstrapper UI.
/// </summary>
namespace Brivonix.Install
{
    /// <summary>
    /// Stage of update detection, kept in updateState_; DetectUpdateBegin, DetectUpdate and
    /// DetectUpdateComplete move it, and Failed stops a second update check after a failed one.
    /// </summary>
    public enum UpdateState
    {
        Initializing,
        Checking,
        Unknown,
        Failed,
        Current,
        Available
    }

    /// <summary>
    /// Provides view data and services for the bootstrapper UI.
    /// </summary>

    public class RootViewModel : PropertyNotifyBase
    {
        /// <summary>
        /// Shared model that supplies the engine, the parsed command, the planned action, the
        /// result code and the install settings read throughout this class.
        /// </summary>
        private Model model_ = null;
        /// <summary>
        /// Becomes true the first time InstallDirectory is assigned; from then on the getter
        /// ignores saved settings and returns the model's directory.
        /// </summary>
        private bool dirOverride_ = false;

        private ICommand cancelCommand = null;
        private ICommand closeCommand = null;
        private ICommand installCommand = null;
        private ICommand repairCommand = null;
        private ICommand uninstallCommand = null;
        private ICommand tryAgainCommand = null;
        private ICommand upgradeCommand = null;
        /// <summary>
        /// Backing field for Cancelled; engine callbacks read it under lock(this) to answer
        /// Result.Cancel.
        /// </summary>
        private bool canceled = false;
        /// <summary>
        /// Starts at Initializing until DetectBegin sets a detected state; every later transition
        /// goes through the State setter so notifications fire.
        /// </summary>
        private InstallationState state = InstallationState.Initializing;
        private UpdateState updateState_ = UpdateState.Initializing;
        /// <summary>
        /// Maps each package id that has an execute action to its zero-based position in the plan;
        /// PlanBegin clears it and PlanPackageComplete fills it.
        /// </summary>
        private Dictionary<string, int> executingPackageOrderIndex = null;
        private string currentPackage_ = null;
        /// <summary>
        /// Divisor for the combined Progress value, taken from ApplyPhaseCount.
        /// </summary>
        private int progressPhases = 0;
        private int progress = 0;
        /// <summary>
        /// Last cache and execute percentages; Progress is their sum divided by progressPhases.
        /// </summary>
        private int cacheProgress = 0;
        private int executeProgress = 0;
        private string message = null;
        /// <summary>
        /// Counts ResolveSource calls per package or container id within one apply; ApplyBegin
        /// clears it.
        /// </summary>
        private Dictionary<string, int> downloadRetries = null;

        private bool downgrade = false;
        private bool eulaAccepted = false;

        /// <summary>
        /// Start time of the package being acquired, read by CacheAcquireComplete to compute the
        /// duration.
        /// </summary>
        private DateTime cachePackageStart;
        /// <summary>
        /// Start time of the executing package; DateTime.MinValue means the package is not being
        /// timed.
        /// </summary>
        private DateTime executePackageStart;

        /// <summary>
        /// Drive information for the current install directory, created lazily by AvailableSpace or
        /// EnoughDiskSpace and replaced whenever InstallDirectory is assigned.
        /// </summary>
        private DriveHelper currentDriveInfo_ = null;

        /// <summary>
        /// Window that CloseCommand closes and that owns the cancel confirmation box, so it must be
        /// set before either is used.
        /// </summary>
        public System.Windows.Window Owner { get; set; }

        public Model Model { get { return model_; } }

        public string InstallerTitle
        {
            get
            {
                // The caption resource goes through the engine's FormatString, so engine variables
                // inside it are replaced before display.
                return model_.Engine.FormatString(Resources.InstallStrings.Caption);
            }
        }

        /// <summary>
        /// Set only when ApplyComplete sees a failure status, as the lowercase hex code followed by
        /// the Win32 message text.
        /// </summary>
        public string ErrorText { get; private set; }

        public string CurrentPackage
        {
            get { return currentPackage_; }
            set
            {
                // Raises the notification on every assignment, including repeats of the same id.
                currentPackage_ = value;
                OnPropertyChanged("CurrentPackage");
            }
        }

        public string LogFile
        {
            get
            {
                return model_.LogFile;
            }
        }

        public Version Version
        {
            get
            {
                return model_.Version;
            }
        }

        public bool OnlyX64
        {
            get
            {
                return model_.OnlyX64;
            }
        }

        public bool Downgrade
        {
            get
            {
                return downgrade;
            }
            set
            {
                // Notifies only on a real change, so repeated related-bundle callbacks do not
                // re-raise Downgrade.
                if (downgrade != value)
                {
                    downgrade = value;
                    OnPropertyChanged("Downgrade");
                }
            }
        }

        /// <summary>
        /// Set to true by DetectedRelatedBundle for a major upgrade and read by DetectComplete to
        /// choose DetectedUpgrade.
        /// </summary>
        public bool Upgrade { get; private set; }

        public bool EulaAccepted
        {
            get
            {
                return eulaAccepted;
            }
            set
            {
                // The model stores acceptance as 1 or 0 rather than as a bool.
                if (value == true)
                    model_.AcceptedEULA = 1;
                else
                    model_.AcceptedEULA = 0;
                eulaAccepted = value;
                // An InstallerEula event carrying the stored 1 or 0 is built and sent on every
                // assignment, even when the value is unchanged.
                InstallerEula eula = new InstallerEula(model_.AcceptedEULA);
                eula.Send();
                OnPropertyChanged("EulaAccepted");
                // InstallEnabled depends on EulaAccepted through the install command's predicate,
                // so it is raised here as well as on State changes.
                OnPropertyChanged("InstallEnabled");
            }
        }


        /// <summary>
        /// Checks the directory in a fixed order and returns false at the first failed test,
        /// logging the reason; any exception from the Path calls is caught and also gives false.
        /// </summary>
        public bool ValidInstallLocation
        {
            get
            {
                try
                {
                    char[] invalidPathChars = Path.GetInvalidPathChars();
                    char[] invalidFileNameChars = Path.GetInvalidFileNameChars();
                    // A null or empty directory is rejected before any path call, without a log
                    // line.
                    if (String.IsNullOrEmpty(InstallDirectory))
                        return false;

                    // Only the last path segment is tested against file-name characters; for
                    // example "C:\Apps\a*b" fails because "a*b" contains '*'.
                    string fileName = Path.GetFileName(InstallDirectory);
                    foreach (char c in invalidFileNameChars)
                    {
                        if (fileName.IndexOf(c) != -1)
                        {
                            model_.Engine.Log(LogLevel.Verbose, "ValidInstallLocation: false (illegal character in filename) " + c);
                            return false;
                        }
                    }
                    // GetFullPath resolves a relative directory against the current directory and
                    // throws on malformed input, which the catch turns into false.
                    string fullPath = Path.GetFullPath(InstallDirectory);

                    foreach (char c in invalidPathChars)
                    {
                        if (fullPath.IndexOf(c) != -1)
                        {
                            model_.Engine.Log(LogLevel.Verbose, "ValidInstallLocation: false (illegal character in path) " + c);
                            return false;
                        }
                    }
                    // These characters are rejected anywhere in the raw directory text; "C:/Apps"
                    // fails on '/' even though the path calls above accept it.
                    List<char> outerRangeChars = new List<char>() { ';', '/', '%', '~' };
                    foreach (char c in outerRangeChars)
                    {
                        if (InstallDirectory.IndexOf(c) != -1)
                        {
                            model_.Engine.Log(LogLevel.Verbose, "ValidInstallLocation: false (illegal character) " + c);
                            return false;
                        }
                    }
                    // Anything shorter than three characters, such as "C:" or "D", is rejected
                    // before the rooted check.
                    if (InstallDirectory.Length<3)
                    {
                        model_.Engine.Log(LogLevel.Verbose, "ValidInstallLocation: Not a valid path " + InstallDirectory);
                        return false;
                    }
                    // Only a rooted full path returns true; reaching the end of the try without
                    // returning logs a plain false.
                    if (Path.IsPathRooted(fullPath))
                    {
                        model_.Engine.Log(LogLevel.Verbose, "ValidInstallLocation: true -> " + fullPath);
                        return true;
                    }

                }
                catch (Exception ex)
                {
                    model_.Engine.Log(LogLevel.Verbose, "ValidInstallLocation: false ->" + ex.Message);
                    return false;
                }
                model_.Engine.Log(LogLevel.Verbose, "ValidInstallLocation: false");
                return false;

            }
        }

        /// <summary>
        /// Logs each character's code as four hex digits, for example 'A' as 0041; whitespace is
        /// logged with its code only, so the line is never blank.
        /// </summary>
        public void ShowChars(char[] charArray)
        {
            Console.WriteLine("Char\tHex Value");
            foreach(var value in charArray)
            {
                if (Char.IsWhiteSpace(value))
                    model_.Engine.Log(LogLevel.Verbose, String.Format(",\t{0:X4}", (Int32)value));
                else
                    model_.Engine.Log(LogLevel.Verbose, String.Format("{0:c},\t{1:X4}", value, (Int32)value));
            }
        }
        public bool ExitEnabled
        {
            get
            {
                // Exit is disabled only while State is Applying; every other state allows it.
                return InstallationState.Applying != this.State;
            }
        }

        public ICommand InstallCommand
        {
            get
            {
                if (installCommand == null)
                {
                    // Created once on first access; Install needs DetectedAbsent, an accepted
                    // EULA, enough disk space and a valid location, so each CanExecute call reruns
                    // the directory checks and their logging.
                    installCommand = new RelayCommand(param => WixBA.Plan(LaunchAction.Install), param => State == InstallationState.DetectedAbsent && EulaAccepted && EnoughDiskSpace && ValidInstallLocation);
                }
                return installCommand;
            }
        }

        public bool InstallEnabled
        {
            get
            {
                // Evaluates the command's predicate directly; bindings re-read it when State or
                // EulaAccepted raise "InstallEnabled".
                return InstallCommand.CanExecute(this);
            }

        }

        public ICommand RepairCommand
        {
            get
            {
                if (repairCommand == null)
                {
                    // Repair is offered only when the bundle was detected as present.
                    repairCommand = new RelayCommand(param => WixBA.Plan(LaunchAction.Repair), param => State == InstallationState.DetectedPresent);
                }
                return repairCommand;
            }
        }

        public bool RepairEnabled
        {
            get
            {
                // Re-read by bindings when RootPropertyChanged raises "RepairEnabled" after a
                // State change.
                return RepairCommand.CanExecute(this);
            }
        }

        public bool CompleteEnabled
        {
            get
            {
                // True only after a successful apply, or after the help path in DetectComplete,
                // which also sets Applied.
                return InstallationState.Applied == this.State;
            }
        }

        public ICommand UninstallCommand
        {
            get
            {
                if (uninstallCommand == null)
                {
                    // Uninstall uses the same DetectedPresent condition as Repair.
                    uninstallCommand = new RelayCommand(param => WixBA.Plan(LaunchAction.Uninstall), param => State == InstallationState.DetectedPresent);
                }
                return uninstallCommand;
            }
        }

        public bool UninstallEnabled
        {
            get
            {
                return UninstallCommand.CanExecute(this);
            }
        }

        public ICommand TryAgainCommand
        {
            get
            {
                if (tryAgainCommand == null)
                {
                    // Retries with model_.PlannedAction, the action of the failed plan, and is
                    // enabled only in the Failed state.
                    tryAgainCommand = new RelayCommand(param => WixBA.Plan(model_.PlannedAction), param => State == InstallationState.Failed);
                }
                return tryAgainCommand;
            }
        }

        public bool TryAgainEnabled
        {
            get
            {
                return TryAgainCommand.CanExecute(this);
            }
        }

        public ICommand UpgradeCommand
        {
            get
            {
                if (upgradeCommand == null)
                {
                    // An upgrade is planned as a normal Install action and is enabled only from
                    // DetectedUpgrade.
                    upgradeCommand = new RelayCommand(param => WixBA.Plan(LaunchAction.Install), param => State == InstallationState.DetectedUpgrade);
                }
                return upgradeCommand;
            }
        }

        public string Title
        {
            get
            {
                String titleValue = "Unkown";
                // The title depends on State; for Applying, Applied and Failed it also depends on
                // PlannedAction.
                switch (this.State)
                {
                    case InstallationState.Initializing:
                        titleValue = Resources.InstallStrings.Title_Initialising;
                        break;
                    case InstallationState.DetectedPresent:
                        titleValue = Resources.InstallStrings.Title_Installed;
                        break;
                    case InstallationState.DetectedNewer:
                        titleValue = Resources.InstallStrings.Title_NewerVersionInstalled;
                        break;
                    case InstallationState.DetectedAbsent:
                        titleValue = Resources.InstallStrings.Title_SetupOptions;
                        break;
                    case InstallationState.DetectedUpgrade:
                        titleValue = Resources.InstallStrings.Title_Upgrading;
                        break;
                    case InstallationState.Applying:
                        // Actions with no entry here, such as Layout, get Title_Error followed by
                        // the action name.
                        switch (model_.PlannedAction)
                        {
                            case LaunchAction.Install:
                                titleValue = Resources.InstallStrings.Title_Installing;
                                break;
                            case LaunchAction.Repair:
                                titleValue = Resources.InstallStrings.Title_Repairing;
                                break;
                            case LaunchAction.Uninstall:
                                titleValue = Resources.InstallStrings.Title_Uninstalling;
                                break;
                            case LaunchAction.UpdateReplace:
                            case LaunchAction.UpdateReplaceEmbedded:
                                titleValue = Resources.InstallStrings.Title_Updating;
                                break;
                            default:
                                titleValue = Resources.InstallStrings.Title_Error + (model_.PlannedAction).ToString();
                                break;
                        }
                        break;
                    case InstallationState.Applied:
                        switch (model_.PlannedAction)
                        {
                            case LaunchAction.Install:
                                titleValue = Resources.InstallStrings.Title_SuccessfullyInstalled;
                                break;
                            case LaunchAction.Repair:
                                titleValue = Resources.InstallStrings.Title_SuccessfullyRepaired;
                                break;
                            case LaunchAction.Uninstall:
                                titleValue = Resources.InstallStrings.Title_SuccessfullyUninstalled;
                                break;
                            case LaunchAction.UpdateReplace:
                            case LaunchAction.UpdateReplaceEmbedded:
                                titleValue = Resources.InstallStrings.Title_SuccessfullyUpdated;
                                break;
                            // Help appears only in the Applied branch, because DetectComplete
                            // marks the help path as Applied.
                            case LaunchAction.Help:
                                titleValue = Resources.InstallStrings.HelpTitle;
                                break;
                            default:
                                titleValue = Resources.InstallStrings.Title_Error + (model_.PlannedAction).ToString();
                                break;
                        }
                        break;
                    case InstallationState.Failed:
                        // Cancellation is checked first, so a cancelled run shows the cancelled
                        // title whatever action was planned.
                        if (this.Cancelled)
                        {
                            titleValue = Resources.InstallStrings.Title_Cancelled;
                        }
                        else if (LaunchAction.Unknown != model_.PlannedAction)
                        {
                            switch (model_.PlannedAction)
                            {
                                case LaunchAction.Install:
                                    titleValue = Resources.InstallStrings.Title_FailedToInstall;
                                    break;
                                case LaunchAction.Repair:
                                    titleValue = Resources.InstallStrings.Title_FailedToRepair;
                                    break;
                                case LaunchAction.Uninstall:
                                    titleValue = Resources.InstallStrings.Title_FailedToUninstall;
                                    break;
                                case LaunchAction.UpdateReplace:
                                case LaunchAction.UpdateReplaceEmbedded:
                                    titleValue = Resources.InstallStrings.Title_FailedToUpdate;
                                    break;
                                default:
                                    titleValue = Resources.InstallStrings.Title_Error + (model_.PlannedAction).ToString();
                                    break;
                            }
                        }
                        else
                            titleValue = Resources.InstallStrings.Title_Error;
                        break;
                    case InstallationState.AnotherRunning:
                        titleValue = Resources.InstallStrings.Title_Error;
                        break;
                    default:
                        // Any other state gets Title_Error, a space and the state's name.
                        titleValue = Resources.InstallStrings.Title_Error + " " + this.State.ToString();
                        break;
                }
                return titleValue;
            }
        }


        /// <summary>
        /// Constructor.
        /// </summary>
        /// <param name="m"></param>
        public RootViewModel(Model m)
        {
            // Keeps the model and registers every engine callback handled below; these
            // subscriptions are the only way engine events reach this object.
            model_ = m;

            // Both dictionaries are created here so handlers can clear and fill them without null
            // checks.
            this.executingPackageOrderIndex = new Dictionary<string, int>();
            this.downloadRetries = new Dictionary<string, int>();

            model_.Bootstrapper.ExecuteMsiMessage += new EventHandler<ExecuteMsiMessageEventArgs>(ExecuteMsiMessage);
            model_.Bootstrapper.ExecuteProgress += new EventHandler<ExecuteProgressEventArgs>(ApplyExecuteProgress);
            model_.Bootstrapper.PlanBegin += new EventHandler<PlanBeginEventArgs>(PlanBegin);
            model_.Bootstrapper.PlanPackageComplete += new EventHandler<PlanPackageCompleteEventArgs>(PlanPackageComplete);
            model_.Bootstrapper.ApplyPhaseCount += new EventHandler<ApplyPhaseCountArgs>(ApplyPhaseCount);
            model_.Bootstrapper.Progress += new EventHandler<Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ProgressEventArgs>(ApplyProgress);
            model_.Bootstrapper.CacheAcquireProgress += new EventHandler<CacheAcquireProgressEventArgs>(CacheAcquireProgress);
            model_.Bootstrapper.CacheComplete += new EventHandler<CacheCompleteEventArgs>(CacheComplete);
            model_.Bootstrapper.DetectBegin += new EventHandler<DetectBeginEventArgs>(DetectBegin);
            model_.Bootstrapper.DetectRelatedBundle += new EventHandler<DetectRelatedBundleEventArgs>(DetectedRelatedBundle);
            model_.Bootstrapper.DetectComplete += new EventHandler<DetectCompleteEventArgs>(DetectComplete);
            model_.Bootstrapper.PlanPackageBegin += new EventHandler<PlanPackageBeginEventArgs>(PlanPackageBegin);
            model_.Bootstrapper.PlanComplete += new EventHandler<PlanCompleteEventArgs>(PlanComplete);
            model_.Bootstrapper.ApplyBegin += new EventHandler<ApplyBeginEventArgs>(ApplyBegin);
            model_.Bootstrapper.CacheAcquireBegin += new EventHandler<CacheAcquireBeginEventArgs>(CacheAcquireBegin);
            model_.Bootstrapper.CacheAcquireComplete += new EventHandler<CacheAcquireCompleteEventArgs>(CacheAcquireComplete);
            model_.Bootstrapper.ExecutePackageBegin += new EventHandler<ExecutePackageBeginEventArgs>(ExecutePackageBegin);
            model_.Bootstrapper.ExecutePackageComplete += new EventHandler<ExecutePackageCompleteEventArgs>(ExecutePackageComplete);
            model_.Bootstrapper.Error += new EventHandler<Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs>(ExecuteError);
            model_.Bootstrapper.ResolveSource += new EventHandler<ResolveSourceEventArgs>(ResolveSource);
            model_.Bootstrapper.ApplyComplete += new EventHandler<ApplyCompleteEventArgs>(ApplyComplete);
            model_.Bootstrapper.DetectUpdateBegin += new EventHandler<DetectUpdateBeginEventArgs>(DetectUpdateBegin);
            model_.Bootstrapper.DetectUpdate += new EventHandler<DetectUpdateEventArgs>(DetectUpdate);
            model_.Bootstrapper.DetectUpdateComplete += new EventHandler<DetectUpdateCompleteEventArgs>(DetectUpdateComplete);

            // Listens to its own notifications so that a State change can re-raise every property
            // that depends on State.
            PropertyChanged += new PropertyChangedEventHandler(RootPropertyChanged);
            this.updateState_ = UpdateState.Initializing;
        }

        public IntPtr ViewWindowHandle { get; set; }

        public ICommand CloseCommand
        {
            get
            {
                if (closeCommand == null)
                {
                    // Closes Owner; executing it with Owner unset throws.
                    closeCommand = new RelayCommand(param => { this.Owner.Close(); });
                }
                return closeCommand;
            }
        }

        public ICommand CancelCommand
        {
            get
            {
                if (cancelCommand == null)
                {
                    cancelCommand = new RelayCommand(param =>
                    {
                        // The same lock guards the engine callbacks that read Cancelled, so they
                        // see either the old value or the new one.
                        lock (this)
                        {
                            // MaybeCancel can show a modal box while the lock is held, so engine
                            // callbacks that take the lock wait until the user answers.
                            this.Cancelled = MaybeCancel();
                            if (this.Cancelled)
                                model_.Engine.Log(LogLevel.Standard, "User cancelled install.");
                        }
                    }, param => { return (InstallationState.Applying == this.State); });
                }
                return cancelCommand;
            }
        }

        public bool CancelEnabled
        {
            get
            {
                return CancelCommand.CanExecute(this);
            }
        }

        public bool Cancelled
        {
            get
            {
                return this.canceled;
            }

            set
            {
                // Once true, ExecuteMsiMessage, ApplyProgress, CacheAcquireProgress and
                // ApplyExecuteProgress answer Result.Cancel to the engine.
                if (this.canceled != value)
                {
                    this.canceled = value;
                    OnPropertyChanged("Cancelled");
                }
            }
        }

        public InstallationState State
        {
            get
            {
                return this.state;
            }

            set
            {
                // Notifies only on a real change; CancelEnabled is raised here, and the other
                // State-dependent properties are raised from RootPropertyChanged.
                if (this.state != value)
                {
                    this.state = value;
                    OnPropertyChanged("State");

                    OnPropertyChanged("CancelEnabled");
                }
            }
        }

        /// <summary>
        /// State captured by PlanComplete just before switching to Applying; ExecuteError restores
        /// it on code 1223, and ApplyComplete compares against it.
        /// </summary>
        public InstallationState PreApplyState { get; set; }

        public string InstallDirectory
        {
            get
            {
                // Until an explicit assignment, a non-empty directory from a freshly built
                // SettingsModel wins over the model's value; a new SettingsModel is built on every
                // read.
                if (!dirOverride_)
                {
                    SettingsModel exSavedSettings = new SettingsModel(this);
                    if (!String.IsNullOrEmpty(exSavedSettings.InstallDirectory))
                    {
                        return exSavedSettings.InstallDirectory;
                    }
                }
                return model_.InstallDirectory;
            }
            set
            {
                // Any assignment, even of the same text, sets the override flag and rebuilds the
                // drive information from the new value.
                dirOverride_ = true;
                model_.InstallDirectory = value;
                currentDriveInfo_ = new DriveHelper(value);
                OnPropertyChanged("InstallDirectory");
                OnPropertyChanged("AvailableSpace");
                OnPropertyChanged("EnoughDiskSpace");


                // Reports the free space, the required space, whether the drive is writeable, and
                // the directory after each change.
                InstallerEventFreeSpace freeSpaceCheck = new InstallerEventFreeSpace(currentDriveInfo_.AvailableFreeSpace, model_.RequiredSpace, currentDriveInfo_.IsWriteable, model_.InstallDirectory);
                freeSpaceCheck.Send();
            }

        }

        public string RequiredSpace
        {
            get
            {
                // Formats the model's byte count through Helpers.SpacePresenter for display.
                return Helpers.SpacePresenter(model_.RequiredSpace);
            }
        }

        public string AvailableSpace
        {
            get
            {
                // Built lazily from the current InstallDirectory when no directory has been
                // assigned yet.
                if (currentDriveInfo_ == null)
                {
                    currentDriveInfo_ = new DriveHelper(InstallDirectory);
                }
                return Helpers.SpacePresenter(currentDriveInfo_.AvailableFreeSpace);
            }
        }

        public bool EnoughDiskSpace
        {
            get
            {
                if (currentDriveInfo_ == null)
                {
                    currentDriveInfo_ = new DriveHelper(InstallDirectory);
                }
                // Needs a ready drive, strictly more free space than required, and write access;
                // with 500 required and exactly 500 free the result is false.
                return currentDriveInfo_.IsReady && ((currentDriveInfo_.AvailableFreeSpace > model_.RequiredSpace) && currentDriveInfo_.IsWriteable);
            }
        }

        public Visibility ShowDiskSpace
        {
            get
            {
                // The disk-space panel is shown only when a positive amount of space is required;
                // zero or negative collapses it.
                if (model_.RequiredSpace > 0)
                {
                    return Visibility.Visible;
                }

                return Visibility.Collapsed;
            }
        }

        public bool ProgressEnabled
        {
            get
            {
                // Progress is shown only during Applying, matching the cancel command's condition.
                return InstallationState.Applying == this.State;
            }
        }

        public int Progress
        {
            get
            {
                return this.progress;
            }

            set
            {
                // Notifies only when the integer percentage actually changes.
                if (progress != value)
                {
                    this.progress = value;
                    OnPropertyChanged("Progress");
                }
            }
        }

        public string Message
        {
            get
            {
                return this.message;
            }

            set
            {
                // Only a changed message raises a notification, so repeated ActionStart texts do
                // not cause updates.
                if (message != value)
                {
                    this.message = value;
                    OnPropertyChanged("Message");
                }
            }
        }

        /// <summary>
        /// Handles property changes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void RootPropertyChanged(object sender, PropertyChangedEventArgs e)
        {
            // Only "State" fans out here; every other property name is ignored, and CancelEnabled
            // is already raised by the State setter.
            switch (e.PropertyName)
            {
                case "State":
                    OnPropertyChanged("ProgressEnabled");
                    OnPropertyChanged("Title");
                    OnPropertyChanged("CompleteEnabled");
                    OnPropertyChanged("ExitEnabled");
                    OnPropertyChanged("RepairEnabled");
                    OnPropertyChanged("InstallEnabled");
                    OnPropertyChanged("TryAgainEnabled");
                    OnPropertyChanged("UninstallEnabled");
                    break;
            }
        }

        //
        // Update notifications.
        //

        /// <summary>
        /// Called when the plan begins.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlanBegin(object sender, PlanBeginEventArgs e)
        {
            lock (this)
            {
                // Clearing here means a re-plan, for example through TryAgainCommand, numbers the
                // packages from zero again.
                this.executingPackageOrderIndex.Clear();
            }
        }

        /// <summary>
        /// Called when planning a package completes.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlanPackageComplete(object sender, PlanPackageCompleteEventArgs e)
        {
            // Only packages with an execute action get an index: A executes, B has None, C
            // executes gives A=0 and C=1. An id reported twice without a PlanBegin in between
            // makes Dictionary.Add throw.
            if (ActionState.None != e.Execute)
            {
                lock (this)
                {
                    this.executingPackageOrderIndex.Add(e.PackageId, this.executingPackageOrderIndex.Count);
                }
            }
        }

        /// <summary>
        /// Called when a Windows Installer package sends a message.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ExecuteMsiMessage(object sender, ExecuteMsiMessageEventArgs e)
        {
            lock (this)
            {
                // Only ActionStart messages change the displayed text; every message still gets
                // the cancel answer below.
                if (InstallMessage.ActionStart == e.MessageType)
                {
                    this.Message = e.Message;
                }

                // Answering Cancel to a package message is how a user cancellation reaches a
                // running Windows Installer package.
                e.Result = this.Cancelled ? Result.Cancel : Result.Ok;
            }
        }

        /// <summary>
        /// Called with the number of apply phases.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplyPhaseCount(object sender, ApplyPhaseCountArgs e)
        {
            // Stored without the lock; the progress handlers divide by this value.
            this.progressPhases = e.PhaseCount;
        }


        private void ApplyProgress(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ProgressEventArgs e)
        {
            lock (this)
            {
                // Overall progress carries no data used here; the handler only passes on the
                // cancel decision.
                e.Result = this.Cancelled ? Result.Cancel : Result.Ok;
            }
        }

        /// <summary>
        /// Called when package acquisition progress is made.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CacheAcquireProgress(object sender, CacheAcquireProgressEventArgs e)
        {
            lock (this)
            {
                this.cacheProgress = e.OverallPercentage;
                // Integer division of the summed percentages: with 2 phases, cache 100 and execute
                // 40 give 70; with 1 phase, cache 60 gives 60.
                this.Progress = (this.cacheProgress + this.executeProgress) / this.progressPhases;
                e.Result = this.Cancelled ? Result.Cancel : Result.Ok;
            }
        }

        /// <summary>
        /// Called when package acquisition progress is complete.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void CacheComplete(object sender, CacheCompleteEventArgs e)
        {
            lock (this)
            {
                // Forces the cache share to 100 whatever percentage was last reported, so the
                // execute phase starts from a full cache share.
                this.cacheProgress = 100;
                this.Progress = (this.cacheProgress + this.executeProgress) / this.progressPhases;
            }
        }

        /// <summary>
        /// Called when package execution progress is made.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplyExecuteProgress(object sender, ExecuteProgressEventArgs e)
        {
            lock (this)
            {
                this.executeProgress = e.OverallPercentage;
                this.Progress = (this.cacheProgress + this.executeProgress) / this.progressPhases;
                // In embedded mode the parent process gets both the package percentage and the
                // combined Progress.
                if (model_.Command.Display == Display.Embedded)
                {
                    model_.Engine.SendEmbeddedProgress(e.ProgressPercentage, this.Progress);
                }
                e.Result = this.Cancelled ? Result.Cancel : Result.Ok;
            }
        }

        /// <summary>
        /// Called when the bundle has been detected and is ready to be planned.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectBegin(object sender, DetectBeginEventArgs e)
        {
            // The first detected state depends only on whether the bundle is installed;
            // DetectComplete may later replace it with DetectedNewer, DetectedUpgrade or Failed.
            this.State = e.Installed ? InstallationState.DetectedPresent : InstallationState.DetectedAbsent;
            model_.PlannedAction = LaunchAction.Unknown;
        }

        private void DetectComplete(object sender, DetectCompleteEventArgs e)
        {
            // The command line is parsed first, so an InstallFolder override is in place before
            // any automatic plan below.
            ParseCommandLine();

            // Quick exit if uninstalling.
            if (LaunchAction.Uninstall == model_.Command.Action)
            {
                model_.Engine.Log(LogLevel.Verbose, "Invoking automatic plan for uninstall");
                WixBA.Plan(model_.Command.Action);
                return;
            }

            if (LaunchAction.Help == model_.Command.Action)
            {
                // Help is shown by setting Applied and PlannedAction to Help, which makes Title
                // return HelpTitle, and then skipping all other checks.
                this.State = InstallationState.Applied;
                model_.PlannedAction = model_.Command.Action;
                WixBA.ShowHelp();
                return;
            }

            // A non-negative status means detection succeeded; a negative one is stored as the
            // result below.
            if (0 <= e.Status)
            {
                // The engine evaluates this condition on a bundle variable; when it is true the
                // run fails with the install-failure code and no plan is made.
                if (model_.Engine.EvaluateCondition("NETFRAMEWORK35_SP_LEVEL < 1"))
                {

                    // The text joins the ErrorTitle resource with a fixed English sentence and is
                    // shown in a box only in Full display; it is always logged.
                    String errorMessage = Resources.InstallStrings.ErrorTitle + " requires the .NET Framework 3.5.1 Windows feature to be enabled.";
                    model_.Engine.Log(LogLevel.Verbose, errorMessage);
                    if (model_.Command.Display == Display.Full)
                    {
                        WixBA.Message(errorMessage);
                    }
                    model_.Result = unchecked((int)0x80070643); // ERROR_INSTALL_FAILURE
                    this.State = InstallationState.Failed;
                }
                else
                {
                    bool platformUnsupported = false;
                    // A bundle limited to x64 running on a 32-bit OS fails with the
                    // platform-unsupported code.
                    if (this.model_.OnlyX64 && !Environment.Is64BitOperatingSystem)
                    {
                        // If anything here throws, the exception is dropped and
                        // platformUnsupported stays false, so the downgrade, upgrade and plan
                        // checks below still run.
                        try // all we are trying to do is display the message to the user if we can
                        {
                            uint ERROR_INSTALL_PLATFORM_UNSUPPORTED = 0x80070661;
                            Win32Exception win32Exception = new Win32Exception((int)ERROR_INSTALL_PLATFORM_UNSUPPORTED);
                            if (model_.Command.Display == Display.Full)
                            {
                                WixBA.Message(win32Exception.Message);
                            }
                            // Casting the uint code to int gives the negative HRESULT value stored
                            // as the result.
                            model_.Result = (int)ERROR_INSTALL_PLATFORM_UNSUPPORTED;
                            this.State = InstallationState.Failed;
                            platformUnsupported = true;
                        }
                        catch (Exception)
                        {
                        }
                    }

                    if (!platformUnsupported)
                    {
                        // Check if launched downgrade or installed version is newer.
                        if (this.Downgrade)
                        {
                            this.State = InstallationState.DetectedNewer;
                        }
                        else if (this.Upgrade)
                        {
                            this.State = InstallationState.DetectedUpgrade;
                        }

                        // Layout runs its own plan; any display other than Full plans the
                        // command's action automatically; Full waits for the user to choose a
                        // command.
                        if (LaunchAction.Layout == model_.Command.Action)
                        {
                            WixBA.PlanLayout();
                        }
                        else if (Display.Full != model_.Command.Display)
                        {
                            model_.Engine.Log(LogLevel.Verbose, "Invoking automatic plan for non-interactive mode.");
                            WixBA.Plan(model_.Command.Action);
                        }
                    }
                }
            }
            else
            {
                // A failed detection keeps the engine's status as the result.
                model_.Result = e.Status;
                this.State = InstallationState.Failed;
            }
            // Every failure path of this handler ends in WixBA.MaybeClose; successful detection
            // leaves the window open.
            if (InstallationState.Failed == this.State) WixBA.MaybeClose();

        }

        private void PlanPackageBegin(object sender, PlanPackageBeginEventArgs e)
        {
            // The package whose id matches the engine string variable MbaNetfxPackageId (ordinal,
            // case-sensitive) is requested as None, so it is never planned; without that variable
            // nothing changes.
            if (model_.Engine.StringVariables.Contains("MbaNetfxPackageId") && e.PackageId.Equals(model_.Engine.StringVariables["MbaNetfxPackageId"], StringComparison.Ordinal))
            {
                e.State = RequestState.None;
            }
        }

        /// <summary>
        /// Called when the plan is complete.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void PlanComplete(object sender, PlanCompleteEventArgs e)
        {
            if (0 <= e.Status)
            {
                // The current state is captured before the switch so that ExecuteError and
                // ApplyComplete can tell an undone apply from a finished one.
                this.PreApplyState = this.State;
                this.State = InstallationState.Applying;
                // Apply gets the window handle the view stored in ViewWindowHandle, which must be
                // set before planning completes.
                model_.Engine.Apply(this.ViewWindowHandle);
            }
            else
            {
                // A failed plan stores its status, sets Failed and calls MaybeClose without
                // applying.
                model_.Result = e.Status;
                this.State = InstallationState.Failed;
                WixBA.MaybeClose();
            }
        }

        private void ApplyBegin(object sender, ApplyBeginEventArgs e)
        {
            // Retry counts apply per run, so a new apply gives every package three download
            // attempts again.
            this.downloadRetries.Clear();
        }

        private void CacheAcquireBegin(object sender, CacheAcquireBeginEventArgs e)
        {
            // Recorded when acquisition begins and read when it completes.
            this.cachePackageStart = DateTime.Now;
        }

        private void CacheAcquireComplete(object sender, CacheAcquireCompleteEventArgs e)
        {
            // A null id is replaced by an empty string; the duration is wall-clock milliseconds
            // since CacheAcquireBegin.
            AddPackageTelemetry("Cache", e.PackageOrContainerId ?? String.Empty, DateTime.Now.Subtract(this.cachePackageStart).TotalMilliseconds, e.Status);
        }

        private void ExecutePackageBegin(object sender, ExecutePackageBeginEventArgs e)
        {

            // The begin event is sent for every package, including ones the engine will skip.
            InstallerEventPackageBegin eventPackageBegin = new InstallerEventPackageBegin(e.PackageId, e.ShouldExecute);
            eventPackageBegin.Send();

            if (e.ShouldExecute)
            {
                this.executePackageStart = DateTime.Now;
                CurrentPackage = e.PackageId;
            }
            else
            {
                // MinValue marks a skipped package, so ExecutePackageComplete records no timing
                // for it.
                this.executePackageStart = DateTime.MinValue;
            }

        }

        private void ExecutePackageComplete(object sender, ExecutePackageCompleteEventArgs e)
        {

            // Only timed packages produce telemetry, and the start is reset so a later completion
            // is not timed twice.
            if (this.executePackageStart > DateTime.MinValue)
            {
                AddPackageTelemetry("Execute", e.PackageId, DateTime.Now.Subtract(this.executePackageStart).TotalMilliseconds, e.Status);
                this.executePackageStart = DateTime.MinValue;
            }

            // Cleared after each package so the UI shows no name between packages.
            CurrentPackage = "";

            // Tests the lowercase hex text: status -2147023293 prints as "80070643", which
            // contains "643", so it matches, as does any other code whose hex digits contain that
            // run.
            if (e.Status.ToString("x").Contains("643"))
            {
                // Below OS major version 10, a help page is opened through the shell; a failure to
                // open it is logged and sent as an error event, and execution continues.
                if (Environment.OSVersion.Version.Major < 10) // not windows 10
                {
                    model_.Engine.Log(LogLevel.Verbose, string.Format("Not running on Windows 10 ({0}.{1})", Environment.OSVersion.Version.Major, Environment.OSVersion.Version.Minor));
                    model_.Engine.Log(LogLevel.Verbose, string.Format("Opening Generic Missing Redist Web HelpPage"));
                    try
                    {
                        String assetUrl = @"http://help.example/missing-redist";
                        Process.Start(assetUrl);
                        InstallerOpenURLEvent openUrlEvent = new InstallerOpenURLEvent(assetUrl);
                        openUrlEvent.Send();
                    }
                    catch (Exception ex)
                    {
                        model_.Engine.Log(LogLevel.Verbose, string.Format("Error opening URL for Generic Missing Redist Web HelpPage"));
                        model_.Engine.Log(LogLevel.Verbose, ex.Message);

                        InstallerEventError installerEventError = new InstallerEventError("ExecutePackageComplete", ex);
                        installerEventError.Send();
                    }
                }

                // Runtime logs are sent for every matching status whatever the OS version; the
                // status is not changed, so the engine continues.
                ServerCalls.SendRuntimeLogs(LogFile); //We had runtime error, but we'll just continue with the install

            }

            // The status is sent both as an integer and as lowercase hex, for example
            // "0x80070643".
            var packageComplete = new InstallerEventPackageComplete(e.PackageId, "0x" + e.Status.ToString("x"), e.Status);
            packageComplete.Send();
        }


        /// <summary>
        /// Looks under the local machine's Installer classes key in the default registry view; true
        /// only if the named value exists, and any exception gives false.
        /// </summary>
        private bool IsRuntimePresent(string key, string valueName)
        {
            try
            {
                using RegistryKey baseKey = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Default);
                using RegistryKey subKey = baseKey.OpenSubKey(@"SOFTWARE\Classes\Installer\" + key);
                if (subKey!=null)
                {
                    object regObject = subKey.GetValue(valueName);
                    if (regObject != null)
                        return true;
                }
            }
            catch (Exception)
            {
            }
            return false;

        }

        /// <summary>
        /// Builds a space-prefixed list of labels for each registry entry found, for example " 2010
        /// x64 2013 x86"; with none found it returns an empty string.
        /// </summary>
        private string InspectVCRuntimes()
        {
            string passString = "";
            if (IsRuntimePresent("Products\\1af2a8da7e60d0b429d7e6453b3d0182", "ProductName"))
                passString = passString + " 2005 x64";

            if (IsRuntimePresent("Products\\c1c4f01781cc94c4c8fb1542c0981a2a", "ProductName"))
                passString = passString + " 2005 x86";

            if (IsRuntimePresent("Products\\67D6ECF5CD5FBA732B8B22BAC8DE1B4D", "ProductName"))
                passString = passString + " 2008 x64";

            if (IsRuntimePresent("Products\\6E815EB96CCE9A53884E7857C57002F0", "ProductName"))
                passString = passString + " 2008 x86";

            if (IsRuntimePresent("Products\\1926E8D15D0BCE53481466615F760A7F", "ProductName"))
                passString = passString + " 2010 x64";

            if (IsRuntimePresent("Products\\1D5E3C0FEDA1E123187686FED06E995A", "ProductName"))
                passString = passString + " 2010 x86";

            if (IsRuntimePresent("Dependencies\\{ca67548a-5ebe-413a-b50c-4b9ceb6d66c6}", "DisplayName"))
                passString = passString + " 2012 x64";

            if (IsRuntimePresent("Dependencies\\{33d1fd90-4274-48a1-9bc1-97e33d9c2d6f}", "DisplayName"))
                passString = passString + " 2012 x86";

            if (IsRuntimePresent("Dependencies\\{050d4fc8-5d48-4b8f-8972-47c82c46020f}", "DisplayName"))
                passString = passString + " 2013 x64";

            if (IsRuntimePresent("Dependencies\\{f65db027-aff3-4070-886a-0d87064aabb1}", "DisplayName"))
                passString = passString + " 2013 x86";

            if (IsRuntimePresent("Dependencies\\{d992c12e-cab2-426f-bde3-fb8c53950b0d}", "DisplayName"))
                passString = passString + " 2015 x64 (24215.1)";

            if (IsRuntimePresent("Dependencies\\{e2803110-78b3-4664-a479-3611a381656a}", "DisplayName"))
                passString = passString + " 2015 x86 (24215.1)";

            if (IsRuntimePresent("Dependencies\\{323dad84-0974-4d90-a1c1-e006c7fdbb7d}", "DisplayName"))
                passString = passString + " 2015 x64 (24212)";

            if (IsRuntimePresent("Dependencies\\{23658c02-145e-483d-ba6b-1eb82c580529}", "DisplayName"))
                passString = passString + " 2015 x86 (24212)";

            if (IsRuntimePresent("Dependencies\\{f144e08f-9cbe-4f09-9a8c-f2b858b7ee7f}", "DisplayName"))
                passString = passString + " 2015 x64 (24210)";

            if (IsRuntimePresent("Dependencies\\{23658c02-145e-483d-ba6b-1eb82c580529}", "DisplayName"))
                passString = passString + " 2015 x86 (24210)";
            return passString;
        }

        /// <summary>
        /// Scans every service but keeps only "msiserver" (case-insensitive), producing text such
        /// as "msiserver( Running, Manual );".
        /// </summary>
        private string InspectServices()
        {
            string returnString = string.Empty;
            try
            {
                ServiceController[] services = ServiceController.GetServices();
                foreach (ServiceController service in services)
                {
                    if (!string.IsNullOrEmpty(service.ServiceName) && service.ServiceName.Equals("msiserver", StringComparison.InvariantCultureIgnoreCase))
                    {
                        returnString += service.ServiceName + "( " + service.Status + ", "+GetServiceStartMode(service.ServiceName)+" );";
                    }

                }
            }
            catch(Exception ex)
            {
                InstallerEventError eventServiceInspectError = new InstallerEventError("InspectServices",ex);
                eventServiceInspectError.Send();
            }

            return returnString;
        }

        private string GetServiceStartMode(string serviceName)
        {
            // Backslashes and single quotes are escaped for the WQL string literal, so a name O'x
            // becomes O\'x; a null name becomes empty.
            string escapedName = (serviceName ?? string.Empty).Replace("\\", "\\\\").Replace("'", "\\'");
            string query = string.Format("SELECT * FROM Win32_Service WHERE Name = '{0}'", escapedName);
            using ManagementObjectSearcher searcher = new ManagementObjectSearcher(query);
            if (searcher == null)
            {
                return "<null>";
            }
            try
            {
                using ManagementObjectCollection queryCollection = searcher.Get();
                // Returns the first matching service's StartMode, with "Auto" shown as
                // "Automatic"; no match or an exception returns "<null>".
                foreach (ManagementObject m in queryCollection)
                {
                    string startMode = m.GetPropertyValue("StartMode").ToString();
                    return startMode == "Auto" ? "Automatic" : startMode;
                }
            }
            catch (Exception ex)
            {
                InstallerEventError getServiceStartModeErrorEvent = new InstallerEventError("GetServiceStartMode", ex);
                getServiceStartModeErrorEvent.Send();
                return "<null>";
            }
            return "<null>";

        }

        private void DisplayGenericErrorDialog(Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // Only Full display shows the dialog; in other modes e.Result is left untouched.
            if (model_.Command.Display != Display.Full) return;
            InstallerGenericErrorDialogEvent genericDialogEvent = new InstallerGenericErrorDialogEvent();
            genericDialogEvent.Send();
            // The dialog text is two localised lines plus the error code and message; e.Result
            // changes only when the dialog returns something other than None.
            Result result = WixBA.ShowError(Brivonix.UI.Localisation.strings.CrashDetectedRestartRequired + "\n\n" + Brivonix.UI.Localisation.strings.CrashDetectedContactSupport+"\n\n"+e.ErrorCode+": "+e.ErrorMessage, 0);
            if (result != Result.None)
            {
                e.Result = result;
            }
        }

        private void ExecuteError(object sender, Microsoft.Tools.WindowsInstallerXml.Bootstrapper.ErrorEventArgs e)
        {
            // Each listed code first sends its own telemetry; 1303, 1722, 1935 and 2753 return
            // right after the generic dialog, which skips the cancel and message handling below.
            switch (e.ErrorCode)
            {
                case 350:
                    RebootRequiredEvent restartRequiredEvent = new RebootRequiredEvent(e.ErrorMessage, e.ErrorType);
                    restartRequiredEvent.Send();
                    break;
                case 1303:
                    // Environment.TickCount is the millisecond count since system start, attached
                    // to the event.
                    InstallerErrorEvent installer1303ErrorEvent = new InstallerErrorEvent(e.ErrorMessage, e.ErrorType, 1303, Environment.TickCount);
                    installer1303ErrorEvent.Send();
                    DisplayGenericErrorDialog(e);
                    return;
                case 1602:
                    model_.Engine.Log(LogLevel.Verbose, string.Format("ExecuteError - User Refused Elevation: {0}, ({1})", e.ErrorMessage, e.ErrorType));
                    break;
                case 1722:
                    // The service inspection runs synchronously here, so a slow WMI query delays
                    // the engine's error callback.
                    Installer1722ErrorEvent installer1722ErrorEvent = new Installer1722ErrorEvent(e.ErrorMessage, e.ErrorType, Environment.TickCount,InspectServices());
                    installer1722ErrorEvent.Send();
                    DisplayGenericErrorDialog(e);
                    return;
                case 1935:
                    Installer1935ErrorEvent installer1935ErrorEvent = new Installer1935ErrorEvent(e.ErrorMessage, e.ErrorType, Environment.TickCount, InspectVCRuntimes());
                    installer1935ErrorEvent.Send();
                    DisplayGenericErrorDialog(e);
                    return;
                case 2203:
                    Installer2203ErrorEvent installer2203ErrorEvent = new Installer2203ErrorEvent(e.ErrorMessage, e.ErrorType, InspectServices());
                    installer2203ErrorEvent.Send();
                    break;
                case 2753:
                    InstallerErrorEvent installer2753ErrorEvent = new InstallerErrorEvent(e.ErrorMessage, e.ErrorType,2753, Environment.TickCount);
                    installer2753ErrorEvent.Send();
                    DisplayGenericErrorDialog(e);
                    return;
                default:
                    InstallerEventError genericErrorEvent = new InstallerEventError(e.ErrorCode, e.ErrorMessage, e.ErrorType);
                    genericErrorEvent.Send();
                    break;
            }
            // Taken so that Cancelled, State and Message are read and changed together with the
            // other callbacks.
            lock (this)
            {
                if (!this.Cancelled)
                {
                    // Code 1223 during Applying restores the pre-apply state and returns with no
                    // result; ApplyComplete then sees State equal to PreApplyState and does not
                    // mark the run as failed.
                    if (InstallationState.Applying == this.State && 1223 == e.ErrorCode)
                    {
                        this.State = this.PreApplyState;
                        return;
                    }
                    else
                    {
                        // Every other error's text becomes the displayed message, in every display
                        // mode.
                        this.Message = e.ErrorMessage;
                        if (model_.Command.Display == Display.Full)
                        {
                            if (ErrorType.HttpServerAuthentication == e.ErrorType || ErrorType.HttpProxyAuthentication == e.ErrorType)
                            {
                                // Proxy or server authentication errors are answered TryAgain
                                // without showing a dialog.
                                e.Result = Result.TryAgain;
                                return;
                            }
                            else
                            {
                                // Only the low four bits of UIHint are passed on; for example a
                                // hint of 0x21 becomes 1.
                                Result result = WixBA.ShowError(e.ErrorMessage, e.UIHint & 15);
                                if (Result.None != result)
                                {
                                    e.Result = result;
                                    return;
                                }
                            }
                        }
                    }
                }
                else
                {
                    // After a user cancel, every remaining error is answered Cancel without any
                    // dialog.
                    e.Result = Result.Cancel;
                }
            }
        }

        /// <summary>
        /// Called when the engine encounters a download it needs to complete the operation.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ResolveSource(object sender, ResolveSourceEventArgs e)
        {
            int retries = 0;
            // A missing id leaves retries at 0; the count is stored before deciding, so the first
            // call stores 1 and asks to download.
            this.downloadRetries.TryGetValue(e.PackageOrContainerId, out retries);
            this.downloadRetries[e.PackageOrContainerId] = retries + 1;
            // Download is chosen only while fewer than three earlier attempts exist and a source
            // is given: calls one to three download, and the fourth returns Ok.
            e.Result = (retries < 3 && !String.IsNullOrEmpty(e.DownloadSource)) ? Result.Download : Result.Ok;
        }

        /// <summary>
        /// Called when the install is complete.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void ApplyComplete(object sender, ApplyCompleteEventArgs e)
        {
            // The result is stored and MaybeClose is called before the final state is set.
            model_.Result = e.Status;
            WixBA.MaybeClose();

            // A State equal to PreApplyState means ExecuteError already undid the apply (code
            // 1223), so neither Applied nor Failed is set.
            if (this.State != this.PreApplyState)
            {
                if (0 <= e.Status) // Success.
                {
                    this.State = InstallationState.Applied;
                }
                else // Failure.
                {
                    Win32Exception win32Exception = new Win32Exception(e.Status);
                    String output = win32Exception.Message;
                    // For example status -2147023293 gives "0x80070643 - " followed by the Win32
                    // text for that code.
                    ErrorText = "0x" + e.Status.ToString("x") + " - " + output;
                    this.State = InstallationState.Failed;
                }
            }
        }

        /// <summary>
        /// Called when the engine begins update detection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectUpdateBegin(object sender, DetectUpdateBeginEventArgs e)
        {
            // An update check is accepted only when no earlier check failed, the action is not
            // Uninstall, and the display is Full; otherwise e.Result is left as the engine set it.
            if (UpdateState.Failed != this.updateState_ && LaunchAction.Uninstall != model_.Command.Action && Display.Full == model_.Command.Display)
            {
                this.updateState_ = UpdateState.Checking;
                e.Result = Result.Ok;
            }
        }

        /// <summary>
        /// Called when the engine detects an update to the bundle.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectUpdate(object sender, DetectUpdateEventArgs e)
        {
            // The same text is both logged and sent as an update event.
            model_.Engine.Log(LogLevel.Verbose, string.Format("Potential update v{0} from '{1}'; current version: v{2}", e.Version, e.UpdateLocation, model_.Version));
            InstallerEventUpdate updateEvent = new InstallerEventUpdate(string.Format("Potential update v{0} from '{1}'; current version: v{2}", e.Version, e.UpdateLocation, model_.Version));
            updateEvent.Send();
            // A strictly newer version registers the update location and size with no hash; an
            // equal or older one is marked Current and the update is answered Cancel.
            if (e.Version > model_.Version)
            {
                model_.Engine.SetUpdate(null, e.UpdateLocation, e.Size, UpdateHashType.None, null);
                this.updateState_ = UpdateState.Available;
                e.Result = Result.Ok;
            }
            else if (e.Version <= model_.Version)
            {
                this.updateState_ = UpdateState.Current;
                e.Result = Result.Cancel;
            }
        }

        /// <summary>
        /// Called when the engine completes update detection.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectUpdateComplete(object sender, DetectUpdateCompleteEventArgs e)
        {
            // The first failed update search marks Failed and starts detection again; since
            // DetectUpdateBegin skips the check in the Failed state, the second detection runs
            // without updates.
            if (UpdateState.Failed != this.updateState_ && 0 > e.Status)
            {
                this.updateState_ = UpdateState.Failed;
                model_.Engine.Log(LogLevel.Verbose, string.Format("Failed to locate an update, status of 0x{0:X8}. Re-detecting with updates disabled.", e.Status));

                model_.Engine.Detect();
            }
            else if (LaunchAction.Uninstall == model_.Command.Action || UpdateState.Initializing == this.updateState_ || UpdateState.Checking == this.updateState_)
            {
                this.updateState_ = UpdateState.Unknown;
            }
        }

        /// <summary>
        /// Called when the engine detects a related bundle.
        /// Records whether it is a downgrade or an upgrade.
        /// </summary>
        /// <param name="sender"></param>
        /// <param name="e"></param>
        private void DetectedRelatedBundle(object sender, DetectRelatedBundleEventArgs e)
        {
            // Downgrade sets Downgrade and MajorUpgrade sets Upgrade; other related operations
            // change nothing.
            if (RelatedOperation.Downgrade == e.Operation)
            {
                this.Downgrade = true;
            }
            else if (RelatedOperation.MajorUpgrade == e.Operation)
            {
                this.Upgrade = true;
            }
        }

        private void ParseCommandLine()
        {
            //case-insensitive search for override in the built-in arguments list
            String[] args = model_.Command.GetCommandLineArgs();

            // Three switches are recognised; the InstallFolder prefix is case-insensitive, while
            // the DLM and AutoClose switch names must match case exactly.
            for (int inx = 0; args.Length > inx; ++inx)
            {
                if (args[inx].StartsWith("InstallFolder=", StringComparison.InvariantCultureIgnoreCase))
                {
                    // Splitting at the first '=' keeps any later '=' in the value; Path.Combine
                    // keeps a rooted value as given ("D:\App") and puts a relative one under the
                    // current directory ("Apps" becomes cwd\Apps).
                    string[] parts = args[inx].Split(new char[] { '=' }, 2);
                    // Assigning through the property sets the override flag, rebuilds the drive
                    // information and sends the free-space event.
                    InstallDirectory = Path.Combine(Environment.CurrentDirectory, parts[1]);
                }
                else if (args[inx].StartsWith("-DLM=", StringComparison.InvariantCulture) || args[inx].StartsWith("/DLM=", StringComparison.InvariantCulture))
                {
                    string[] parts = args[inx].Split(new char[] { '=' }, 2);
                    // DLM values are compared case-insensitively, and an unrecognised value leaves
                    // WixBA.DLMMode unchanged.
                    if (2 == parts.Length)
                    {
                        if (parts[1].Equals("sync", StringComparison.InvariantCultureIgnoreCase))
                        {
                            WixBA.DLMMode = DLMMode.Sync;
                        }
                        else if (parts[1].Equals("async", StringComparison.InvariantCultureIgnoreCase))
                        {
                            WixBA.DLMMode = DLMMode.Async;
                        }
                        else if (parts[1].Equals("no", StringComparison.InvariantCultureIgnoreCase))
                        {
                            WixBA.DLMMode = DLMMode.None;
                        }
                    }
                }
                else if (args[inx].Equals("-AutoClose", StringComparison.InvariantCulture) || args[inx].Equals("/AutoClose", StringComparison.InvariantCulture))
                {
                    // Only the exact "-AutoClose" or "/AutoClose" forms set AutoClose; there is no
                    // value to parse.
                    WixBA.AutoClose = true;
                }
            }
        }

        /// <summary>
        /// Adds two entries per package: prefix "Cache", id "P1", 1234.5 ms and status 0 give
        /// "CacheTime_P1"="1234.5" (current-culture number format) and "CacheResult_P1"="0x0".
        /// </summary>
        private void AddPackageTelemetry(string prefix, string id, double time, int result)
        {
            if (id == null)
            {
                id = "";
            }

            string key = string.Format("{0}Time_{1}", prefix, id);
            string value = time.ToString();
            model_.AddTelemetry(key, value);

            key = string.Format("{0}Result_{1}", prefix, id);
            value = "0x" + result.ToString("x");
            model_.AddTelemetry(key, value);
        }

        // return true if the OK to cancel
        public bool MaybeCancel()
        {
            // Outside Applying no confirmation is asked and true is returned, so a direct call
            // then counts as an allowed cancel.
            if (!CancelEnabled)
            {
                return true;
            }
            // Modal Yes/No box owned by Owner; only Yes allows the cancel, and No or closing the
            // box returns false.
            MessageBoxResult confirm = MessageBox.Show(this.Owner, Brivonix.Install.Resources.InstallStrings.ConfirmCancel, Brivonix.Install.Resources.InstallStrings.ErrorTitle, MessageBoxButton.YesNo, MessageBoxImage.Error);
            if (confirm == MessageBoxResult.Yes)
            {
                return true;
            }
            return false;
        }
    }
}
