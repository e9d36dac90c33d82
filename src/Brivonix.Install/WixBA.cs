using System;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Text;
using System.Windows;
using System.Windows.Threading;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using System.IO;
using Microsoft.Win32;
using System.Reflection;
using System.Diagnostics;
using Brivonix.Delivery;
using Brivonix.Analytics.Client;

[assembly: BootstrapperApplication(typeof(Brivonix.Install.WixBA))]

namespace Brivonix.Install
{
	public class WixBA : BootstrapperApplication
	{
		private static string dir_;
		public static string PayloadDir
		{
			get { return dir_; }
		}

		static object locker_ = new object();

		private static Model model_;
		private static RootView view_;
		private static RootViewModel viewModel_;
		private static Dispatcher dispatcher_;
		private static SimpleMutex runOnce_;
		private static string campaign_;

		private static DLMMode dlmMode_ = DLMMode.Sync;
		public static DLMMode DLMMode
		{
			get { return dlmMode_; }
			set { dlmMode_ = value; }
		}

		private static bool autoClose_ = false;
		public static bool AutoClose
		{
			get { return autoClose_; }
			set { autoClose_ = value; }
		}

		public static void Plan(LaunchAction action)
		{
			model_.PlannedAction = action;
			model_.Engine.Plan(model_.PlannedAction);

			InstallerEventPlan pe = new InstallerEventPlan(action);
			pe.Send();
		}

		public static void PlanLayout()
		{
			if (string.IsNullOrEmpty(model_.Command.LayoutDirectory))
			{
				model_.LayoutDirectory = Directory.GetCurrentDirectory();

				if (model_.Command.Display == Display.Full)
				{
					dispatcher_.Invoke(new System.Action(() =>
					{
						System.Windows.Forms.FolderBrowserDialog dlg = new System.Windows.Forms.FolderBrowserDialog();
						dlg.RootFolder = Environment.SpecialFolder.MyComputer;
						dlg.SelectedPath = model_.LayoutDirectory;
						System.Windows.Forms.DialogResult result = dlg.ShowDialog();

						if (System.Windows.Forms.DialogResult.OK == result)
						{
							model_.LayoutDirectory = dlg.SelectedPath;
							Plan(model_.Command.Action);
						}
						else
						{
							view_.Close();
						}
					}));
				}
				else
				{
					Plan(model_.Command.Action);
				}
			}
			else
			{
				model_.LayoutDirectory = model_.Command.LayoutDirectory;
				Plan(model_.Command.Action);
			}
		}

		public static void Message(string message)
		{
			if (view_ == null)
			{
				return;
			}

			view_.Dispatcher.Invoke(new System.Action(() =>
			{
				MessageBox.Show(message, Brivonix.Install.Resources.InstallStrings.ErrorTitle, MessageBoxButton.OK, MessageBoxImage.Hand);
				view_.Close();
			}));
		}

		public static void MaybeClose()
		{
			switch (model_.Command.Display)
			{
				case Display.Passive:
					if (model_.Result >= 0 && model_.PlannedAction == LaunchAction.Install &&
						viewModel_.PreApplyState == InstallationState.DetectedAbsent &&
						viewModel_.State == InstallationState.Applying && dlmMode_ != DLMMode.None)
					{
						// Successfully installed, launch DLM
						LaunchDLM(false);
					}
					model_.Engine.Log(LogLevel.Verbose, "Automatically closing the window for non-interactive install.");
					view_.Dispatcher.BeginInvoke(new System.Action(() =>
					{
						view_.Close();
					}));
					break;
				case Display.Full:
					if (model_.Result >= 0 && model_.PlannedAction == LaunchAction.UpdateReplace)
					{
						// Successfully updated, close window to avoid annoying users
						model_.Engine.Log(LogLevel.Verbose, "Automatically closing the window since update successful.");
						view_.Dispatcher.BeginInvoke(new System.Action(() =>
						{
							view_.Close();
						}));
					}
					else if (model_.Result >= 0 && model_.PlannedAction == LaunchAction.Install &&
						viewModel_.PreApplyState == InstallationState.DetectedAbsent &&
						viewModel_.State == InstallationState.Applying && dlmMode_ != DLMMode.None)
					{
						// Successfully installed, close window to avoid annoying users
						// Also launch DLM
						LaunchDLM(dlmMode_ == DLMMode.Async ? false : true);
						model_.Engine.Log(LogLevel.Standard, "Automatically closing the window since install successful.");
						view_.Dispatcher.BeginInvoke(new System.Action(() =>
						{
							view_.Close();
						}));
					}
					else if (autoClose_)
					{
						model_.Engine.Log(LogLevel.Verbose, "Automatically closing the window by request.");
						view_.Dispatcher.BeginInvoke(new System.Action(() =>
						{
							view_.Close();
						}));
					}
					break;
				default:
					if (model_.Result >= 0 && model_.PlannedAction == LaunchAction.Install &&
						viewModel_.PreApplyState == InstallationState.DetectedAbsent &&
						viewModel_.State == InstallationState.Applying && dlmMode_ != DLMMode.None)
					{
						// Successfully installed, launch DLM
						LaunchDLM(false);
					}
					dispatcher_.InvokeShutdown();
					break;
			}
		}

