using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Cache;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Threading;
using System.Threading.Tasks;

using SCopy = Brivonix.Utils.StreamCopy;
using Log = Brivonix.Utils.Log;

namespace Brivonix.Web
{
    public class Downloader : IDisposable, IDownloadEvents, ICredentials
    {
        public event EventHandler<WebResponseArgs> Response;
        public event EventHandler<DownloadedArgs> DownloadStart;
        public event EventHandler<Utils.DataCountEventArgs> Progress;
        public event EventHandler<AuthErrorArgs> AuthError;

        private int? timeout_ = null;
        public int Timeout
        {
            get { return timeout_ ?? DownloaderManager.Timeout; }
            set { timeout_ = value; } // time spent in DNS resolution cannot be timed out.
        }

        private int? slowDownload_ = null;
        public int SlowDownloadTrigger
        {
            get { return slowDownload_ ?? DownloaderManager.SlowDownloadTrigger; }
            set { slowDownload_ = value; }
        }

        private int? maxRetries_ = null;
        public int MaxRetries
        {
            get { return maxRetries_ ?? DownloaderManager.MaxRetries; }
            set { maxRetries_ = value; }
        }

        DownloadedArgs args_;
        Func<WebRequest> requester_;
        Action<WebRequest> fin_;
        bool withLanguage_ = false;
        bool withContentLength_ = false;

        string requestBodyType_ = null;
        byte[] requestBody_ = null;
        HttpWebRequest httpRequest_;
        Stream src_;
        SCopy copier_;
        string tempFileLoc_ = null; // for restartable download
        bool streamOnly_;
        Action<DownloadedArgs> streamTask_;
        long dataSoFar_ = 0;
        long lastWatchedData_;
        Timer dataWatcher_;

        bool useLocalCache_ = false;
        string cacheDir_;
        CacheInfo cacheInfo_;

        volatile bool cancel_ = false; 
        volatile bool pause_ = false;
        TaskCompletionSource<bool> pauser_;

        volatile bool retry_ = false;
        int retries_ = 0;

        AuthSettingsInfo authInfo_ = null;
        NetworkCredential credentials_ = null;

        public Downloader(Func<WebRequest> requester, DownloaderOptions opts)
        {
            DownloaderManager.Init();
            SetOptions(opts);
            requester_ = requester;
            args_ = new DownloadedArgs();
        }

        public void SetOptions(DownloaderOptions opts)
        {
            useLocalCache_ = useLocalCache_ || opts.HasFlag(DownloaderOptions.UseCache);
            streamOnly_ = streamOnly_ || opts.HasFlag(DownloaderOptions.StreamOnly);
            withLanguage_ = withLanguage_ || opts.HasFlag(DownloaderOptions.SetLanguage);
            withContentLength_ = withContentLength_ || opts.HasFlag(DownloaderOptions.ContentLengthRequired);
        }

        public void SetCacheDir(string cacheDir, string dirStem = "")
        {
            cacheDir_ = Path.GetFullPath(cacheDir);
                    args_.LocalDir = Path.GetFullPath(Path.Combine(cacheDir, dirStem));
        }

        public void SetDefaultAge(int seconds)
        {
            args_.DefaultAge = seconds;
        }

        public void SetDownloadDir(string dlDir)
        {
            args_.LocalDir = Path.GetFullPath(dlDir);
        }

        public void SetStreamHandler(Action<DownloadedArgs> streamTask)
        {
            streamTask_ = streamTask;
        }

        public void SetRequestBody(byte[] body)
        {
            requestBody_ = body;
        }

        public void SetRequestBodyJSON<T>(T obj)
        {
            requestBodyType_ = "application/json";
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractJsonSerializer s = new DataContractJsonSerializer(typeof(T));
                s.WriteObject(ms, obj);
                SetRequestBody(ms.ToArray());
            }
        }

        public void SetRequestBodyXML<T>(T obj)
        {
            requestBodyType_ = "application/xml";
            using (MemoryStream ms = new MemoryStream())
            {
                DataContractSerializer s = new DataContractSerializer(typeof(T));
                s.WriteObject(ms, obj);
                SetRequestBody(ms.ToArray());
            }
        }

