// Example: downloads a URL into a folder through Brivonix.Web.Downloader with the cache there,
// printing progress and the result. A second run is served from the cache or revalidated.
using System;
using System.Net;
using Brivonix.Web;

class Program
{
    static int Main(string[] args)
    {
        if (args.Length != 2)
        {
            Console.Error.WriteLine("usage: Download.exe <url> <folder>");
            return 2;
        }
        var d = new Downloader(() => WebRequest.Create(args[0]), DownloaderOptions.UseCache);
        d.SetCacheDir(args[1]);
        long done = 0, length = 0;
        d.DownloadStart += (s, e) => length = e.ContentLength;
        d.Progress += (s, e) => Console.Write("\r{0} of {1} bytes", done += e.ByteCount, length);
        try
        {
            var r = d.Run().Result;
            Console.WriteLine();
            Console.WriteLine("{0}: {1}", r.ResultCode, r.LocalFile);
            return r.LocalFile != null ? 0 : 1;
        }
        catch (AggregateException e)
        {
            Console.WriteLine();
            Console.Error.WriteLine("failed: " + e.GetBaseException().Message);
            return 1;
        }
    }
}