		public static void LaunchDLM(bool withWebPage)
		{
			string dlm = GetTitleValueFromRegistry("DLM");
			if (!string.IsNullOrEmpty(dlm) && System.IO.File.Exists(dlm))
			{
				ProcessStartInfo psi = new ProcessStartInfo(dlm);
				psi.UseShellExecute = true;
				psi.WorkingDirectory = model_.InstallDirectory;
				psi.Arguments = "--mode=" + DLMMode.ToString();

				try
				{
					Log(LogLevel.Standard, "Launching - " + dlm);
					Process.Start(psi);
				}
				catch (Exception e)
				{
					Log(LogLevel.Error, "Error Opening - " + dlm + " -> " + e.Message);

					InstallerEventError err = new InstallerEventError(
						"Error Opening - " + dlm + " -> " + e.Message);
					err.Send();
				}
			}

			if (withWebPage)
			{
				UriBuilder builder = new UriBuilder("http://redirect.example/wixid");
				string query = "gtid=" + model_.GTID + "&gamename=" + model_.GameShortName;
				if (!string.IsNullOrEmpty(model_.PartnerID))
				{
					query += "&partner_id=" + Uri.EscapeDataString(model_.PartnerID);
				}
				if (!string.IsNullOrEmpty(model_.BrandingName))
				{
					query += "&branding_name=" + Uri.EscapeDataString(model_.BrandingName);
				}
				if (!string.IsNullOrEmpty(campaign_))
				{
					query += "&ad_campaign=" + Uri.EscapeDataString(campaign_);
				}
				builder.Query = query;

				Log(LogLevel.Standard, "Opening - " + builder);

				try
				{
					Process.Start(builder.Uri.AbsoluteUri);
				}
				catch (Exception ex)
				{
					string lastError = Marshal.GetLastWin32Error().ToString();

					Log(LogLevel.Error, "Error Opening - " + builder + " -> " + ex.Message);

					var err = new InstallerEventError(
						"Error Opening - " + builder + " -> " + ex.Message);
					err.SetProperty("error_code", lastError, DataType.Integer);
					err.Send();
				}
			}
		}

		public static Result ShowError(string message, int code)
		{
			MessageBoxResult result = MessageBoxResult.None;

			bool isUnknown = false;
			MessageBoxButton msgbox = MessageBoxButton.OK;
			switch (code)
			{
				case 0: msgbox = MessageBoxButton.OK; break;
				case 1: msgbox = MessageBoxButton.OKCancel; break;
				case 3: msgbox = MessageBoxButton.YesNoCancel; break;
				case 4: msgbox = MessageBoxButton.YesNo; break;
				default: isUnknown = true; break;
			}

			view_.Dispatcher.Invoke(new System.Action(() =>
				{
					result = MessageBox.Show(view_, message, Brivonix.Install.Resources.InstallStrings.ErrorTitle, msgbox, MessageBoxImage.Hand);
				}));

			if (isUnknown)
			{
				return Result.None;
			}

			return (Result)result;
		}

		public static void ShowHelp()
		{
			lock (locker_)
			{
				if (view_ == null)
				{
					MaybeClose();
					return;
				}
				view_.ShowHelp();
			}
		}

		public static void Log(LogLevel level, string message)
		{
			model_.Engine.Log(level, message);
		}

		private static string GetTitleValueFromRegistry(string keyName)
		{
			try
			{
				using RegistryKey bk = RegistryKey.OpenBaseKey(
					RegistryHive.LocalMachine, RegistryView.Default);
				string rk = @"Software\Brivonix\" + model_.GameShortName;
				using RegistryKey gameKey = bk.OpenSubKey(rk);
				if (gameKey != null)
				{
					object v = gameKey.GetValue(keyName);
					if (v != null)
					{
						return v.ToString();
					}
				}
				else
				{
					using RegistryKey bk64 = RegistryKey.OpenBaseKey(
						RegistryHive.LocalMachine, RegistryView.Registry64);
					using var gameKey64 = bk64.OpenSubKey(rk);
					if (gameKey64 != null)
					{
						object v = gameKey64.GetValue(keyName);
						if (v != null)
						{
							return v.ToString();
						}
					}
				}
			}
			catch (Exception err)
			{
				Log(LogLevel.Error, "GetTitleValueFromRegistry(" + keyName + ") " + err.Message);
			}
			return null;
		}

