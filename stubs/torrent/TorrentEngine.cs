// Stand-in for the native torrent engine behind Brivonix.Torrent. It
// writes and reads bencoded single-file .torrent files with SHA-1 pieces, checks the content
// already on disk, fetches the missing pieces from the HTTP seed with Range requests and moves
// Downloading -> Seeding. There is no peer protocol: nothing uploads, so the rate limits and
// removeHttpBytesPerSec have nothing to act on, and fastStart changes nothing.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Security.Cryptography;
using System.Text;
using System.Threading;

namespace Brivonix.Torrent.Internal
{
	/// <summary>
	/// Single-file metainfo: d4:infod6:lengthi..e4:name..12:piece lengthi..e6:pieces..ee.
	/// </summary>
	class MetaInfo
	{
		public string Name;
		public long Length;
		public int PieceLength;
		public byte[] Pieces;
		public byte[] InfoHash;

		public static bool Write(string sourceFile, string torrentFile, int pieceSize)
		{
			try
			{
				var info = new MemoryStream();
				Put(info, "d6:lengthi" + new FileInfo(sourceFile).Length + "e4:name");
				PutString(info, Encoding.UTF8.GetBytes(Path.GetFileName(sourceFile)));
				Put(info, "12:piece lengthi" + pieceSize + "e6:pieces");
				var pieces = new MemoryStream();
				using (var sha = SHA1.Create())
				using (var f = File.OpenRead(sourceFile))
				{
					var buf = new byte[pieceSize];
					int n;
					while ((n = ReadFull(f, buf, pieceSize)) > 0)
						pieces.Write(sha.ComputeHash(buf, 0, n), 0, 20);
				}
				PutString(info, pieces.ToArray());
				Put(info, "e");
				Directory.CreateDirectory(Path.GetDirectoryName(Path.GetFullPath(torrentFile)));
				using (var o = File.Create(torrentFile))
				{
					Put(o, "d4:info");
					info.WriteTo(o);
					Put(o, "e");
				}
				return true;
			}
			catch (Exception)
			{
				return false;
			}
		}

		public static MetaInfo Read(string torrentFile)
		{
			var b = File.ReadAllBytes(torrentFile);
			int i = 0, infoStart = 0, infoEnd = 0;
			var top = (Dictionary<string, object>) Parse(b, ref i, ref infoStart, ref infoEnd);
			var info = (Dictionary<string, object>) top["info"];
			var m = new MetaInfo();
			m.Name = Encoding.UTF8.GetString((byte[]) info["name"]);
			m.Length = (long) info["length"];
			m.PieceLength = (int) (long) info["piece length"];
			m.Pieces = (byte[]) info["pieces"];
			using (var sha = SHA1.Create())
				m.InfoHash = sha.ComputeHash(b, infoStart, infoEnd - infoStart);
			return m;
		}

		/// <summary>
		/// Parses one bencoded value at i: dictionaries, lists, integers (long) and strings
		/// (byte[]); the span of the value under the key "info" is kept for the info hash.
		/// </summary>
		static object Parse(byte[] b, ref int i, ref int infoStart, ref int infoEnd)
		{
			switch ((char) b[i])
			{
				case 'i':
				{
					int e = Array.IndexOf(b, (byte) 'e', i);
					long v = long.Parse(Encoding.ASCII.GetString(b, i + 1, e - i - 1));
					i = e + 1;
					return v;
				}
				case 'l':
				{
					var l = new List<object>();
					for (i++; b[i] != 'e'; )
						l.Add(Parse(b, ref i, ref infoStart, ref infoEnd));
					i++;
					return l;
				}
				case 'd':
				{
					var d = new Dictionary<string, object>();
					for (i++; b[i] != 'e'; )
					{
						var key = Encoding.UTF8.GetString((byte[]) Parse(b, ref i, ref infoStart, ref infoEnd));
						int start = i;
						d[key] = Parse(b, ref i, ref infoStart, ref infoEnd);
						if (key == "info")
						{
							infoStart = start;
							infoEnd = i;
						}
					}
					i++;
					return d;
				}
				default:
				{
					int c = Array.IndexOf(b, (byte) ':', i);
					int n = int.Parse(Encoding.ASCII.GetString(b, i, c - i));
					var s = new byte[n];
					Buffer.BlockCopy(b, c + 1, s, 0, n);
					i = c + 1 + n;
					return s;
				}
			}
		}

		static void Put(Stream s, string text)
		{
			var b = Encoding.ASCII.GetBytes(text);
			s.Write(b, 0, b.Length);
		}

		static void PutString(Stream s, byte[] bytes)
		{
			Put(s, bytes.Length + ":");
			s.Write(bytes, 0, bytes.Length);
		}

