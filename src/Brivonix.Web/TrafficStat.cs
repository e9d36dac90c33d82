/*
 * Per-source byte counts, summed by Source in DownloadGroup.CollectStats.
 */
namespace Brivonix.Web
{
    public class TrafficStat
    {
        public string Source { get; set; }
        public long DownloadedBytes { get; set; }
        public long UploadedBytes { get; set; }
    }
}
