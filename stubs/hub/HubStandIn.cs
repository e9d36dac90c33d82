// Stand-in for the hub Windows service (which is not part of this repository): hosts
// IDataDelivery over NetTcp at Connector.DataDeliveryHost and records the app names it is asked
// to process. Run it as a program, or open it from a test with HubStandIn.Open().
using System;
using System.Collections.Generic;
using System.ServiceModel;
using Brivonix.Service;

namespace Brivonix.Stubs.Hub
{
	[ServiceBehavior(InstanceContextMode = InstanceContextMode.Single, ConcurrencyMode = ConcurrencyMode.Multiple)]
	public class HubStandIn : IDataDelivery
	{
		public readonly List<string> Processed = new List<string>();
		public int DataClientConnections;

		public void ProcessApp(string appName)
		{
			lock (Processed)
				Processed.Add(appName);
			Console.WriteLine("ProcessApp " + appName);
		}

		public void ConnectDataClient()
		{
			DataClientConnections++;
		}

		public ServiceHost Open()
		{
			var host = new ServiceHost(this);
			host.AddServiceEndpoint(typeof(IDataDelivery), new NetTcpBinding(SecurityMode.None), Connector.DataDeliveryHost);
			host.Open();
			return host;
		}

		static void Main()
		{
			using (new HubStandIn().Open())
			{
				Console.WriteLine("Hub stand-in at " + Connector.DataDeliveryHost + "; Enter stops it.");
				Console.ReadLine();
			}
		}
	}
}
