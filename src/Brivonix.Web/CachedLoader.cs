/*
 * Downloads an XML document through a caching Downloader and deserializes it into T with
 * DataContractSerializer. Requests come from the caller's factory, with Accept set to
 * application/xml for HTTP. LoadTask reads the downloaded local file in a continuation, and Load
 * blocks on that same task. The last deserialized object is kept in Result and returned again when
 * a run produces no local file.
 */
using System;
using System.Collections.Concurrent;
using System.IO;
using System.Net;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Brivonix.Web
{
    public class CachedLoader<T> where T : class
    {
        public Downloader Downloader { get; private set; }

        private T Result { get; set; }

        public CachedLoader(Func<WebRequest> requester, string dirStem)
        {
            // BuildRequest wraps the factory so that each request the Downloader creates gets the
            // XML Accept header.
            Downloader = new Downloader(() => BuildRequest(requester), DownloaderOptions.UseCache);
            Downloader.SetCacheDir(DownloaderManager.DefaultTempDir, dirStem);
        }

        private WebRequest BuildRequest(Func<WebRequest> requester)
        {
            var ret = requester.Invoke();

            var httpreq = ret as HttpWebRequest;
            if (httpreq != null)
                httpreq.Accept = "application/xml";

            return ret;
        }

        public void SetRequestFinalisation(Action<WebRequest> fin)
        {
            Downloader.SetRequestFinalisation(fin);
        }

        /// <summary>Blocking version of LoadTask</summary>
        public T Load()
        {
            var task = LoadTask();
            try
            {
                task.Wait();
                return task.Result;
            }
            catch (AggregateException ae)
            {
                // Rethrows the innermost exception instead of the AggregateException that Wait
                // wraps it in.
                throw ae.Flatten().GetBaseException();
            }
        }

        public Task<T> LoadTask()
        {
            return Downloader.Run().ContinueWith<T>(task =>
                {
                    // Waiting on a faulted task rethrows its exception, which in turn faults this
                    // continuation.
                    if (task.IsFaulted)
                        task.Wait(); // propagate exception
                    else
                    {
                        // When the run was canceled or produced no local file, the object from an
                        // earlier load, or null, is returned.
                        if (task.Status == TaskStatus.RanToCompletion && !string.IsNullOrEmpty(task.Result.LocalFile))
                        {
                            UnpackObjectStream(task.Result);
                        }
                    }
                    return Result;
                });
        }

        private void UnpackObjectStream(DownloadedArgs args)
        {
            DataContractSerializer ser = new DataContractSerializer(typeof(T));// doesn't work on derived types, unless they are registered
            using (var fs = File.OpenRead(args.LocalFile))
            {
                Result = (T)ser.ReadObject(fs);
            }
        }
    }
}
