/*
 * Fetches one object over HTTP and deserialises it with DataContractSerializer. The constructor
 * wraps the caller's request factory so every request asks for application/xml, and registers
 * UnpackObjectStream as the handler of a stream-only Downloader. That handler stores the object in
 * Result, which LoadTask's continuation returns once the download finishes. Load blocks on the
 * task and rethrows the innermost exception instead of an AggregateException.
 */
using System;
using System.IO;
using System.Net;
using System.Linq;
using System.Runtime.Serialization;
using System.Threading.Tasks;

namespace Brivonix.Web
{
    /// <summary>
    /// Loader provides a wrapper for downloading and (de)serialising DataObjects
    /// </summary>
    public class Loader<T> where T : class
    {
        public Downloader Downloader { get; private set; }

        /// <summary>
        /// Object read from the downloaded stream
        /// </summary>
        private T Result { set; get; }

        /// <summary>
        /// Constructor
        /// </summary>
        /// <param name="requester">Builds the WebRequest to load the Data Object from</param>
        public Loader(Func<WebRequest> requester)
        {
            // The factory is called again each time the Downloader builds a request.
            Downloader = new Downloader(() => BuildRequest(requester), DownloaderOptions.StreamOnly);
            Downloader.SetStreamHandler(UnpackObjectStream);
        }

        private WebRequest BuildRequest(Func<WebRequest> requester)
        {
            var req = requester.Invoke();

            var httpReq = req as HttpWebRequest;
            if (httpReq != null)
            {
                httpReq.Accept = "application/xml";
            }

            return req;
        }

        public void SetRequestFinalisation(Action<WebRequest> fin)
        {
            this.Downloader.SetRequestFinalisation(fin);
        }

        public T Load()
        {
            var downloadTask = LoadTask();
            try
            {
                downloadTask.Wait();
                return downloadTask.Result;
            }
            catch (AggregateException aex)
            {
                throw aex.Flatten().GetBaseException();
            }
        }

        public Task<T> LoadTask()
        {
            return Downloader.Run().ContinueWith((Task<DownloadedArgs> task) =>
            {
                if (task.IsFaulted)
                {
                    // Waiting on a faulted task rethrows its AggregateException, so the returned
                    // task faults rather than yielding a null Result.
                    task.Wait();
                }
                return Result;
            });
        }

        /// <summary>
        /// Read stream and populate Data Object.
        /// </summary>
        private void UnpackObjectStream(DownloadedArgs args)
        {
            var serializer = new DataContractSerializer(typeof(T));
            // Throws SerializationException when the stream does not match T's data contract.
            Result = (T)serializer.ReadObject(args.Stream);
        }
    }
}