        public void SetRequestFinalisation(Action<WebRequest> fin)
        {
            fin_ = fin;
        }

        void AddAcceptLanguage(WebRequest req)
        {
            HttpWebRequest httpReq = req as HttpWebRequest;
            if (httpReq != null)
            {
                // Set Accept-Language: <culture>-<country>,<language>;q=0.8
                var culture = System.Threading.Thread.CurrentThread.CurrentCulture;
                var ui = System.Threading.Thread.CurrentThread.CurrentUICulture;
#if !__MonoCS__
                httpReq.Headers[HttpRequestHeader.AcceptLanguage] = culture.Name +
                    "," + culture.TwoLetterISOLanguageName + ";q=0.8,"
                    + ui.Name + ";q=0.6," + ui.TwoLetterISOLanguageName + ";q=0.4";
#endif
            }
        }

        public void Cancel()
        {
            cancel_ = true;
            CancelAux();
        }

        void CancelAux() // NB must not be called from main thread, or deadlock if paused.
        {
            lock (this)
            {
                if (pauser_ != null)
                    Resume(); 
                if (httpRequest_ != null)
                    httpRequest_.Abort();
                if (copier_ != null)
                    copier_.Stop();
            }
        }

        public void Pause()
        {
            pause_ = true;
            retry_ = true; // any cancellation is asking to pause.
            CancelAux();
        }

        public void Resume()
        {
            pause_ = false;
            if (pauser_ != null)
            {
                pauser_.TrySetResult(true);
                pauser_ = null;
            }
        }

        public IEnumerable<TrafficStat> CollectStats()
        {
            TrafficStat trs;
            if (args_.Url == null)
                return null;

            trs = new TrafficStat();
            trs.Source = args_.Url.Scheme;
            if (dataSoFar_ != 0)
                trs.DownloadedBytes = dataSoFar_;
            return new TrafficStat[] { trs };
        }

        public Task<DownloadedArgs> Run()
        {
            if (pause_)
            {
                if (string.IsNullOrEmpty(args_.LocationInfo))
                    Log.Add("Web: Paused before started (for unknown)");
                else
                    Log.Add("Web: Paused " + args_.LocationInfo);
                pauser_ = new TaskCompletionSource<bool>();
                // wait until pauser completes before going ahead with Run().
                return pauser_.Task.ContinueWith(d => { retry_ = false; return Run(d); }).Unwrap();
            }
            return Run(null);
        }

