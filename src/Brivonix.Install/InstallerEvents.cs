/*
 * Defines the analytics events the installer sends, each derived from InstallerEvent, whose
 * constructor sets the category "Installer" and the event name. Subclass constructors then add
 * their values as named properties through SetProperty, SetInt for integers or SetError for a
 * message with its error type.
 */
using System;
using System.Collections.Generic;
using Microsoft.Tools.WindowsInstallerXml.Bootstrapper;
using Brivonix.Analytics.Client;

namespace Brivonix.Install
{
	/// <summary>
	/// Base for installer analytics events: category "Installer", the fixed game name and gtid, and
	/// the event's own values as properties.
	/// </summary>
	public class InstallerEvent : ClientAnalytics
	{
		[AnalyticsProperty("game_short_name", true)]
		public string GameShortName { get; }

		[AnalyticsProperty("gtid", true)]
		public string GTID { get; }

		/// <summary>
		/// Only derived events can be built, each passing its own fixed event name here before
		/// adding properties.
		/// </summary>
		protected InstallerEvent(string name)
		{
			Category = "Installer";
			Event = name;
		}

		/// <summary>
		/// Integers are stored as their decimal text tagged DataType.Integer, so 1722 becomes
		/// "1722".
		/// </summary>
		protected void SetInt(string key, long value)
		{
			SetProperty(key, value.ToString(), DataType.Integer);
		}

		/// <summary>
		/// The error type is stored as its enum member name, beside the message under
		/// error_message.
		/// </summary>
		protected void SetError(string errorMessage, ErrorType errorType)
		{
			SetProperty("error_message", errorMessage);
			SetProperty("error_type", errorType.ToString());
		}
	}

	public class InstallerEventStarted : InstallerEvent
	{
		public InstallerEventStarted(string version, string originalSourceFile, bool privileged) : base("Started")
		{
			SetProperty("version", version);
			SetProperty("source", originalSourceFile);
			SetProperty("privileged", privileged);
		}
	}

	public class RebootRequiredEvent : InstallerEvent
	{
		public RebootRequiredEvent(bool wuApiRebootRequired) : base("Reboot Required")
		{
			SetProperty("wuapirebootrequired", wuApiRebootRequired);
		}

		/// <summary>
		/// Both constructors send the same event name; this one carries error_message and
		/// error_type in place of wuapirebootrequired.
		/// </summary>
		public RebootRequiredEvent(string errorMessage, ErrorType errorType) : base("Reboot Required")
		{
			SetError(errorMessage, errorType);
		}
	}

	public class InstallerTangledDataEvent : InstallerEvent
	{
		public InstallerTangledDataEvent(Dictionary<string, string> tanglerData) : base("Tangled Data")
		{
			// Each tangler entry becomes a property under its own key, so the property set varies
			// with the data; an empty dictionary sends the event with no added properties.
			foreach (var kv in tanglerData)
			{
				SetProperty(kv.Key, kv.Value);
			}
		}
	}

	public class InstallerNoTangledDataEvent : InstallerEvent
	{
		public InstallerNoTangledDataEvent() : base("No Tangled Data") { }
	}

	public class InstallerEventError : InstallerEvent
	{
		public InstallerEventError(string message) : base("Error")
		{
			SetProperty("error_message", message);
		}

		public InstallerEventError(string source, Exception ex) : base("Error")
		{
			SetProperty("source", source);
			// The message is prefixed by the exception's type name, as in "IOException: The disk
			// is full.".
			SetProperty("error_message", ex.GetType().Name + ": " + ex.Message);
		}

		public InstallerEventError(int errorCode, string errorMessage, ErrorType errorType) : base("Error")
		{
			// Unlike the other two constructors, this one stores a code, as an integer, and sets
			// the error type through SetError.
			SetInt("error_code", errorCode);
			SetError(errorMessage, errorType);
		}
	}

	public class InstallerEventAlreadyRunning : InstallerEvent
	{
		public InstallerEventAlreadyRunning() : base("Already Running") { }
	}

	public class InstallerEventPlan : InstallerEvent
	{
		public InstallerEventPlan(LaunchAction action) : base("Plan")
		{
			// The launch action is sent by its enum name, such as Install.
			SetProperty("action", action.ToString());
		}
	}

	public class InstallerEula : InstallerEvent
	{
		public InstallerEula(int acceptedEula) : base("EULA")
		{
			// The value is sent as an integer and not a bool, so values other than 0 and 1 pass
			// through unchanged.
			SetInt("accepted_eula", acceptedEula);
		}
	}

	public class InstallerEventViewEula : InstallerEvent
	{
		public InstallerEventViewEula(bool? dialogResult) : base("View EULA")
		{
			// A missing dialog result is sent as the text "null"; otherwise bool.ToString gives
			// "True" or "False".
			SetProperty("dialog_result", dialogResult.HasValue ? dialogResult.Value.ToString() : "null");
		}
	}