		private void Analytics_OnSendFailed(object sender, OnSendFailedEventArgs e)
		{
			Log(LogLevel.Error, "Analytics_OnSendFailed - " + e.ToString());
		}

		protected override void Run()
		{
			Engine.Log(LogLevel.Verbose, "Running the WiX BA.");

			Brivonix.Analytics.Client.Analytics.DataSender = AzureQueueDataSender.GetDefault();
			Brivonix.Analytics.Client.Analytics.OnError += Analytics_OnSendFailed;

			dir_ = System.IO.Path.GetDirectoryName(Assembly.GetExecutingAssembly().Location); 
			model_ = new Model(this);
			viewModel_ = new RootViewModel(model_);

			// Setup installer state and always send installer start info
			InstallStartup();

			bool alreadyRunning = AlreadyRunning();
			if (alreadyRunning)
			{
				viewModel_.State = InstallationState.AnotherRunning;
				Engine.Log(LogLevel.Verbose, "Another identical installer is already running");

				InstallerEventAlreadyRunning alreadyEvent = new InstallerEventAlreadyRunning();
				alreadyEvent.Send();
			}

			dispatcher_ = Dispatcher.CurrentDispatcher;

			lock (locker_)
			{
				if (model_.Command.Display == Display.Full ||
					model_.Command.Display == Display.Passive)
				{
					Engine.Log(LogLevel.Verbose, "Creating a UI.");
					view_ = new RootView(viewModel_);
					viewModel_.Owner = view_;

					view_.Loaded += (object sender, RoutedEventArgs e) =>
					{
						model_.Engine.CloseSplashScreen();
					};

					view_.Show();
					if (!alreadyRunning)
					{
						Engine.Detect(viewModel_.ViewWindowHandle);
					}
				}
				else if (!alreadyRunning)
				{
					Engine.Detect();
				}
				else
				{
					dispatcher_.BeginInvokeShutdown(DispatcherPriority.Normal);
				}
			}

			Dispatcher.Run();

			if (!alreadyRunning && model_.PlannedAction == LaunchAction.Uninstall)
			{
				ServerCalls.SendUninstallMessage(model_.GTID);
			}

			if (runOnce_ != null)
			{
				runOnce_.Dispose();
				runOnce_ = null;
			}

			// Telemetry at the end in case there was an error earlier
			PostTelemetry();

			// Send analytics data
			if (!alreadyRunning)
			{
				var end = new InstallerEventFinished("0x" + model_.Result.ToString("x"));
				end.Send();
			}

			Engine.Quit(model_.Result);
		}

		private bool AlreadyRunning()
		{
			try
			{
				runOnce_ = SimpleMutex.Acquire(model_.GameShortName, model_.Version);
				return runOnce_ == null;
			}
			catch
			{ }
			return true;
		}

		private void InstallStartup()
		{
			ServerCalls.Init(model_);

			// Get the bundle GUID if we have one, create a new one if not
			bool guidExists = false;
			string gTID = GetTitleValueFromRegistry("gTID");
			if (gTID != null)
			{
				Engine.Log(LogLevel.Verbose, "GUID found: " + gTID);
				model_.GTID = gTID;
				guidExists = true;
			}
			else
			{
				model_.GTID = Guid.NewGuid().ToString();
			}

			// Initialize the analytics static data with the install information
			FixedData.SetFixedData(model_.GameShortName, model_.GTID);
			Engine.Log(LogLevel.Verbose, "Analytics Init: " + model_.GameShortName + ", " + model_.GTID);

			// Send analytics data
			InstallerEventStarted started = new InstallerEventStarted(
				model_.Version.ToString(),
				model_.OriginalSourceFile,
				model_.Privileged);
			started.Send();

			// Check for reboot required states
			LogRebootState();

			if (!guidExists)
			{
				HandleTangledExe();
			}
		}

