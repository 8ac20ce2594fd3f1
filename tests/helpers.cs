/*
 * Test doubles shared by the other test files. test_log keeps every write and perr call as a text
 * line under a lock, since download threads log concurrently. test_server answers HTTP on a free
 * loopback port from the files dictionary, with one thread per request. It supports HEAD and
 * single byte ranges, and the path /slow waits 3 s before answering.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using util;

// the caller's logger, as a program using the library subclasses it; the
// newest one made is logger.Instance
public class test_log : logger
{
    /// <summary>
    /// Lines read "SEVERITY message" or "perr id|info|bt|filehead|sync|send_mem_log", the forms the
    /// tests search for.
    /// </summary>
    public readonly List<string> lines = new List<string>();

    public test_log() : base(null) {}

    public override void Initialize(string log_dir) {}

    public override void write(severity severity, string message)
    {
        lock (lines)
            lines.Add(severity + " " + message);
    }

    public override void perr(string id, string info, string bt, string filehead, bool sync, bool send_mem_log)
    {
        lock (lines)
            lines.Add("perr " + id + "|" + info + "|" + bt + "|" + filehead + "|" + sync + "|" + send_mem_log);
    }

    /// <summary>
    /// Matches any substring, so a test can check a prefix of a line.
    /// </summary>
    public bool has(string text)
    {
        lock (lines)
            return lines.Exists(l => l.Contains(text));
    }
}; /* test_log */

// HTTP server on 127.0.0.1 serving files from memory, with HEAD and Range
public class test_server : IDisposable
{
    public readonly Dictionary<string, byte[]> files = new Dictionary<string, byte[]>();
    public readonly string url;
    private readonly HttpListener listener = new HttpListener();

    public test_server()
    {
        // Binding port 0 lets the OS choose a free port, which is read back and then released for
        // HttpListener.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        url = "http://127.0.0.1:" + port;
        // HttpListener accepts only prefixes that end in a slash.
        listener.Prefixes.Add(url + "/");
        listener.Start();
        new Thread(serve) { IsBackground = true }.Start();
    }

    private void serve()
    {
        while (listener.IsListening)
        {
            HttpListenerContext ctx;
            // Once Dispose closes the listener, GetContext throws and the loop ends.
            try { ctx = listener.GetContext(); }
            catch { return; }
            // Separate threads keep a /slow request from delaying the others.
            new Thread(() => answer(ctx)) { IsBackground = true }.Start();
        }
    }

    private void answer(HttpListenerContext ctx)
    {
        var resp = ctx.Response;
        try
        {
            string path = ctx.Request.Url.AbsolutePath;
            // /slow is never in files, so after the wait it answers 404, later than any short
            // client timeout.
            if (path == "/slow")
                Thread.Sleep(3000);
            byte[] data;
            if (!files.TryGetValue(path, out data))
            {
                resp.StatusCode = 404;
                return;
            }
            long from = 0, to = data.Length - 1;
            string range = ctx.Request.Headers["Range"];
            if (range != null)
            {
                // For example, with 10 bytes, "bytes=5-99" gives 5 to 9, Content-Range "bytes
                // 5-9/10" and length 5; a range with no end makes long.Parse throw, which the
                // catch swallows.
                string[] r = range.Substring("bytes=".Length).Split('-');
                from = long.Parse(r[0]);
                to = Math.Min(to, long.Parse(r[1]));
                resp.StatusCode = 206;
                resp.AddHeader("Content-Range", "bytes " + from + "-" + to + "/" + data.Length);
            }
            // HEAD gets the same Content-Length but no body.
            resp.ContentLength64 = to - from + 1;
            if (ctx.Request.HttpMethod != "HEAD")
                resp.OutputStream.Write(data, (int)from, (int)(to - from + 1));
        }
        catch {}
        finally
        {
            // Close can throw when the client has already gone.
            try { resp.Close(); } catch {}
        }
    }

    public void Dispose()
    {
        listener.Close();
    }
}; /* test_server */
