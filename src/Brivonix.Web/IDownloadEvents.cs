/*
 * Describes a download that raises events for its response, its start and its progress counts. It
 * can be run asynchronously, paused, resumed or cancelled, and it reports traffic statistics.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Brivonix.Utils;

namespace Brivonix.Web
{
    public interface IDownloadEvents {
        event EventHandler<WebResponseArgs> Response;
        event EventHandler<DownloadedArgs> DownloadStart;
        event EventHandler<DataCountEventArgs> Progress;
        Task<DownloadedArgs> Run();
        void Pause();
        void Resume();
        void Cancel();
        IEnumerable<TrafficStat> CollectStats();
    }
}