        Task<DownloadedArgs> Run(Task t) // dummy arg so it can be used for a continuation
        {
            WebRequest req;

            if (cancel_) // caller wants to cancel 
            {
                var tcs = new TaskCompletionSource<DownloadedArgs>();
                tcs.TrySetCanceled();
                return tcs.Task;
            }

            req = requester_();

            if (!string.IsNullOrWhiteSpace(cacheDir_))
            {
                string filename = Path.GetFileName(req.RequestUri.LocalPath);
                filename = filename.Replace('.', '_') + ".tmp";
                tempFileLoc_ = Path.Combine(args_.LocalDir, filename);
            }

            if (req.Credentials == null)
            {
                req.Credentials = this;
                req.PreAuthenticate = true;
            }
            if (req.Proxy != null)
                req.Proxy.Credentials = DownloaderManager.ProxyCredentials;

            if (withLanguage_)
            {
                AddAcceptLanguage(req);
            }

            httpRequest_ = req as HttpWebRequest;
            if (httpRequest_ != null)
            {
                // need to read content-length header.
                if (!withContentLength_)
                    httpRequest_.AutomaticDecompression = DecompressionMethods.Deflate | DecompressionMethods.GZip;
                if (string.IsNullOrWhiteSpace(httpRequest_.UserAgent))
                    httpRequest_.UserAgent = "Brivonix.Web";
            }

            req.CachePolicy = new RequestCachePolicy(RequestCacheLevel.BypassCache);
            if (args_.Url == null)
            {
                args_.Url = req.RequestUri; // need to set on first request to avoid huge spam
                if ((!string.IsNullOrEmpty(cacheDir_)))
                {
                    cacheInfo_ = DownloaderManager.FindCacheInfo(cacheDir_, req); // have we downloaded from this URL before?
                }
            }
            if (retries_ != 0)
                Log.Add("Web: Retrying " + args_.LocationInfo);
            else
                Log.Add("Web: Trying " + args_.LocationInfo);

            if (httpRequest_ != null && cacheInfo_ != null)
            {
                var destFile = new FileInfo(Path.Combine(cacheDir_, cacheInfo_.LocalFile));
                FileInfo destTempFile= null;
                if (!String.IsNullOrEmpty(tempFileLoc_))
                {
                    destTempFile = new FileInfo(tempFileLoc_);
                }

                if (useLocalCache_ && destFile.Exists)
                {
                    // no need to GET - do we know it's up to date?
                    if (cacheInfo_.Expires > DateTime.Now)
                    {
                        // not out of date according to Cache-Control or Expires header
                        args_.ResultCode = HttpStatusCode.NotModified;
                        args_.SetResponse(null, cacheInfo_); // no HttpWebResponse but so what?
                        httpRequest_ = null;
                        return Task.Run(() => // to avoid "SynchronizationContext.Current is null"
                        {
                            Log.Add("Web: Success for " + args_.LocationInfo + " - From Cache");
                            return args_;
                        });
                    }
                    // out of date according to Cache-Control header - try conditional GET
                    if (!string.IsNullOrEmpty(cacheInfo_.Entity))
                    {
                        httpRequest_.Headers["If-None-Match"] = cacheInfo_.Entity;
                    }
                    httpRequest_.IfModifiedSince = cacheInfo_.LastModified;
                }
                else if (destTempFile!=null && destTempFile.Exists)
                {
                    if (destTempFile.Length < cacheInfo_.ContentLength)
                    {
                        httpRequest_.AddRange(destTempFile.Length, cacheInfo_.ContentLength - 1L);
                        Log.Add("Web: Restarting existing download for " + args_.LocationInfo);
                    }
                    if (!string.IsNullOrEmpty(cacheInfo_.Entity))
                    {
                        httpRequest_.Headers["If-Range"] = cacheInfo_.Entity;
                    }
                    else
                    {
                        httpRequest_.Headers["If-Range"] = cacheInfo_.LastModified.ToUniversalTime().ToString("r", System.Globalization.CultureInfo.InvariantCulture);
                    }
                }
            }

            Task<DownloadedArgs> stackPrecursor = null;

            if (requestBody_ != null && !string.IsNullOrWhiteSpace(requestBodyType_))
            {
                req.ContentType = requestBodyType_;
            }
            if (fin_ != null)
                fin_(req);

            if (requestBody_ != null)
            {
                stackPrecursor = req.GetRequestStreamAsync().ContinueWith((Task<Stream> tStream) => 
                {
                    return FillBody(tStream, req);
                }).Unwrap();
            }
            else
            {
                stackPrecursor = BuildRequestTasks(req);
            }
            return stackPrecursor.ContinueWith(CleanUp).Unwrap();
        }

        Task<DownloadedArgs> BuildRequestTasks(WebRequest req)
        {
            var getter = req.GetResponseAsync();
            if (req.RequestUri.Scheme == "file")
            {
                // No timeout for local files - if the drive takes 60s to spin up then we should still download successfully.
                return getter.ContinueWith(RequestComplete).Unwrap();
            }

            // Second option is a timeout - to Delay after this timeout, and cancel
            // the original request without cancelling the Delay.
            var timeout = Task.Delay(new TimeSpan(0, 0, 30 * (retries_ + 1))).ContinueWith<WebResponse>((t) =>
            {
                return null;
            });

            // this is the full response - Request completes after response, but before result, complicated.
            return Task.Factory.ContinueWhenAny(new Task<WebResponse>[] { getter, timeout }, RequestComplete).Unwrap();
        }

        Task<DownloadedArgs> FillBody(Task<Stream> t, WebRequest req)
        {
            TaskCompletionSource<DownloadedArgs> tcs = new TaskCompletionSource<DownloadedArgs>();
            if (t.Status == TaskStatus.RanToCompletion)
            {
                t.Result.Write(requestBody_, 0, requestBody_.Length);
                t.Result.Close();
                return BuildRequestTasks(req);
            }
            else if (t.IsFaulted)
                tcs.TrySetException(t.Exception);
            else if (t.Status == TaskStatus.Canceled)
                tcs.TrySetCanceled();
            else
                tcs.TrySetResult(args_);
            return tcs.Task;
        }

