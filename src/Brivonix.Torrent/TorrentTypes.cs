/*
 * Defines the states, settings and result types the torrent wrapper exposes, plus the argument
 * classes its three events carry. Torrent.OnStateChanged, OnDiskError and OnNetworkError each
 * build one of these with the torrent itself as TorrentHandle and pass it to the matching handler,
 * while Torrent.GetStats returns a TorrentStat from the manager.
 */
using System;
using System.Collections.Generic;
using System.IO;

namespace Brivonix.Torrent
{
	/// <summary>
	/// Members take implicit values from zero, so Checking is 0 and Paused is 3.
	/// </summary>
	public enum TorrentState
	{
		Checking,
		Downloading,
		Seeding,
		Paused
	}

	/// <summary>
	/// Flags lets values combine bitwise; ToggleSectionTrue occupies bit 0.
	/// </summary>
	[Flags]
	public enum LogFlag
	{
		ToggleSectionTrue = 1
	}

	/// <summary>
	/// Engine settings for the HTTP seed: fastStart, and the peer rate in bytes per second above
	/// which the HTTP seed is dropped.
	/// </summary>
	public struct HttpSeedParams
	{
		public bool fastStart;
		public int removeHttpBytesPerSec;
	}

	/// <summary>
	/// Receives the engine's log lines.
	/// </summary>
	public abstract class ITorrentEvents
	{
		public abstract void Log(string msg);
	}

	/// <summary>
	/// Setters are internal, so code outside this assembly can only read these values.
	/// </summary>
	public class TorrentFile
	{
		/// <summary>Path relative to the content folder.</summary>
		public string Path { get; internal set; }
		public string FullPath { get; internal set; }
	}

	public class ClientStat
	{
		public string Name { get; internal set; }
		public long DataDown { get; internal set; }
		public long DataUp { get; internal set; }
	}

	public class TorrentStat
	{
		public IEnumerable<ClientStat> ClientStats { get; internal set; }
	}

	/// <summary>
	/// Carries the state before and after, so handlers can react to specific transitions.
	/// </summary>
	public class TorrentStateChangedEventArgs : EventArgs
	{
		public TorrentStateChangedEventArgs(Torrent torrent, TorrentState oldState, TorrentState newState)
		{
			TorrentHandle = torrent;
			OldState = oldState;
			NewState = newState;
		}

		public Torrent TorrentHandle { get; private set; }
		public TorrentState OldState { get; private set; }
		public TorrentState NewState { get; private set; }
	}

	public class TorrentDiskErrorEventArgs : EventArgs
	{
		public TorrentDiskErrorEventArgs(Torrent torrent, string fileName, IOException error)
		{
			TorrentHandle = torrent;
			Error = error;
		}

		public Torrent TorrentHandle { get; private set; }
		public IOException Error { get; private set; }
	}

	public class TorrentNetworkErrorEventArgs : EventArgs
	{
		public TorrentNetworkErrorEventArgs(Torrent torrent, string error)
		{
			TorrentHandle = torrent;
			Error = error;
		}

		public Torrent TorrentHandle { get; private set; }
		public string Error { get; private set; }
	}
}