		public static int ReadFull(Stream s, byte[] buf, int count)
		{
			int got = 0, n;
			while (got < count && (n = s.Read(buf, got, count - got)) > 0)
				got += n;
			return got;
		}
	}

	/// <summary>
	/// The engine session: the torrents added through one TorrentMan.
	/// </summary>
	class Session
	{
		readonly List<TorrentJob> jobs_ = new List<TorrentJob>();
		readonly ITorrentEvents events_;

		public Session(TorrentMan man, ITorrentEvents events, HttpSeedParams p)
		{
			Man = man;
			events_ = events;
		}

		public TorrentMan Man { get; private set; }
		public LogFlag Logging;

		public void Log(string msg)
		{
			if (Logging != 0)
				events_.Log("Torrent: " + msg);
		}

		public void SetRateLimit(int down, int up)
		{
			Log("rate limit down " + down + " up " + up);
		}

		public TorrentJob Add(string contentDir, string torrentFile, string url, bool fastStart)
		{
			MetaInfo m;
			try
			{
				m = MetaInfo.Read(torrentFile);
			}
			catch (Exception e)
			{
				Log("cannot add " + torrentFile + ": " + e.Message);
				return null;
			}
			var job = new TorrentJob(this, m, contentDir, url);
			lock (jobs_)
				jobs_.Add(job);
			Log("added " + m.Name + " into " + contentDir);
			job.Start();
			return job;
		}

		public void Remove(TorrentJob job)
		{
			job.Stop();
			lock (jobs_)
				jobs_.Remove(job);
		}

		/// <summary>
		/// A copy, since handlers raised from Pause and Resume may remove torrents.
		/// </summary>
		List<TorrentJob> Jobs()
		{
			lock (jobs_)
				return jobs_.ToList();
		}

		public void Pause()
		{
			Jobs().ForEach(j => j.Pause(false));
		}

		public void Resume()
		{
			Jobs().ForEach(j => j.Resume());
		}

		public void Close()
		{
			Jobs().ForEach(Remove);
		}
	}

	/// <summary>
	/// One torrent: a background thread checks the file, then fetches what is missing.
	/// </summary>
	class TorrentJob
	{
		readonly Session session_;
		readonly MetaInfo meta_;
		readonly string contentDir_;
		readonly string url_;
		readonly ManualResetEvent go_ = new ManualResetEvent(true);
		readonly object busy_ = new object();
		TorrentState state_ = TorrentState.Checking;
		TorrentState beforePause_;
		volatile bool stopped_;
		long downloaded_;

		public TorrentJob(Session session, MetaInfo meta, string contentDir, string url)
		{
			session_ = session;
			meta_ = meta;
			contentDir_ = contentDir;
			url_ = url;
		}

		public ulong Hash { get { return BitConverter.ToUInt64(meta_.InfoHash, 0); } }
		public string Name { get { return meta_.Name; } }
		public long Length { get { return meta_.Length; } }
		public long BytesDownloaded { get { return Interlocked.Read(ref downloaded_); } }
		string FullPath { get { return Path.GetFullPath(Path.Combine(contentDir_, meta_.Name)); } }

		/// <summary>The Torrent registered under this hash, which the events go to.</summary>
		Torrent Owner { get { return session_.Man.GetTorrentForHash(Hash); } }

		public IEnumerable<TorrentFile> GetFiles()
		{
			return new[] { new TorrentFile { Path = meta_.Name, FullPath = FullPath } };
		}

		public TorrentStat GetStats()
		{
			var down = BytesDownloaded;
			return new TorrentStat { ClientStats = down > 0 ? new[] { new ClientStat { Name = "http", DataDown = down } } : new ClientStat[0] };
		}

		public void Start()
		{
			new Thread(Run) { IsBackground = true, Name = "torrent " + Name }.Start();
		}

		/// <summary>Waits for the piece in flight, which is then not written.</summary>
		public void Stop()
		{
			stopped_ = true;
			go_.Set();
			lock (busy_) { }
		}

		public void Pause(bool wait)
		{
			go_.Reset();
			if (wait)
				lock (busy_) { }
			TorrentState old;
			lock (this)
			{
				if (state_ == TorrentState.Paused)
					return;
				old = beforePause_ = state_;
				state_ = TorrentState.Paused;
			}
			Raise(old, TorrentState.Paused);
		}

		public void Resume()
		{
			TorrentState now = TorrentState.Paused;
			lock (this)
			{
				if (state_ == TorrentState.Paused)
					now = state_ = beforePause_;
			}
			if (now != TorrentState.Paused)
				Raise(TorrentState.Paused, now);
			go_.Set();
		}

		void SetState(TorrentState s)
		{
			TorrentState old;
			lock (this)
			{
				old = state_;
				state_ = s;
			}
			Raise(old, s);
		}