        Task<DownloadedArgs> RequestComplete(Task<WebResponse> t)
        {
            if (t.Status == TaskStatus.RanToCompletion)
            {
                WebResponse resp = t.Result;
                HttpWebResponse httpRes;
                if (resp == null) // timeout - t is the taskWhenAny...
                {
                    Log.Add("Web: Connection timeout - canceling");
                    if (httpRequest_ != null)
                        httpRequest_.Abort(); // cancel the real request so it doesn't complete later, discourtous but allowed
                    Reset();
                    // And kick off the exception handling processing, with a canned exception
                    var tcs = new TaskCompletionSource<DownloadedArgs>();
                    var we = new WebException("Connection timeout", WebExceptionStatus.ConnectFailure);
                    tcs.TrySetException(we);
                    return tcs.Task;
                }
                DoResponse(resp);
                if ((httpRes = resp as HttpWebResponse) != null)
                {
                    args_.ResultCode = httpRes.StatusCode;

                    // Logic to take pages from the cache, or update cache, or create cache entry.
                    if (httpRes.StatusCode == HttpStatusCode.OK || httpRes.StatusCode == HttpStatusCode.PartialContent)
                    {
                        // From here we can construct the new cache info and attach to the args, or take from cache from the args
                        return ProcessSuccess(httpRes);
                    }
                    else
                        Log.Add("Web: Unhandled response for " + args_.LocationInfo + " - " + httpRes.StatusCode);
                }
                else // PC version does this as well, but even more frequent
                {
                    if (resp.ResponseUri.Scheme == "file")
                    {
                        args_.ForceFilename(Uri.UnescapeDataString( args_.Url.AbsolutePath));
                        resp.Close();
                        var tcsx = new TaskCompletionSource<DownloadedArgs>();
                        tcsx.TrySetResult(args_);
                        return tcsx.Task;
                    }
                    else
                        Log.Add("Web: Unhandled response for " + args_.LocationInfo + " unknown URI scheme");
                }
                resp.Close();
            }
            else if (t.Status == TaskStatus.Faulted)
            {
                TaskCompletionSource<DownloadedArgs> tcs = new TaskCompletionSource<DownloadedArgs>();
                var innerEx = t.Exception.Flatten().InnerExceptions;
                HttpWebResponse errResp = null;
                if (innerEx.Any())
                {
                    foreach (var innerException in innerEx)
                    {
                        WebException ex = innerException as WebException;
                        if (ex != null)
                        {
                            if (ex.Status == WebExceptionStatus.RequestCanceled)
                            {
                                if (ex.InnerException != null && ex.InnerException is NotSupportedException)
                                {
                                    tcs.TrySetException(ex.InnerException);
                                    return tcs.Task;
                                }
                                tcs.TrySetCanceled();
                                return tcs.Task;
                            }
                            bool retryAuth = false;
                            if ((errResp = ex.Response as HttpWebResponse) != null)
                            {
                                args_.ResultCode = errResp.StatusCode;
                                if (errResp.StatusCode == HttpStatusCode.NotModified)
                                {
                                    if (useLocalCache_)
                                    {
                                        args_.Response = errResp;
                                        args_.SetResponse(null, cacheInfo_);
                                        cacheInfo_.Update(httpRequest_, errResp, args_); // update Expires in database.
                                    }
                                    DoResponse(errResp);
                                    tcs.TrySetResult(args_);
                                    errResp.Close();
                                    return tcs.Task;
                                }

                                if (errResp.StatusCode == HttpStatusCode.NotFound)
                                {
                                    DoResponse(errResp);
                                    tcs.TrySetResult(args_); // carry out
                                    errResp.Close();
                                    return tcs.Task;
                                }
                                else if (errResp.StatusCode == HttpStatusCode.ProxyAuthenticationRequired)
                                {
                                    if (CallProxyAuthError(errResp))
                                        retryAuth = true;
                                }
                                else if (errResp.StatusCode == HttpStatusCode.Unauthorized)
                                {
                                    if (credentials_ != null)
                                    {
                                        lock (authInfo_)
                                        {
                                            if (authInfo_.Credential == credentials_)
                                            {
                                                authInfo_.Credential = null;
                                            }
                                        }
                                        credentials_ = null;
                                        authInfo_ = null;
                                    }
                                    if (CallAuthError(errResp))
                                        retryAuth = true;
                                }
                            }
                            else if (args_.Url.Scheme == "file")
                            {
                                var extype = ex.GetBaseException().GetType();
                                if (extype == typeof(FileNotFoundException) || extype == typeof(DirectoryNotFoundException))
                                {
                                    tcs.TrySetResult(args_); // no job done.
                                    return tcs.Task;
                                }
                            }

                            if (retryAuth)
                            {
                                if (errResp != null)
                                {
                                    errResp.Close();
                                }
                                return DoRetry();
                            }
                            else if (errResp != null)
                                DoResponse(errResp);
                        }
                    }

                    if (innerEx.Count() == 1)
                        tcs.TrySetException(innerEx.First());
                    else
                        tcs.TrySetException(innerEx);
                }
                return tcs.Task;
            }
            return null;
        }

