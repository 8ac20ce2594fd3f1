/*
 * Tests util's HTTP helpers against test_server, and its process running, timers, system queries
 * and winapi wrappers. The timer test installs counting_context, and the free-space test points
 * ProgramFiles at the temp directory. Both restore that thread or process state in finally blocks.
 * Tests that check log output construct a test_log first, so it receives util's messages.
 */
using System;
using System.IO;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Xunit;
using util;

public class web_tests : IDisposable
{
    private readonly test_server server = new test_server();

    public web_tests()
    {
        util.util.getenv("PATH"); // util's static constructor serves Newtonsoft from here on
    }

    public void Dispose()
    {
        server.Dispose();
    }

    [Fact]
    public async Task fetches_bytes_text_and_json()
    {
        server.files["/b"] = new byte[] { 0, 1, 2, 255 };
        server.files["/t"] = Encoding.UTF8.GetBytes("text");
        server.files["/j"] = Encoding.UTF8.GetBytes("{\"a\": \"b\", \"n\": [1, 2]}");
        // Bytes 0 and 255 must come back as is.
        Assert.Equal(new byte[] { 0, 1, 2, 255 }, await util.util.web_client_data(server.url + "/b"));
        Assert.Equal("text", await util.util.web_client_string_async(server.url + "/t"));
        var json = await util.util.get_json_async(server.url + "/j");
        // The JSON result is indexable by key and by array position.
        Assert.Equal("b", (string)json["a"]);
        Assert.Equal(2, (int)json["n"][1]);
    }

    [Fact]
    public async Task failures()
    {
        // With false, a 404 gives null; the string fetch below throws WebException instead.
        Assert.Null(await util.util.get_json_async(server.url + "/missing", false));
        await Assert.ThrowsAsync<WebException>(() => util.util.web_client_string_async(server.url + "/missing"));
        // With 300 passed to WebDownload, a request to /slow, which waits 3 s, must end with
        // Timeout status.
        using (var c = new util.util.WebDownload(300))
        {
            var e = Assert.Throws<WebException>(() => c.DownloadData(server.url + "/slow"));
            Assert.Equal(WebExceptionStatus.Timeout, e.Status);
        }
    }
}; /* web_tests */

public class process_tests
{
    [Fact]
    public async Task exit_code_only_with_wait_term()
    {
        var log = new test_log();
        // true waits and returns the exit code 3; with false, 0 comes back without waiting out the
        // 1 s sleep.
        Assert.Equal(3, await util.util.run_process_async("sh", new[] { "-c", "sleep 0.2; exit 3" }, true, null, false));
        Assert.Equal(0, await util.util.run_process_async("sh", new[] { "-c", "sleep 1; exit 3" }, false, null, false));
        Assert.True(log.has("Proc exited status 3"));
    }
}; /* process_tests */

// counts what the timers send through it, and runs it at once
class counting_context : SynchronizationContext
{
    public int sends;

    /// <summary>
    /// Only Send is counted, so the assert on sends proves the timers call Send and not Post.
    /// </summary>
    public override void Send(SendOrPostCallback d, object state)
    {
        Interlocked.Increment(ref sends);
        d(state);
    }
}; /* counting_context */

public class timer_tests
{
    [Fact]
    public void timeout_fires_once_and_interval_until_cleared()
    {
        // The synchronization context belongs to this thread, which the test runner reuses, hence
        // the restore in finally.
        var saved = SynchronizationContext.Current;
        var ctx = new counting_context();
        SynchronizationContext.SetSynchronizationContext(ctx);
        try
        {
            int once = 0, ticks = 0;
            util.util.set_timeout(() => once++, 50);
            object t = util.util.set_interval(() => Interlocked.Increment(ref ticks), 40);
            // Polls at most 100 × 50 ms = 5 s, until 3 ticks have come and the timeout has fired.
            for (int i = 0; i < 100 && (ticks < 3 || once == 0); i++)
                Thread.Sleep(50);
            util.util.clear_interval(t);
            int at_clear = ticks;
            Thread.Sleep(200);
            Assert.Equal(1, once);
            Assert.True(at_clear >= 3);
            // At most one tick may still land after clear_interval.
            Assert.InRange(ticks, at_clear, at_clear + 1);
            // Every callback ran through ctx.Send.
            Assert.Equal(once + ticks, ctx.sends);
            // Cleared before its 100 ms passed, it never runs.
            object cancelled = util.util.set_timeout(() => once++, 100);
            util.util.clear_timeout(cancelled);
            Thread.Sleep(200);
            Assert.Equal(1, once);
            // a thread with no context, as a console or pool thread, runs cb itself
            SynchronizationContext.SetSynchronizationContext(null);
            util.util.set_timeout(() => once++, 20);
            // Waits up to 40 × 50 ms = 2 s for the callback on a thread with no context.
            for (int i = 0; i < 40 && once == 1; i++)
                Thread.Sleep(50);
            Assert.Equal(2, once);
        }
        finally
        {
            SynchronizationContext.SetSynchronizationContext(saved);
        }
    }
}; /* timer_tests */