		private void LogRebootState()
		{
			var pendingFileRenameOperations = "";
			var updateExeVolatile = "";

			try
			{
				object value = Microsoft.Win32.Registry.GetValue(
					"HKEY_LOCAL_MACHINE\\System\\CurrentControlSet\\Control\\Session Manager\\",
					"PendingFileRenameOperations", null);
				if (value != null)
				{
					try
					{
						string[] arr = (string[])value;
						value = string.Join(",", arr);
					}
					catch
					{
						// Ignore
					}
					Engine.Log(LogLevel.Verbose, "Reboot Registry Flag? PendingFileRenameOperations: " + value.ToString());
					pendingFileRenameOperations = value.ToString();
				}
			}
			catch
			{
				// Ignore
			}
			try
			{
				object value = Microsoft.Win32.Registry.GetValue(
					"HKEY_LOCAL_MACHINE\\SOFTWARE\\Microsoft\\Updates",
					"UpdateExeVolatile", null);
				if (value != null)
				{
					Engine.Log(LogLevel.Verbose, "Reboot Registry Flag? UpdateExeVolatile: " + value.ToString());
					updateExeVolatile = value.ToString();
				}
			}
			catch
			{
				// Ignore
			}

			// https://msdn.microsoft.com/en-us/library/aa387102(VS.85).aspx
			var sysInfo = new WUApiLib.SystemInformation();
			bool wuApiBool = sysInfo.RebootRequired;
			bool burnBool = model_.RebootRequired;

			Engine.Log(LogLevel.Verbose, "Reboot WUApi: " + wuApiBool);

			if (string.IsNullOrEmpty(pendingFileRenameOperations) &&
				string.IsNullOrEmpty(updateExeVolatile) &&
				wuApiBool == false && burnBool == false)
			{
				// No bad news, don't send event
				return;
			}

			// Notify server, but install still continues
			var rebootRequiredEvent = new RebootRequiredEvent(wuApiBool);
			if (!string.IsNullOrEmpty(pendingFileRenameOperations))
			{
				if (pendingFileRenameOperations.Length < 4096)
				{
					rebootRequiredEvent.SetProperty("pendingfilerenameoperations", pendingFileRenameOperations);
				}
				else
				{
					// Truncate
					rebootRequiredEvent.SetProperty("pendingfilerenameoperations", pendingFileRenameOperations.Substring(0, 4096));
				}
			}
			if (!string.IsNullOrEmpty(updateExeVolatile))
			{
				rebootRequiredEvent.SetProperty("updateexevolatile", updateExeVolatile);
			}
			rebootRequiredEvent.SetProperty("burnrebootrequired", burnBool);
			rebootRequiredEvent.Send();
		}

		private void HandleTangledExe()
		{
			// Get Tangler data
			InstallData idata = new InstallData();
			idata.GTID = model_.GTID;

			idata.TanglerData = null;
			try
			{
				using (Stream fs = File.OpenRead(model_.OriginalSourceFile))
				{
					idata.TanglerData = Shared.Tangling.FileTangler.Untangle(fs);
				}
			}
			catch (Shared.Tangling.TanglerException tex)
			{
				InstallerEventError err = new InstallerEventError(
					"TanglerException: " + tex.Message);
				err.Send();
				return;
			}
			catch (Exception ex)
			{
				var err = new InstallerEventError("HandleTangledExe", ex);
				err.Send();
				return;
			}

			// Send Tangler data, this even if empty so we can tell
			// the difference between a installation that didn't send
			// this event and something really bad
			if (idata.TanglerData != null)
			{
				Engine.Log(LogLevel.Verbose, "Tangled exe.");

				InstallerTangledDataEvent td = new InstallerTangledDataEvent(idata.TanglerData);
				td.Send();

				foreach (var kv in idata.TanglerData)
				{
					Engine.Log(LogLevel.Verbose, kv.Key + ": " + kv.Value);

					if (kv.Key.Equals("partner_id"))
					{
						model_.PartnerID = kv.Value;
					}
					if (kv.Key.Equals("branding_name"))
					{
						model_.BrandingName = kv.Value;
					}
					if (kv.Key.Equals("ad_campaign"))
					{
						campaign_ = kv.Value;
					}
				}
			}
			else
			{
				Engine.Log(LogLevel.Verbose, "Not a tangled exe.");

				InstallerNoTangledDataEvent td = new InstallerNoTangledDataEvent();
				td.Send();
			}

			var srvResponse = ServerCalls.SendInstallerData(idata);
			if (srvResponse != null)
			{
				// To just get the status code
				HttpWebResponse resp = srvResponse as HttpWebResponse;
				if (resp != null)
				{
					Engine.Log(LogLevel.Verbose, "Server replies (" + resp.StatusCode + ")");
				}
			}
		}

		private void PostTelemetry()
		{
			string strResult = "0x" + model_.Result.ToString("x");

			StringBuilder sb = new StringBuilder();
			foreach (var kv in model_.Telemetry)
			{
				sb.AppendFormat("{0}={1}+", kv.Key, kv.Value);
			}
			sb.AppendFormat("Result={0}", strResult);

			Byte[] data = Encoding.UTF8.GetBytes(sb.ToString());

#if !DEBUG
			try
			{
				InstallerEventTelemetary te = new InstallerEventTelemetary(sb.ToString());
				te.Send();
			}
			catch (ArgumentException)
			{
			}
			catch (FormatException)
			{
			}
			catch (OverflowException)
			{
			}
			catch (ProtocolViolationException)
			{
			}
			catch (WebException)
			{
			}
#endif
		}
	}
}