        void DoResponse(WebResponse r)
        {
            try
            {
                if (Response !=null)
                    Response(this, new WebResponseArgs(r));
            }
            catch { }
        }

        Task<DownloadedArgs> ProcessSuccess(HttpWebResponse httpRes)
        {
            UpdateCacheInfo(httpRes);
            args_.SetResponse(httpRes, cacheInfo_);

            if (httpRes.Method == "HEAD")
            {
                httpRes.Close();
                var tcs = new TaskCompletionSource<DownloadedArgs>();
                tcs.TrySetResult(args_);
                return tcs.Task;
            }

            try
            {
                if (DownloadStart != null)
                    DownloadStart(this, args_);
            }
            catch { }

            src_ = httpRes.GetResponseStream();

            if (streamOnly_)
            {
                args_.Stream = src_;
                return Task.Factory.StartNew(() => {
                    return ProcessStream();
                });
            }

            return ProcessFileDownload(httpRes);
        }

        void UpdateCacheInfo(HttpWebResponse httpRes)
        {
            if (cacheInfo_ == null)
            {
                // new, no cache info from request
                if (!String.IsNullOrEmpty(cacheDir_))
                {

                    // create new cache info and save to file
                    bool doCache = true;

                    // Not creating cacheInfo for Cache-Control: no-store
                    try
                    {
                        string str = httpRes.GetResponseHeader("Cache-Control");
                        if (!string.IsNullOrWhiteSpace(str) && str.Contains("no-store"))
                        {
                            doCache = false;
                        }
                    }
                    catch
                    {
                        // swallow exception - if we can't decode it, cache it anyway.
                        doCache = true;
                    }

                    if (doCache)
                    {
                        cacheInfo_ = DownloaderManager.CreateCacheInfo(cacheDir_, httpRequest_, httpRes, args_);
                    }
                }
            }
            else
            {
                cacheInfo_.Update(httpRequest_, httpRes, args_);
            }
        }

