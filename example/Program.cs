/*
 * Downloads one file from a list of CDN base URLs through NetDownloader, printing progress on one
 * console line and then the verified local path.
 */
using System;
using util;

namespace example
{
// the installer hands the library its logger
public class console_logger : logger
{
    public console_logger() : base(null) {}

    public override void Initialize(string log_dir) {}

    public override void write(severity severity, string message)
    {
        Console.WriteLine(severity + ": " + message);
    }

    public override void perr(string id, string info, string bt, string filehead, bool sync, bool send_mem_log)
    {
        Console.WriteLine("perr " + id + " " + info);
    }
}; /* console_logger */

public static class program
{
    // usage: example.exe CDN_URL [CDN_URL...] FILE
    public static int Main(string[] args)
    {
        if (args.Length < 2)
        {
            Console.WriteLine("usage: example.exe CDN_URL [CDN_URL...] FILE");
            return 2;
        }
        // Only the construction matters: making a logger subclass registers it as logger.Instance,
        // so the object needs no variable.
        new console_logger();
        // Every argument but the last is a CDN URL; with "a b f", cdn_list is {a, b} and f is the
        // file name.
        string[] cdn_list = new string[args.Length - 1];
        Array.Copy(args, cdn_list, cdn_list.Length);
        // Result blocks until the download and check finish; the leading \r makes each progress
        // report overwrite the previous one.
        string path = NetDownloader.download_file(cdn_list, args[args.Length - 1],
            (downloaded, total) => Console.Write("\rprogress " + downloaded + " / " + total), null).Result;
        // Ends the progress line, which never printed a newline.
        Console.WriteLine();
        Console.WriteLine("verified: " + path);
        return 0;
    }
}; /* program */
}; /* example */