		void Raise(TorrentState old, TorrentState s)
		{
			session_.Log(Name + " " + old + " -> " + s);
			var t = Owner;
			if (t != null)
				t.OnStateChanged(old, s);
		}

		void Run()
		{
			// An exception must not end the process from this thread: it is logged.
			try
			{
				Transfer();
			}
			catch (Exception e)
			{
				session_.Log(Name + ": " + e);
			}
		}

		void Transfer()
		{
			// Events reach the Torrent through the manager's map, and its owner subscribes after
			// AddTorrent returns, so the first state change waits for a handler (at most 5 s).
			for (int i = 0; i < 250 && !stopped_; i++)
			{
				var t = Owner;
				if (t != null && t.HasStateHandler)
					break;
				Thread.Sleep(20);
			}
			int count = meta_.Pieces.Length / 20;
			bool[] have;
			try
			{
				have = Check(count);
			}
			catch (IOException e)
			{
				var t = Owner;
				if (t != null)
					t.OnDiskError(FullPath, e);
				return;
			}
			if (have.All(h => h))
			{
				SetState(TorrentState.Seeding);
				return;
			}
			SetState(TorrentState.Downloading);
			if (string.IsNullOrEmpty(url_))
			{
				session_.Log(Name + ": no HTTP seed, waiting for peers");
				return;
			}
			for (int p = 0; p < count; )
			{
				go_.WaitOne();
				if (stopped_)
					return;
				bool ok = have[p];
				if (!ok)
					lock (busy_)
						ok = go_.WaitOne(0) && !stopped_ && Fetch(p);
				if (ok)
					p++;
			}
			go_.WaitOne();
			if (!stopped_)
				SetState(TorrentState.Seeding);
		}

		/// <summary>
		/// Which pieces of the file on disk match their hashes.
		/// </summary>
		bool[] Check(int count)
		{
			var have = new bool[count];
			if (!File.Exists(FullPath))
				return have;
			using (var sha = SHA1.Create())
			using (var f = File.OpenRead(FullPath))
			{
				var buf = new byte[meta_.PieceLength];
				for (int p = 0; p < count; p++)
				{
					int len = PieceSize(p);
					have[p] = MetaInfo.ReadFull(f, buf, len) == len && HashOk(sha, buf, len, p);
				}
			}
			return have;
		}

		int PieceSize(int p)
		{
			return (int) Math.Min(meta_.PieceLength, meta_.Length - (long) p * meta_.PieceLength);
		}

		bool HashOk(SHA1 sha, byte[] buf, int len, int p)
		{
			var h = sha.ComputeHash(buf, 0, len);
			for (int k = 0; k < 20; k++)
				if (h[k] != meta_.Pieces[p * 20 + k])
					return false;
			return true;
		}

		/// <summary>
		/// Gets piece p from the HTTP seed (BEP 19: a URL ending in '/' names the folder) and
		/// writes it in place. A failure pauses the transfer until Resume and is reported.
		/// </summary>
		bool Fetch(int p)
		{
			long off = (long) p * meta_.PieceLength;
			int len = PieceSize(p);
			var buf = new byte[len];
			try
			{
				var req = (HttpWebRequest) WebRequest.Create(url_.EndsWith("/") ? url_ + Uri.EscapeDataString(Name) : url_);
				req.AddRange(off, off + len - 1);
				using (var res = (HttpWebResponse) req.GetResponse())
				using (var s = res.GetResponseStream())
				{
					// A 200 carries the whole file, so the bytes before the piece are skipped.
					if (res.StatusCode != HttpStatusCode.PartialContent)
						for (long skip = off, n0 = 1; skip > 0 && n0 > 0; skip -= n0)
							n0 = MetaInfo.ReadFull(s, buf, (int) Math.Min(len, skip));
					int got = 0, n;
					while (got < len && (n = s.Read(buf, got, len - got)) > 0)
					{
						got += n;
						Interlocked.Add(ref downloaded_, n);
					}
					using (var sha = SHA1.Create())
						if (got != len || !HashOk(sha, buf, len, p))
							throw new WebException("piece " + p + " failed its hash check");
				}
			}
			catch (Exception e)
			{
				go_.Reset();
				session_.Log(Name + ": " + e.Message);
				var t = Owner;
				if (t != null)
					t.OnNetworkError(e.Message);
				return false;
			}
			if (stopped_)
				return false;
			try
			{
				Directory.CreateDirectory(contentDir_);
				using (var f = new FileStream(FullPath, FileMode.OpenOrCreate, FileAccess.Write))
				{
					f.Seek(off, SeekOrigin.Begin);
					f.Write(buf, 0, len);
				}
				return true;
			}
			catch (Exception e)
			{
				go_.Reset();
				var t = Owner;
				if (t != null)
					t.OnDiskError(FullPath, e as IOException ?? new IOException(e.Message, e));
				return false;
			}
		}
	}
}