        // Only responsible for setting up for the copy - but not executing it.
        // HttpRes is nice auto closing only sensible in local context.
        Task<DownloadedArgs> ProcessFileDownload(HttpWebResponse httpRes)
        {
            Log.Add("Web: Downloading " + httpRes.ResponseUri);

            FileStream fileStream = null;
            if (httpRes.StatusCode == HttpStatusCode.PartialContent)
            {
                string s = httpRes.Headers["Content-Range"];

                if (!s.StartsWith("bytes ", StringComparison.OrdinalIgnoreCase))
                {
                    throw new InvalidDataException("Invalid partial content response");
                }
                string rest = s.Substring(6);
                int dd = rest.IndexOf('-');
                long lo = long.Parse(rest.Substring(0, dd), System.Globalization.CultureInfo.InvariantCulture);
                fileStream = File.Open(tempFileLoc_, FileMode.Open, FileAccess.Write);
                fileStream.Seek(lo, SeekOrigin.Begin);
            }
            else if (!String.IsNullOrEmpty(tempFileLoc_))
            {
                string realDir = Path.GetDirectoryName(tempFileLoc_);
                if (!Directory.Exists(realDir))
                    Directory.CreateDirectory(realDir);
                fileStream = File.Open(tempFileLoc_, FileMode.Create, FileAccess.Write);
            }
            else
            {
                string realDir = Path.GetDirectoryName(args_.LocalFile);
                if (!Directory.Exists(realDir))
                    Directory.CreateDirectory(realDir);
                fileStream = File.Open(args_.LocalFile, FileMode.Create, FileAccess.Write);
            }
            copier_ = new SCopy(src_, fileStream, null);
            copier_.BytesWritten += DownloadProgress;
            if (Timeout > 0)
            {
                dataWatcher_ = new Timer(Watcher, null, Timeout, Timeout);
            }
            return Task.Factory.FromAsync(copier_.BeginCopy, copier_.EndCopy, copier_)
                .ContinueWith(CopyComplete);
        }

        DownloadedArgs ProcessStream()
        {
            streamTask_(args_);
            return args_;
        }

        void Watcher(object state)
        {
            if ((dataSoFar_ - lastWatchedData_) / (Timeout / 1000) < SlowDownloadTrigger)
            {
                // ./1000 converts Timeout to seconds
                dataWatcher_.Dispose();
                dataWatcher_ = null;
                Log.Add("Web: Retrying " + args_.LocationInfo + " due to slow download");
                retry_ = true;
                CancelAux(); // active cancel - new request etc.
            }
            lastWatchedData_ = dataSoFar_;
        }

        Task<DownloadedArgs> DoRetry()
        {
            Reset();
            return Task.Delay(TimeSpan.FromMilliseconds(retries_ * 5000)).ContinueWith(Run).Unwrap();
        }

        Task<DownloadedArgs> CleanUp(Task<DownloadedArgs> t)
        {
            if (retry_)
            {
                if (t.Exception != null)
                {
                    t.Exception.Handle(e =>
                    { // marking as observed...
                        return true;
                    });
                }
                Reset();
                if (pause_)
                {
                     Log.Add("Web: Paused " + args_.LocationInfo);
                     pauser_ = new TaskCompletionSource<bool>();
                    return pauser_.Task.ContinueWith((dummy) => DoRetry()).Unwrap();
                }
                else if ((dataSoFar_ == 0 && TakeRetry())
                    || dataSoFar_ > 0) // certain midway failures retried, always! NB Test if this ever fires
                {
                    return DoRetry();
                }
                // otherwise go on and do task
            }

            TaskCompletionSource<DownloadedArgs> tcs = new TaskCompletionSource<DownloadedArgs>();
            if (cancel_)
            {
                tcs.TrySetCanceled();
                if (t.IsFaulted)
                {
                    t.Exception.Handle(e =>
                    {
                        // Handled by cancel, but in case not definitely mark as handled.
                        return true;
                    });
                }
            }
            else if (t.Status == TaskStatus.RanToCompletion)
            {
                if (args_.ResultCode.HasValue)
                {
                    if ((int)args_.ResultCode.Value < 400)
                    {
                        Log.Add("Web: Success for " + args_.LocationInfo + " - " + args_.ResultCode.Value);
                        // Got a new file, download is complete so it's a good time to test the size.
                        if (cacheInfo_ != null && args_.ContentLength > 0 && !String.IsNullOrEmpty(cacheDir_))
                        {
                            DownloaderManager.TestCacheSize(cacheDir_);
                        }
                    }
                    else
                        Log.Add("Web: Failed for " + args_.LocationInfo + " - " + args_.ResultCode.Value);
                }
                else if (!string.IsNullOrEmpty(args_.LocalFile))
                    Log.Add("Web: Success for " + args_.LocationInfo);
                else
                    Log.Add("Web: Failed for " + args_.LocationInfo);

                tcs.SetResult(t.Result);
            }
            else if (t.Status == TaskStatus.Faulted)
            {
                var innerEx = t.Exception.Flatten().InnerExceptions;
                bool doLog = true;
                foreach (var innerException in innerEx)
                {
                    bool doRetry = false;
                    if (innerException is IOException)
                    {
                        // not WebException : IOException
                        if (innerException.GetType().FullName == "System.IO.IOException")
                        {
                            doRetry = MightIORetry(innerException as IOException);
                            doLog = false;
                        }
                    }
                    else if (innerException is WebException)
                    {
                        WebException we = innerException as WebException;
                        doRetry = MightRetry(we);
                        doLog = false;
                        if (we.Status == WebExceptionStatus.RequestCanceled && !doRetry)
                        {
                            tcs.TrySetCanceled();
                            Reset();
                            return tcs.Task;
                        }
                    }
                    else if (innerException is OperationCanceledException)
                    {
                        tcs.TrySetCanceled();
                        Reset();
                        return tcs.Task;
                    }
                    if (doRetry)
                        return DoRetry();
                }
                if (doLog)
                {
                    Log.Add("Web: Download error for " + args_.LocationInfo
                        + " - " );
                    Log.Add(t.Exception.Flatten().GetBaseException());
                }
                if (innerEx.Count() == 1)
                    tcs.TrySetException(innerEx.First());
                else
                    tcs.TrySetException(innerEx);
            }
            else if (t.Status == TaskStatus.Canceled)
            {
                tcs.TrySetCanceled();
            }
            Reset();
            return tcs.Task;
        }