public class sys_tests
{
    [Fact]
    public void free_space_privilege_procs_and_platform()
    {
        string saved = Environment.GetEnvironmentVariable("ProgramFiles");
        Environment.SetEnvironmentVariable("ProgramFiles", Path.GetTempPath());
        try
        {
            // The free space reported must be that of the drive holding ProgramFiles, within 64
            // MiB, since other writes change it between the two reads.
            Assert.Equal(new DriveInfo(Path.GetPathRoot(Path.GetTempPath())).AvailableFreeSpace, util.util.get_free_space(), 64L * 1024 * 1024);
            Assert.True(util.util.get_free_space() > 0);
        }
        finally
        {
            Environment.SetEnvironmentVariable("ProgramFiles", saved);
        }
        // Admin exactly when the user is root.
        Assert.Equal(Environment.UserName == "root", util.util.is_user_admin());
        string name = util.util.get_proc_name();
        Assert.Contains(util.util.get_procs(name), p => p.Id == System.Diagnostics.Process.GetCurrentProcess().Id);
        Assert.Equal("", util.util.get_antivirus());
        Assert.True(util.util.is_64bit_process);
        Assert.True(util.util.is_64bit_os);
        int argc = 5;
        string[] argv = { "x" };
        // Returns 0 and leaves argc at 5.
        Assert.Equal(0, util.util.win32_argc_argv("a b", ref argc, ref argv));
        Assert.Equal(5, argc);
    }

    [Fact]
    public void newtonsoft_is_served_from_the_embedded_resource()
    {
        // The DLL is absent beside the tests, so the load below can succeed only through util's
        // resolver.
        Assert.False(File.Exists(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Newtonsoft.Json.dll")));
        Assert.True(util.util.is_64bit_process); // runs util's static constructor
        var a = Assembly.Load("Newtonsoft.Json, Version=13.0.0.0, Culture=neutral, PublicKeyToken=30ad4fe6b2a6aeed");
        Assert.Equal("Newtonsoft.Json", a.GetName().Name);
        // An empty Location shows the assembly came from bytes, not from a file.
        Assert.Equal("", a.Location);
    }
}; /* sys_tests */

public class winapi_tests
{
    [Fact]
    public void symlink_then_readlink_resolves_to_target()
    {
        string dir = Path.Combine(Path.GetTempPath(), "util_link_" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(dir);
        try
        {
            // The ü checks that non-ASCII paths survive the link and the resolution.
            string target = Path.Combine(dir, "target ü.txt");
            File.WriteAllText(target, "x");
            string link = Path.Combine(dir, "link");
            Assert.True(util.util.symlink_f(link, target));
            Assert.Equal(Path.GetFullPath(target), util.util.readlink_f(link));
            // A second link at the same path fails, and a missing path resolves to null.
            Assert.False(util.util.symlink_f(link, target)); // exists already
            Assert.Null(util.util.readlink_f(Path.Combine(dir, "none")));
        }
        finally
        {
            Directory.Delete(dir, true);
        }
    }

    [Fact]
    public void mini_dump_is_written_to_working_directory()
    {
        // Deleting first ensures the size check sees a freshly written dump in the working
        // directory.
        File.Delete("normetia_setup.dmp");
        util.util.create_mini_dump();
        Assert.True(new FileInfo("normetia_setup.dmp").Length > 0);
        File.Delete("normetia_setup.dmp");
    }

    [Fact]
    public void tray_cleanup_finds_no_tray()
    {
        // Both failed lookups must appear in the log of the test_log made just before.
        var log = new test_log();
        util.util.cleanup_tray_icons();
        Assert.True(log.has("Failed FindWindowEx Shell_TrayWnd"));
        Assert.True(log.has("Failed FindWindowEx NotifyIconOverflowWindow"));
    }
}; /* winapi_tests */
