/*
 * Defines the analytics events that report the hub service's state. EnsureService sends a status
 * event when the service is not running, and a fail event after a wait times out. The shared base
 * adds the machine ID before sending.
 */
using System.ServiceModel;
using Brivonix.Delivery;
using Brivonix.Analytics.Client;
using System.ServiceProcess;
using Brivonix.Utils;

namespace Brivonix.Service
{
	public class HubEvent : ClientAnalytics
	{
		[AnalyticsProperty("game_short_name", true)]
		public string GameShortName { get; }

		[AnalyticsProperty("gtid", true)]
		public string GTID { get; }

		/// <summary>
		/// Attaches the machine ID first so that it goes out with the event.
		/// </summary>
		public void Send()
		{
			AddMachineID();
			base.Send();
		}
	}

	/// <summary>
	/// Reports the status of the LauncherHubSvc
	/// </summary>
	public class HubStatusEvent : HubEvent
	{
		[AnalyticsProperty("status")]
		public string Status { get; set; }

		public HubStatusEvent(ServiceControllerStatus status)
		{
			Category = "Hub";
			Event = "Service Status";
			// Stores the enum's name, for example "Stopped".
			Status = status.ToString();
		}
	}

	/// <summary>
	/// Reports the final status of the LauncherHubSvc after a time-out
	/// </summary>
	public class HubStatusFailEvent : HubEvent
	{
		[AnalyticsProperty("status")]
		public string Status { get; set; }

		public HubStatusFailEvent(ServiceControllerStatus status)
		{
			Category = "Hub";
			Event = "Service Fail Status";
			Status = status.ToString();
		}
	}
}
