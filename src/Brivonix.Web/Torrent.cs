/*
 * Wraps a two-stage download: a Downloader first fetches a torrent file into the cache directory,
 * then that file is registered with a shared TorrentsState so its content can be fetched from
 * peers. Run and RunMulti chain onto the downloader's task and return a task from a
 * TaskCompletionSource (singleTask_ or tcs_). That task is finished later by whichever comes
 * first: seeding, a disk error, a network error or Cancel. The handlers set the source to null
 * after completing it, so a later event finds nothing to complete. While downloading, a one-second
 * timer raises Progress with byte deltas, and lock_ keeps that callback from reading torrent_
 * while it is being disposed.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using Brivonix.Utils;
using System.Net;
using System.IO;

namespace Brivonix.Web
{
	public class Torrent : IDownloadEvents, IDisposable
	{
		/// <summary>
		/// Static, so every Torrent instance registers its torrent in the same TorrentsState.
		/// </summary>
		static private TorrentsState state_ = new TorrentsState();
		private object lock_ = new object();

		/// <summary>
		/// Null until StartTorrent registers a torrent, and set back to null by UnregisterTorrent,
		/// Delete and Dispose; the HttpUrl and FastStart setters check it to refuse changes once
		/// started.
		/// </summary>
		private Brivonix.Torrent.Torrent torrent_;
		private System.Threading.Timer timer_;

		private Downloader dl_;

		private string contentPath_;
		private string torrentFilePath_;

		private System.Uri httpUri_;
		/// <summary>
		/// Last cumulative byte count read by ShowProgressAux, so each Progress event carries only
		/// the bytes gained since the previous tick.
		/// </summary>
		private long bytesSoFar_;
		private bool fastStart_;
		/// <summary>
		/// Set by Cancel and checked in StartTorrent, so a cancel that arrives while the torrent
		/// file is still downloading stops registration.
		/// </summary>
		private bool cancelled_;

		/// <summary>
		/// Pending result for RunMulti; the handlers test it before singleTask_, so only one of the
		/// two is completed per event.
		/// </summary>
		private TaskCompletionSource<TorrentResult> tcs_;
		private DownloadedArgs args_;

		private TaskCompletionSource<DownloadedArgs> singleTask_;

		public Torrent(Func<WebRequest> requester, string cachePath, string dirStem)
		{
			// Made absolute so Delete can combine it with each file's relative path.
			contentPath_ = Path.GetFullPath(Path.Combine(cachePath, dirStem));
			dl_ = new Downloader(requester, DownloaderOptions.UseCache);
                        dl_.SetCacheDir(cachePath, dirStem);
			fastStart_ = true;
		}

		public Uri HttpUrl {
			get { return httpUri_; }
			set
			{
				if (torrent_ != null)
				{
					throw new InvalidOperationException("Can't set HttpUrl after torrent started");
				}

				httpUri_ = value;
			}
		}

		public bool FastStart
		{
			get { return fastStart_; }
			set
			{
				if (torrent_ != null)
				{
					throw new InvalidOperationException("Can't set FastStart after torrent started");
				}

				fastStart_ = value;
			}
		}

		/// <summary>
		/// Present a string summarising the torrent.
		/// </summary>
		/// <returns>Torrent name, or the default string if no torrent has been registered.</returns>
		public override string ToString()
		{
			if (torrent_ != null)
			{
				return torrent_.GetTorrentName();
			}

			return base.ToString();
		}

		/// <summary>
		/// Runs the torrent, handling multiple returns.
		/// </summary>
		public Task<TorrentResult> RunMulti()
		{
			var t0 = dl_.Run();

			// ContinueWith runs whatever the outcome, and UseTorrentMulti inspects the status;
			// Unwrap makes the caller's task finish when the torrent content is done, not when the
			// torrent file arrives.
			var t1 = t0.ContinueWith(UseTorrentMulti);

			return t1.Unwrap();
		}

		/// <summary>
		/// Runs the torrent.
		/// </summary>
		/// <returns>If there are multiple files, only the first is returned.</returns>
		public Task<DownloadedArgs> Run()
		{
			var t0 = dl_.Run();

			var t1 = t0.ContinueWith(UseTorrentSingle);

			return t1.Unwrap();
		}

		/// <summary>
		/// On success with a local file, it returns a still-pending task that the event handlers
		/// complete later. An empty path gives an empty TorrentResult, and a cancelled or faulted
		/// download is passed straight through.
		/// </summary>
		private Task<TorrentResult> UseTorrentMulti(Task<DownloadedArgs> t)
		{
			tcs_ = new TaskCompletionSource<TorrentResult>();
			var result = tcs_.Task;

			if (t.Status == TaskStatus.RanToCompletion)
			{
				if (!string.IsNullOrWhiteSpace(t.Result.LocalFile))
				{
					try
					{
						StartTorrent(t.Result);
					}
					catch (Exception e)
					{
						tcs_.TrySetException(e);
					}
				}
				else
				{
					// Torrent not present
					tcs_.TrySetResult(new TorrentResult());
					tcs_ = null;
				}
			}
			else if (t.Status == TaskStatus.Canceled)
			{
				tcs_.TrySetCanceled();
				tcs_ = null;
			}
			else if (t.Status == TaskStatus.Faulted)
			{
				tcs_.TrySetException(t.Exception);
				tcs_ = null;
			}

			return result;
		}

		/// <summary>
		/// Same flow as UseTorrentMulti, but completes singleTask_ with DownloadedArgs for callers
		/// of Run.
		/// </summary>
		private Task<DownloadedArgs> UseTorrentSingle(Task<DownloadedArgs> t)
		{
			singleTask_ = new TaskCompletionSource<DownloadedArgs>();
			var result = singleTask_.Task;

			if (t.Status == TaskStatus.RanToCompletion)
			{
				if (!string.IsNullOrWhiteSpace(t.Result.LocalFile))
				{
					try
					{
						StartTorrent(t.Result);
					}
					catch (Exception e)
					{
						singleTask_.TrySetException(e);
					}
				}
				else
				{
					// Torrent not present
					singleTask_.TrySetResult(new DownloadedArgs());
					singleTask_ = null;
				}
			}
			else if (t.Status == TaskStatus.Canceled)
			{
				singleTask_.TrySetCanceled();
				singleTask_ = null;
			}
			else if (t.Status == TaskStatus.Faulted)
			{
				singleTask_.TrySetException(t.Exception);
				singleTask_ = null;
			}

			return result;
		}

		/// <summary>
		/// Throws when registration fails, and the calling Use method turns that into a faulted
		/// task. Handlers are attached only after DownloadStart has been raised with args_.
		/// </summary>
		private void StartTorrent(DownloadedArgs torrent)
		{
			if (cancelled_)
			{
				ReportCancelled();

				return;
			}

			Log.Add("Web: Registering torrent " + torrent.LocalFile);

			torrentFilePath_ = torrent.LocalFile;
			torrent_ = state_.Add(torrent.LocalFile, contentPath_, httpUri_, fastStart_);

			if (torrent_ == null)
			{
				throw new Exception("Failed to add torrent");
			}

			args_ = new DownloadedArgs();
			args_.SetFromTorrent(torrent_);

			if (this.DownloadStart != null)
			{
				this.DownloadStart(this, args_);
			}

			// Add state and error event handler
			torrent_.stateChange += Man_TorrentStateChanged;
			torrent_.diskError += Man_TorrentDiskError;
			torrent_.networkError += Man_TorrentNetworkError;
		}

		/// <summary>
		/// Handle networkError event.
		/// </summary>
		private void Man_TorrentNetworkError(object sender, Brivonix.Torrent.TorrentNetworkErrorEventArgs e)
		{
			var name = e.TorrentHandle.GetTorrentName();
			Log.Add("Web: " + name + " networkError " + e.Error);

			// Pauses with the waiting form before failing the pending task with
			// PeeringFailException.
			PauseWait();

			if (this.tcs_ != null)
			{
				this.tcs_.TrySetException(new PeeringFailException());
				this.tcs_ = null;

				return;
			}

			if (this.singleTask_ != null)
			{
				this.singleTask_.TrySetException(new PeeringFailException());
				this.singleTask_ = null;

				return;
			}
		}

		/// <summary>
		/// Handle diskError event.
		/// </summary>
		private void Man_TorrentDiskError(object sender, Brivonix.Torrent.TorrentDiskErrorEventArgs e)
		{
			var name = e.TorrentHandle.GetTorrentName();
			Log.Add("Web: " + name + " diskError " + e.Error);

			if (this.tcs_ != null)
			{
				// The engine's own error object is passed to the caller unchanged.
				this.tcs_.TrySetException(e.Error);
				this.tcs_ = null;

				return;
			}

			if (this.singleTask_ != null)
			{
				this.singleTask_.TrySetException(e.Error);
				this.singleTask_ = null;

				return;
			}
		}

		/// <summary>
		/// Handle state change event.
		/// </summary>
		private void Man_TorrentStateChanged(object sender, Brivonix.Torrent.TorrentStateChangedEventArgs e)
		{
			var name = e.TorrentHandle.GetTorrentName();
			Log.Add("Web: " + name + " changed from " + e.OldState + " to " + e.NewState);

			switch (e.NewState)
			{
				case Brivonix.Torrent.TorrentState.Downloading:
					Log.Add("Web: Downloading torrent files from " + name);

					// Start to report progress meters
					timer_ = new Timer(ShowProgress, null, 1000, 1000);

					break;

				case Brivonix.Torrent.TorrentState.Seeding:
					Log.Add("Web: Seeding torrent files from " + name);

					// The paths are copied into a list here, so the worker task never touches
					// torrent_, which may be unregistered just below.
					var files = e
						.TorrentHandle
						.GetFiles()
						.Select(f => f.FullPath)
						.ToList();

					Task.Factory.StartNew(() => ProcessFiles(files));

					// When seeding is not allowed, the torrent is disposed as soon as its content
					// is complete.
					if (!DownloaderManager.AllowSeeding)
					{
						UnregisterTorrent();
					}

					break;
			}

			// Any state other than Downloading stops progress reporting.
			if (e.NewState != Brivonix.Torrent.TorrentState.Downloading)
			{
				if (timer_ != null)
				{
					timer_.Dispose();
					timer_ = null;
				}
			}
		}

		private void ProcessFiles(IEnumerable<string> files)
		{
			this.ProcessFilesEx(files, null);
		}

		/// <summary>
		/// ProcessFiles always passes a null exception. Multi mode returns every path. Single mode
		/// needs exactly one file: a torrent with 3 files fails with InvalidOperationException,
		/// while one with a single file renames args_ to that path and returns it.
		/// </summary>
		private void ProcessFilesEx(IEnumerable<string> files, Exception ex)
		{
			if (this.tcs_ != null)
			{
				if (ex != null)
				{
					this.tcs_.TrySetException(ex);
				}
				else
				{
					var result = new TorrentResult();
					foreach (var file in files)
					{
						result.AddFile(file);
					}

					this.tcs_.TrySetResult(result);
				}

				this.tcs_ = null;

				return;
			}

			if (this.singleTask_ != null)
			{
				if (ex != null)
				{
					this.singleTask_.TrySetException(ex);
				}
				else
				{
					var count = files.Count();
					if (count != 1)
					{
						this.singleTask_.TrySetException(new InvalidOperationException("More than one file returned."));
						this.singleTask_ = null;

						return;
					}

					var fileOne = files.First();

					// args_ is the object built in StartTorrent and already handed to
					// DownloadStart listeners, so they see the final filename too.
					args_.ForceFilename(fileOne);
					this.singleTask_.TrySetResult(args_);
				}

				this.singleTask_ = null;

				return;
			}
		}

		/// <summary>
		/// Pass up the 'cancelled' notification.
		/// </summary>
		private void ReportCancelled()
		{
			if (this.tcs_ != null)
			{
				this.tcs_.TrySetCanceled();
				this.tcs_ = null;

				return;
			}

			if (this.singleTask_ != null)
			{
				this.singleTask_.TrySetCanceled();
				this.singleTask_ = null;

				return;
			}
		}

		public event System.EventHandler<WebResponseArgs> Response;

		public event System.EventHandler<DownloadedArgs> DownloadStart;

		public event System.EventHandler<Brivonix.Utils.DataCountEventArgs> Progress;

		/// <summary>
		/// Handler to report download progress.
		/// </summary>
		private void ShowProgress(object state)
		{
			// Taken so the timer callback cannot read torrent_ while UnregisterTorrent, Delete or
			// Dispose is disposing it.
			lock (lock_)
			{
				if (torrent_ != null)
				{
					ShowProgressAux();
				}

				return;
			}
		}

		/// <summary>
		/// Non-locking implementation of ShowProgress. Assumes caller has lock.
		/// </summary>
		private void ShowProgressAux()
		{
			var val = torrent_.GetBytesDownloaded();
			// Example: bytesSoFar_ 1,000,000 and val 1,250,000 give a delta of 250,000, which is
			// then narrowed to int.
			var delta = (int)(val - bytesSoFar_);
			bytesSoFar_ = val;

			if (Progress != null)
			{
				Progress(this, new Brivonix.Utils.DataCountEventArgs(delta));
			}
		}

		public void Pause()
		{
			if (torrent_ != null)
			{
				torrent_.Pause(false);
			}
		}

		private void PauseWait()
		{
			if (torrent_ != null)
			{
				torrent_.Pause(true);
			}
		}

		public void Resume()
		{
			if (torrent_ != null)
			{
				torrent_.Resume();
			}
		}

		/// <summary>
		/// Returns null, not an empty sequence, when no torrent is registered or the engine reports
		/// no clients; otherwise it returns one TrafficStat per client.
		/// </summary>
		public IEnumerable<TrafficStat> CollectStats()
		{
			if (torrent_ != null)
			{
				var stats = torrent_.GetStats();

				if (stats.ClientStats != null && stats.ClientStats.Any())
				{
					var list = new List<TrafficStat>(stats.ClientStats.Count());

					foreach (var item in stats.ClientStats)
					{
						var more = new TrafficStat()
						{
							Source = item.Name,
							DownloadedBytes = item.DataDown,
							UploadedBytes = item.DataUp
						};

						list.Add(more);
					}

					return list;
				}
			}

			return null;
		}

		/// <summary>
		/// The flag is set first, so a StartTorrent still to run also reports cancellation; then
		/// the torrent is paused and the pending task is cancelled.
		/// </summary>
		public void Cancel()
		{
			cancelled_ = true;

			PauseWait();

			ReportCancelled();
		}

		public void UnregisterTorrent()
		{
			// Lock
			lock (lock_)
			{
				if (torrent_ != null)
				{
					torrent_.Dispose();

					torrent_ = null;
				}
			}
		}

		/// <summary>
		/// Does nothing if no torrent is registered. Otherwise it deletes each content file and the
		/// torrent file, ignores any deletion failure, then disposes the torrent under the lock.
		/// </summary>
		public void Delete()
		{
			if (torrent_ != null)
			{
				var files = torrent_.GetFiles();
				foreach (var file in files)
				{
					string fileName = Path.Combine(contentPath_, file.Path);
					try
					{
						File.Delete(fileName);
					}
					catch
					{ }
				}

				try
				{
					if (!string.IsNullOrEmpty(torrentFilePath_))
					{
						File.Delete(torrentFilePath_);
					}
				}
				catch
				{ }

				// Lock
				lock (lock_)
				{
					if (torrent_ != null)
					{
						torrent_.Dispose();
					}

					torrent_ = null;
				}
			}
		}

		/// <summary>
		/// Only the projection to FullPath is deferred, while GetFiles is called right away; with
		/// no torrent registered it returns an empty array.
		/// </summary>
		public IEnumerable<string> FileList()
		{
			if (torrent_ != null)
			{
				return torrent_
					.GetFiles()
					.Select(file => file.FullPath);
			}

			return new string[0];
		}

		#region IDisposable Support
		private bool disposedValue = false; // To detect redundant calls

		/// <summary>
		/// Timer, downloader and torrent are released only when disposing is true; the finalizer
		/// path just marks the object disposed.
		/// </summary>
		protected virtual void Dispose(bool disposing)
		{
			if (!disposedValue)
			{
				if (disposing)
				{
					// Lock
					lock (lock_)
					{
						if (timer_ != null)
						{
							timer_.Dispose();
							timer_ = null;
						}

						if (dl_ != null)
						{
							dl_.Dispose();
							dl_ = null;
						}

						if (torrent_ != null)
						{
							torrent_.Dispose();

							torrent_ = null;
						}
					}
				}

				disposedValue = true;
			}
		}

		// This code added to correctly implement the disposable pattern.
		public void Dispose()
		{
			Dispose(true);
			GC.SuppressFinalize(this);
		}

		~Torrent()
		{
			Dispose(false);
		}
		#endregion
	}
}