        void Reset()
        {
            retry_ = false;
            httpRequest_ = null;
            if (args_.Response != null)
            {
                args_.Response.Close();
                args_.Response = null;
            }
            if (copier_ != null)
            {
                copier_.Dispose();
                copier_ = null;
            }
            if (src_ != null)
            {
                src_.Close();
                src_ = null;
            }
            if (dataWatcher_ != null)
            {
                dataWatcher_.Dispose();
                dataWatcher_ = null;
            }
            // NB May want to reset date downloaded here, but equally we may as part of restart.
        }

        void DownloadProgress(object sender, Utils.DataCountEventArgs e)
        {
            dataSoFar_ += e.ByteCount;

            try
            {
                if (Progress != null)
                    Progress(this, e);
            }
            catch { }
        }

        DownloadedArgs CopyComplete(Task t)
        {
            copier_.Dispose();
            copier_ = null;
            if (dataWatcher_ != null)
            {
                dataWatcher_.Dispose();
                dataWatcher_ = null;
            }
            if (t.Status == TaskStatus.RanToCompletion)
            {
                if (!String.IsNullOrEmpty(tempFileLoc_))
                {
                    // This is where we finally get to clear up the target file
                    // if no errors occurred.
                    File.Delete(args_.LocalFile);
                    File.Move(tempFileLoc_, args_.LocalFile);
                }
                if (args_.Response != null)
                {
                    // Before the response is closed, save the content length
                    var declaredFile = new FileInfo(args_.LocalFile);
                    if (declaredFile.Exists)
                    {
                        if (args_.LastModified != null)
                            declaredFile.LastWriteTime = (DateTime)args_.LastModified;
                        if (args_.ContentLength <= 0)
                        {
                            args_.ContentLength = declaredFile.Length;
                            // Update the cache record as well.
                            if (cacheInfo_ != null)
                            {
                                cacheInfo_.ContentLength = declaredFile.Length;
                            }
                        }
                    }
                }
            }
            if (t.Status != TaskStatus.RanToCompletion || !File.Exists(args_.LocalFile))
            {
                try
                {
                    File.Delete(args_.LocalFile);
                }
                catch { } // already deleted? not there? Ok great.
                args_.ForceFilename(null);
            }
            if (t.Status == TaskStatus.Canceled)
            {
                throw new OperationCanceledException();
            }
            if (t.IsFaulted)
            {
                t.Wait(); // skip out of here to our function which handles the task, which is now faulted
                          // wrapped in an aggregate exception of course.
            }
            return args_;
        }

