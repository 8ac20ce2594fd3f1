// Replacement for the downloader classes that NetDownloader uses (namespace
// CSMultiThreadedWebDownloader), which can't be had here. Only the members
// NetDownloader calls, doing the work with HttpWebRequest.
using System;
using System.IO;
using System.Net;

namespace CSMultiThreadedWebDownloader
{
public class DownloadProgressChangedEventArgs : EventArgs
{
    public long ReceivedSize { get; private set; }

    public DownloadProgressChangedEventArgs(long received_size)
    {
        ReceivedSize = received_size;
    }
}; /* DownloadProgressChangedEventArgs */

public class HttpDownloadClient
{
    public string DownloadPath { get; set; }
    public long TotalSize { get; set; }
    public bool HasChecked { get; set; }
    public event EventHandler<DownloadProgressChangedEventArgs> DownloadProgressChanged;

    internal string url;
    private long start;
    private long end = -1; // -1: the whole resource, no Range header

    public HttpDownloadClient(string url)
    {
        this.url = url;
    }

    public HttpDownloadClient(string url, long start, long end)
    {
        this.url = url;
        this.start = start;
        this.end = end;
    }

    public void Download()
    {
        if (!HasChecked)
            DownloaderHelper.CheckUrl(this);
        var req = (HttpWebRequest)WebRequest.Create(url);
        if (end >= 0)
            req.AddRange(start, end);
        using (var resp = req.GetResponse())
        using (var stm = resp.GetResponseStream())
        using (var fs = new FileStream(DownloadPath, FileMode.OpenOrCreate, FileAccess.Write, FileShare.ReadWrite))
        {
            fs.Seek(start, SeekOrigin.Begin);
            byte[] buf = new byte[64 * 1024];
            long received = 0;
            int n;
            while ((n = stm.Read(buf, 0, buf.Length)) > 0)
            {
                fs.Write(buf, 0, n);
                received += n;
                var handler = DownloadProgressChanged;
                if (handler != null)
                    handler(this, new DownloadProgressChangedEventArgs(received));
            }
        }
    }
}; /* HttpDownloadClient */

public static class DownloaderHelper
{
    // asks the server for the size with a HEAD request; an error answer throws
    public static void CheckUrl(HttpDownloadClient client)
    {
        var req = (HttpWebRequest)WebRequest.Create(client.url);
        req.Method = "HEAD";
        using (var resp = req.GetResponse())
        {
            client.TotalSize = resp.ContentLength;
        }
        client.HasChecked = true;
    }

    public static void CheckFileOrCreateFile(HttpDownloadClient client, object lock_object)
    {
        lock (lock_object)
        {
            if (File.Exists(client.DownloadPath))
                return;
            using (var fs = new FileStream(client.DownloadPath, FileMode.Create, FileAccess.Write))
            {
                fs.SetLength(client.TotalSize);
            }
        }
    }
}; /* DownloaderHelper */
}; /* ns */
