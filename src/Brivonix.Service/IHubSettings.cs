/*
 * Holds the hub's settings, an install path and a P2P flag, which are read-only through the
 * interface and serializable through the data-contract class.
 */
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Diagnostics.Contracts;

namespace Brivonix.Service
{
	public interface IHubSettings
	{
		string InstallPath { get; }

		bool P2P { get; }
	}

	[DataContract]
	public class HubSettings : IHubSettings
    {
		[DataMember]
		public string InstallPath { get; set; }

		[DataMember]
		public bool P2P { get; set; }
    }
}