        bool MightRetry(WebException we)
        {
            Log.Add("Web: Exception for " + args_.LocationInfo + " - " + we.Status + ": " + we.Message);
            if (we.Status == WebExceptionStatus.ProtocolError)
            {
                HttpWebResponse wr = we.Response as HttpWebResponse;
                if (wr.StatusCode == HttpStatusCode.InternalServerError)
                    return TakeRetry();
                else
                    return false;
            }
            else if (we.Status == WebExceptionStatus.RequestCanceled
                || we.Status == WebExceptionStatus.TrustFailure
                || we.Status == WebExceptionStatus.MessageLengthLimitExceeded
                || we.Status == WebExceptionStatus.RequestProhibitedByProxy)
            {
                return false;
            }
            return TakeRetry();
        }

        bool MightIORetry(IOException ex)
        {
            uint hr = (uint)ex.HResult;
            Log.Add("Web: IOException for " + args_.LocationInfo + " - 0x" + hr.ToString("x") + ": " + ex.Message);
            if (hr == 0x80070013 || // The media is write protected.
                hr == 0x80070070 // There is not enough space on the disk.
                )
            {
                return false;
            }
            else if (hr == 0x80070020) // The file is being used by another process
            {
                if (retries_ == 0)
                    retries_ = 1;
                return true;
            }
            return TakeRetry();
        }

        bool TakeRetry()
        {
            if (++retries_ > MaxRetries)
            {
                Log.Add("Web: Out of retries for " + args_.LocationInfo);
                return false;
            }
            return true;
        }
        #region IDisposable Support

        private bool disposedValue = false; // To detect redundant calls
        protected virtual void Dispose(bool disposing)
        {
            if (!disposedValue)
            {
                if (disposing)
                {
                    if (src_ != null)
                    {
                        src_.Dispose();
                    }
                    if (copier_ != null)
                        copier_.Dispose();
                    if (dataWatcher_ != null)
                        dataWatcher_.Dispose();
                }

                disposedValue = true;
            }
        }

         ~Downloader() {
           // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
           Dispose(false);
         }

        // This code added to correctly implement the disposable pattern.
        public void Dispose()
        {
            // Do not change this code. Put cleanup code in Dispose(bool disposing) above.
            Dispose(true);
            GC.SuppressFinalize(this);
        }

        #endregion

        bool CallProxyAuthError(WebResponse response)
        {
            // Was it the realm holding us up
            // or the earlier page if it's new ProxyAuth'
            AuthSettingsInfo ai = DownloaderManager.FindAuthInfo(response);
            AuthErrorArgs aa = new AuthErrorArgs()
            {
                Realm = ai
            };
            lock (ai)
            {
                if (ai.Credential != null)
                    return true; // retry if someone else has sorted it out already
                                 // Now call an event here - we hold a lock as we have not finished with
                                 // realm auth settings - we're testing the result. The event will
                                 // also have added to the db. But we will reset once all is done.
                DownloaderManager.OnProxyAuthError(aa);
                if (ai.Credential != null)
                    return true;
                return false;
            }
        }

        bool CallAuthError(WebResponse response)
        {
            // Was it the realm holding us up
            // or the earlier page if it's new ProxyAuth'
            AuthSettingsInfo ai = DownloaderManager.FindAuthInfo(response);
            lock (ai)
            {
                if (ai.Credential != null)
                    return true; // retry if someone else has sorted it out already
                                 // Now call an event here - we hold a lock as we have not finished with
                                 // realm auth settings - we're testing the result. The event will
                                 // also have added to the db. But we will reset once all is done.
                AuthErrorArgs aa = new AuthErrorArgs()
                {
                    Realm = ai
                };
                try
                {
                    AuthError?.Invoke(this, aa);
                    if (ai.Credential != null)
                        return true;
                }
                catch { }
                DownloaderManager.OnAuthError(aa);
                if (ai.Credential != null)
                    return true;
                return false;
            }
        }

        NetworkCredential ICredentials.GetCredential(Uri uri, string authType)
        {
            AuthSettingsInfo asi = DownloaderManager.FindAuthInfo(uri, authType);
            if (asi != null)
            {
                Log.Add("Web: Found creds for " + uri);
                authInfo_ = asi;
                credentials_ = asi.Credential;
                return asi.Credential;
            }
            else
            {
                return null; // no worries, connection will fail and we will show a dialog.
            }
        }
    }
}
