// Stand-in for the native torrent engine behind Brivonix.Torrent.
using System;
using System.Collections.Generic;

namespace Brivonix.Torrent.Internal
{
	static class MetaInfo
	{
		public static bool Write(string sourceFile, string torrentFile, int pieceSize) { throw new NotImplementedException(); }
	}

	class Session
	{
		public Session(TorrentMan man, ITorrentEvents events, HttpSeedParams p) { }
		public LogFlag Logging;
		public void SetRateLimit(int down, int up) { }
		public TorrentJob Add(string contentDir, string torrentFile, string url, bool fastStart) { throw new NotImplementedException(); }
		public void Remove(TorrentJob job) { }
		public void Pause() { }
		public void Resume() { }
		public void Close() { }
	}

	class TorrentJob
	{
		public ulong Hash;
		public string Name;
		public long Length;
		public long BytesDownloaded;
		public IEnumerable<TorrentFile> GetFiles() { throw new NotImplementedException(); }
		public TorrentStat GetStats() { throw new NotImplementedException(); }
		public void Pause(bool wait) { }
		public void Resume() { }
	}
}
