/*
 * Finds the hub's Windows service and the WCF endpoints it exposes, and gives callers connections
 * to them. EnsureService brings the service to Running before any connection is made, and reports
 * non-running and timed-out states through analytics events. The data-delivery contract uses TCP
 * on localhost, and the other contracts use named pipes under one shared base address. One-shot
 * calls open a factory, make one call and close it, while the Get methods return an open factory
 * for the caller to close.
 */
using System;
using System.ServiceModel;
using System.ServiceProcess;
using Brivonix.Utils;

namespace Brivonix.Service
{
	/// <summary>
	/// Single file to manage all aspects of the Hub Client.
	/// </summary>
	public static class Connector
    {
		/// <summary>
		/// EnsureService and StopService both use this name to look up the Windows service.
		/// </summary>
		const string ServiceName = "TDDService";		// DON'T CHANGE WITHOUT CHANGING INSTALLER!

		public static readonly Uri DataDeliveryHost = new Uri("net.tcp://localhost:8732/DD/");

		public static readonly Uri ServiceBaseHost = new Uri("net.pipe://pipe/CallaTecHubSvc/");
		/// <summary>
		/// Each endpoint name is resolved against the base address, and the base ends with a slash,
		/// so "client" gives the base path plus /client rather than replacing its last segment.
		/// </summary>
		public static readonly Uri DataClientHost = new Uri(ServiceBaseHost, DataClientEndpoint);
		public static readonly Uri TorrentHandlerHost = new Uri(ServiceBaseHost, TorrentHandlerEndpoint);
		public static readonly Uri LauncherHandlerHost = new Uri(ServiceBaseHost, LauncherHandlerEndpoint);
		public static readonly Uri UIConnectHost = new Uri(ServiceBaseHost, UIConnectEndpoint);
		public static readonly Uri DelayResultHost = new Uri(ServiceBaseHost, DelayedResultEndpoint);
		public static readonly Uri CommandsHost = new Uri(ServiceBaseHost, CommandsEndpoint);
		public static readonly Uri TestingHost = new Uri(ServiceBaseHost, TestingEndpoint);

        public const string DataClientEndpoint = "client";
        public const string TorrentHandlerEndpoint = "torrent";
		public const string LauncherHandlerEndpoint = "launcher";
		public const string UIConnectEndpoint = "ui";
		public const string DelayedResultEndpoint = "result";
		public const string CommandsEndpoint = "cli";
		public const string TestingEndpoint = "testing";

		public static bool EnsureService()
        {
            try
            {
				// Each wait below has its own one-minute limit, so the paths that wait and then
				// act can block for up to two minutes.
				TimeSpan timeout = new TimeSpan(0, 1, 0);
				ServiceController controller = new ServiceController(ServiceName);
				// The event records the state found before any action, so it fires only when the
				// service was not already running.
				if (controller.Status != ServiceControllerStatus.Running)
				{
					var ev = new HubStatusEvent(controller.Status);
					ev.Send();
				}
				// Running has no case here, so it falls through and the method returns true at
				// once.
				switch (controller.Status)
				{
					case ServiceControllerStatus.ContinuePending:
						controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
						break;

					case ServiceControllerStatus.Paused:
						controller.Continue();
						controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
						break;

					// A pending pause can't be continued until it settles, so the code waits for
					// Paused first and then resumes the service.
					case ServiceControllerStatus.PausePending:
						controller.WaitForStatus(ServiceControllerStatus.Paused, timeout);
						controller.Continue();
						controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
						break;

					case ServiceControllerStatus.StartPending:
						controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
						break;

					case ServiceControllerStatus.Stopped:
						controller.Start();
						controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
						break;

					// In the same way, a stopping service must reach Stopped before Start is
					// accepted.
					case ServiceControllerStatus.StopPending:
						controller.WaitForStatus(ServiceControllerStatus.Stopped, timeout);
						controller.Start();
						controller.WaitForStatus(ServiceControllerStatus.Running, timeout);
						break;
				}
			}
			catch (InvalidOperationException ex)
			{
				// This is raised when, for example, the service can't be found or controlled. It
				// is logged and the caller gets false, with no fail event.
				Log.Add(ex);
				return false;
			}
			catch (System.ServiceProcess.TimeoutException)
			{
				// A wait ran out. A fresh controller reads the current state so that the log and
				// the fail event show where the service got stuck.
				Log.Add("Timeout waiting for service");

				try
				{
					ServiceController controller = new ServiceController(ServiceName);
					Log.Add("Service status = " + controller.Status);
					var ev = new HubStatusFailEvent(controller.Status);
					ev.Send();
				}
				catch
				{
					// Failed to hit a third time.  Just leave it be.
				}

				return false;
			}

			return true;
		}

