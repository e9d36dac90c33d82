/*
 * Collects a torrent's file names, filled internally and exposed as a read-only view.
 */
using System.Collections.Generic;

namespace Brivonix.Web
{
    public class TorrentResult
    {
        private List<string> files_;
        public IEnumerable<string> Files { get { return files_.AsReadOnly(); } }

        internal TorrentResult()
        {
            files_ = new List<string>();
        }

        internal void AddFile(string filename)
        {
            files_.Add(filename);
        }
    }
}