	public class InstallerSettingsView : InstallerEvent
	{
		public InstallerSettingsView() : base("Settings View") { }
	}

	public class InstallerSettingsChange : InstallerEvent
	{
		public InstallerSettingsChange(bool enableTorrents) : base("Settings Change")
		{
			SetProperty("enable_torrents", enableTorrents);
		}
	}

	public class InstallerEventFreeSpace : InstallerEvent
	{
		public InstallerEventFreeSpace(long availableFreeSpace, long requiredSpace, bool isWriteable, string installDirectory) : base("Free Space")
		{
			// Both space figures are sent as integers exactly as given; no comparison between them
			// is made here.
			SetInt("available_free_space", availableFreeSpace);
			SetInt("required_space", requiredSpace);
			SetProperty("is_writeable", isWriteable);
			SetProperty("install_directory", installDirectory);
		}
	}

	public class InstallerEventUpdate : InstallerEvent
	{
		public InstallerEventUpdate(string message) : base("Update")
		{
			SetProperty("message", message);
		}
	}

	public class InstallerEventPackageBegin : InstallerEvent
	{
		public InstallerEventPackageBegin(string packageId, bool shouldExecute) : base("Package Begin")
		{
			SetProperty("package_id", packageId);
			SetProperty("should_execute", shouldExecute);
		}
	}

	public class InstallerOpenURLEvent : InstallerEvent
	{
		public InstallerOpenURLEvent(string url) : base("Open URL")
		{
			SetProperty("url", url);
		}
	}

	public class InstallerEventPackageComplete : InstallerEvent
	{
		public InstallerEventPackageComplete(string packageId, string statusHex, int status) : base("Package Complete")
		{
			// The status is sent twice, as the caller's hex text and as an integer, and the two
			// are not checked against each other.
			SetProperty("package_id", packageId);
			SetProperty("status_hex", statusHex);
			SetInt("status", status);
		}
	}

	public class InstallerGenericErrorDialogEvent : InstallerEvent
	{
		public InstallerGenericErrorDialogEvent() : base("Generic Error Dialog") { }
	}

	public class InstallerErrorEvent : InstallerEvent
	{
		public InstallerErrorEvent(string errorMessage, ErrorType errorType, int errorCode, int tickCount) : base("Installer Error")
		{
			SetError(errorMessage, errorType);
			SetInt("error_code", errorCode);
			SetInt("tick_count", tickCount);
		}
	}

	public class Installer1722ErrorEvent : InstallerEvent
	{
		/// <summary>
		/// The 1722, 1935 and 2203 events share SetError and add the text of the services or VC
		/// runtimes that the caller passes in.
		/// </summary>
		public Installer1722ErrorEvent(string errorMessage, ErrorType errorType, int tickCount, string services) : base("Installer Error 1722")
		{
			SetError(errorMessage, errorType);
			SetInt("tick_count", tickCount);
			SetProperty("services", services);
		}
	}

	public class Installer1935ErrorEvent : InstallerEvent
	{
		public Installer1935ErrorEvent(string errorMessage, ErrorType errorType, int tickCount, string vcRuntimes) : base("Installer Error 1935")
		{
			SetError(errorMessage, errorType);
			SetInt("tick_count", tickCount);
			SetProperty("vc_runtimes", vcRuntimes);
		}
	}

	public class Installer2203ErrorEvent : InstallerEvent
	{
		public Installer2203ErrorEvent(string errorMessage, ErrorType errorType, string services) : base("Installer Error 2203")
		{
			SetError(errorMessage, errorType);
			SetProperty("services", services);
		}
	}

	public class InstallerLaunchTitleEvent : InstallerEvent
	{
		public InstallerLaunchTitleEvent() : base("Launch Title") { }
	}

	public class InstallerFailureEvent : InstallerEvent
	{
		public InstallerFailureEvent(string text) : base("Failure")
		{
			SetProperty("text", text);
		}
	}

	public class InstallerUserCancelledEvent : InstallerEvent
	{
		public InstallerUserCancelledEvent() : base("User Cancelled") { }
	}

	public class InstallerEventClosed : InstallerEvent
	{
		public InstallerEventClosed() : base("Closed") { }
	}

	public class InstallerEventTelemetary : InstallerEvent
	{
		/// <summary>
		/// The telemetry text is sent whole as one property.
		/// </summary>
		public InstallerEventTelemetary(string telemetry) : base("Telemetry")
		{
			SetProperty("telemetry", telemetry);
		}
	}

	public class InstallerEventFinished : InstallerEvent
	{
		public InstallerEventFinished(string resultHex) : base("Finished")
		{
			// The result is sent only as the caller's hex text, under the key result.
			SetProperty("result", resultHex);
		}
	}
}