        public static void StopService()
        {
            // Errors from Stop, such as the service being absent or already stopped, are
            // swallowed, so this method never reports failure.
            try { new ServiceController(ServiceName).Stop(); }
            catch { }
        }

        /// <summary>
        /// Fire and forget interaction with the hub.
        /// </summary>
        public static void ProcessAppAsync(string appName)
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            EndpointAddress ep = new EndpointAddress(DataDeliveryHost);

            var srvrFactory = new ChannelFactory<IDataDelivery>(binding, ep);
            srvrFactory.Open();
            var client = srvrFactory.CreateChannel();
            // If the call throws, the factory is aborted rather than closed, because Close on a
            // faulted channel would throw again, and the original exception is rethrown.
            try { client.ProcessApp(appName); }
            catch { srvrFactory.Abort(); throw; }
            srvrFactory.Close();
        }

        private static void Connect()
        {
            NetTcpBinding binding = new NetTcpBinding(SecurityMode.None);
            binding.ReceiveTimeout = TimeSpan.MaxValue;
            EndpointAddress ep = new EndpointAddress(DataDeliveryHost);

            // The using block disposes the factory right after the single call, which also closes
            // its channel.
            using (var srvrFactory = new ChannelFactory<IDataDelivery>(binding, ep))
            {
                srvrFactory.Open();
                var client = srvrFactory.CreateChannel();
                client.ConnectDataClient();
            }
        }

		public static void Connect(IUIControl client)
		{
			// Wraps the caller's IUIControl object so that the hub can call its methods back over
			// the same duplex pipe.
			InstanceContext callbackInstance = new InstanceContext(client);
			NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			EndpointAddress ep = new EndpointAddress(UIConnectHost);

			var srvrFactory = new DuplexChannelFactory<IUIConnect>(callbackInstance, binding, ep);
			srvrFactory.Open();
			var server = srvrFactory.CreateChannel();
			// The factory is kept open and is not returned, so the callback channel stays up after
			// this method exits.
			server.ConnectUIControl();
		}

		/// <summary>
		/// Returns an opened factory. The caller creates channels from it and must close or abort
		/// it when done.
		/// </summary>
		public static ChannelFactory<IDataClient> GetDataClient()
		{
			NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
			// An unlimited receive timeout stops idle channels from being dropped while they wait
			// for the next message.
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			EndpointAddress ep = new EndpointAddress(DataClientHost);
			var srvrFactory = new ChannelFactory<IDataClient>(binding, ep);
			srvrFactory.Open();

			return srvrFactory;
		}

		public static ChannelFactory<ITorrentHandler> GetTorrentHandler()
		{
			NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			EndpointAddress ep = new EndpointAddress(TorrentHandlerHost);
			var srvrFactory = new ChannelFactory<ITorrentHandler>(binding, ep);
			srvrFactory.Open();

			return srvrFactory;
		}

		/// <summary>
		/// Creates and returns a new handle to the LauncherComms.
		/// The callee should deliberately dispose of the handle at the appropriate time.
		/// </summary>
		public static ChannelFactory<ILauncherComms> GetLauncherHandler()
		{
			NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			EndpointAddress ep = new EndpointAddress(LauncherHandlerHost);
			var srvrFactory = new ChannelFactory<ILauncherComms>(binding, ep);
			srvrFactory.Open();

			return srvrFactory;
		}

		public static ChannelFactory<ICommands> GetCommandsHandler()
		{
			NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			EndpointAddress ep = new EndpointAddress(CommandsHost);
			var srvrFactory = new ChannelFactory<ICommands>(binding, ep);
			srvrFactory.Open();

			return srvrFactory;
		}

		/// <summary>
		/// For submitting results for delayed query operations, primarily Launcher connections.
		///	Since pipes are serial,	the server gets info back outside a subsequent query operation.
		/// In theory, queries should be completed quickly, however due to file operations they are not guaranteed.
		/// </summary>
		public static void SubmitDelayedResult(string token, object value)
		{
			// Each result opens its own factory, posts once and then closes, so nothing is held
			// between submissions.
			NetNamedPipeBinding binding = new NetNamedPipeBinding(NetNamedPipeSecurityMode.None);
			binding.ReceiveTimeout = TimeSpan.MaxValue;
			EndpointAddress ep = new EndpointAddress(DelayResultHost);
			var srvrFactory = new ChannelFactory<IDelayedResult>(binding, ep);
			srvrFactory.Open();
			IDelayedResult handler = srvrFactory.CreateChannel();

			// Fire and forget, pipes aren't re-entrant but the operation is one-way so it shouldn't matter.
			try { handler.Post(token, value); }
			catch { srvrFactory.Abort(); throw; }
			srvrFactory.Close();
		}
    }
}
