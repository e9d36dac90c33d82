/*
 * Describes one title: its name, install state, architecture and play statistics, read-only
 * through the interface.
 */
using System;
using System.Runtime.Serialization;
using System.ServiceModel;
using System.Diagnostics.Contracts;
using Brivonix.Utils;

namespace Brivonix.Service
{
	public interface ITitleInfo
	{
		string Title { get; }

		bool InstallationComplete { get; }

		Arch Arch { get; }

		int PlayCount { get; }

		TimeSpan PlayDuration { get; }

		DateTime LastPlayed { get; }
	}

	/// <summary>
	/// This serializable class is the type that the commands endpoint's TitleInfo operation returns
	/// over the pipe.
	/// </summary>
	[DataContract]
	public class TitleInfo : ITitleInfo
	{
		[DataMember]
		public string Title { get; set; }

		[DataMember]
		public bool InstallationComplete	{ get; set; }

		[DataMember]
		public Arch Arch	{ get; set; }

		[DataMember]
		public int PlayCount	{ get; set; }

		[DataMember]
		public TimeSpan PlayDuration	{ get; set; }

		[DataMember]
		public DateTime LastPlayed	{ get; set; }
	}
}
