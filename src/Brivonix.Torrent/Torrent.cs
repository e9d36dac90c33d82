/*
 * Wraps a native torrent handle together with the manager that owns it. The On methods raise this
 * object's state, disk and network events, and stats and removal go through the manager. The
 * handle is cleared only once the manager reports a successful removal.
 */
using System;
using System.Runtime.InteropServices;
using Brivonix.Torrent.Internal;

namespace Brivonix.Torrent
{
	public partial class Torrent : IDisposable
	{
		/// <summary>
		/// Stays set until the manager confirms removal, so repeated Remove calls after that do
		/// nothing.
		/// </summary>
		unsafe ITorrent *pTorrent_;
		TorrentMan      pTorrentMan_;

		public event EventHandler<TorrentStateChangedEventArgs>     stateChange;
		public event EventHandler<TorrentDiskErrorEventArgs>        diskError;
		public event EventHandler<TorrentNetworkErrorEventArgs>     networkError;

		public unsafe Torrent(ITorrent *pTorrent, TorrentMan pTorrentMan)
		{
			pTorrent_        = pTorrent;
			pTorrentMan_     = pTorrentMan;
		}

		void Destroy()
		{
			Remove(false);
		}

		void FinalizeNative()
		{
			Remove(true);
		}

		public unsafe ITorrent *GetNativeHandle()
		{
			return pTorrent_;
		}

		public void OnStateChanged(TorrentState oldState, TorrentState newState)
		{
			var e = new TorrentStateChangedEventArgs(this, oldState, newState);
			// Copying the delegate first means an unsubscribe between the check and the call
			// cannot cause a null invocation.
			var h        = stateChange;
			if (h != null) h(this, e);
		}

		public void OnDiskError(string fileName, System.IO.IOException error)
		{
			var e = new TorrentDiskErrorEventArgs(this, fileName, error);
			var h        = diskError;
			if (h != null) h(this, e);
		}

		public void OnNetworkError(string error)
		{
			var e = new TorrentNetworkErrorEventArgs(this, error);
			var h        = networkError;
			if (h != null) h(this, e);
		}

		public TorrentStat GetStats()
		{
			return pTorrentMan_.GetStats(this);
		}

		unsafe void Remove([MarshalAs(UnmanagedType.U1)] bool force)
		{
			// If RemoveTorrent returns false, the handle is kept so a later call can retry.
			if (pTorrent_ != null && pTorrentMan_.RemoveTorrent(this, force))
				pTorrent_ = null;
		}


		#region IDisposable Members

		[System.Runtime.ExceptionServices.HandleProcessCorruptedStateExceptions]
		protected virtual void Dispose([MarshalAs(UnmanagedType.U1)] bool disposing)
		{
			// Explicit disposal asks for a non-forced removal, and the other path forces it.
			if (disposing)
				Remove(false);
			else
				Remove(true);
		}

		public void Dispose()
		{
			this.Dispose(true);
			System.GC.SuppressFinalize(this);
		}

		#endregion
	};
};
