using System;
using System.Collections.Generic;

namespace Brivonix.Torrent
{
	public partial class Torrent
	{
		unsafe Internal.TorrentJob Job
		{
			get { return NativeMethods.Get<Internal.TorrentJob>(pTorrent_); }
		}

		/// <summary>
		/// True once a state handler is subscribed; the engine holds the first state change until
		/// then.
		/// </summary>
		internal bool HasStateHandler
		{
			get { return stateChange != null; }
		}

		public string GetTorrentName()
		{
			return Job.Name;
		}

		public IEnumerable<TorrentFile> GetFiles()
		{
			return Job.GetFiles();
		}

		/// <summary>
		/// Running total of the bytes fetched for this torrent.
		/// </summary>
		public long GetBytesDownloaded()
		{
			return Job.BytesDownloaded;
		}

		/// <summary>
		/// Stops the transfer; with wait, returns only after the piece in flight has ended.
		/// </summary>
		public void Pause(bool wait)
		{
			Job.Pause(wait);
		}

		public void Resume()
		{
			Job.Resume();
		}

		public long GetTotalSize()
		{
			return Job.Length;
		}
	}
}
