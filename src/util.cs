/*
 * Collects process-wide helpers for a Windows program: loading assemblies from embedded resources,
 * comparing versions, a small shell-style lexer and quoter, web and JSON downloads with retry,
 * launching processes, timers, privilege checks, tray cleanup and file link helpers. The static
 * constructor hooks assembly resolution as soon as the class is first used. shell_to_argv and
 * argv_to_shell share escape rules, so with keep_esc false the quoting that one produces is undone
 * by the other. The network, process and sleep helpers wrap blocking calls in pool tasks, and
 * get_json_async chains them into a backoff loop.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using System.Diagnostics;
using System.Security.Principal;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Net;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using Microsoft.Win32;
using Microsoft.Win32.SafeHandles;

namespace util
{
public static class util
{
    /// <summary>
    /// Field initializers run in textual order, so is_64bit_process is already set when is_64bit_os
    /// reads it; a 64-bit process implies a 64-bit OS, and so does a 32-bit one running under
    /// WOW64.
    /// </summary>
    public static bool is_64bit_process = IntPtr.Size == 8;
    public static bool is_64bit_os = (is_64bit_process || check_is_wow64());

    // dlls may be embedded as resources for easy distribution
    // register a load handler to fetch these resources
    public static void load_embedded_dlls(Assembly assembly)
    {
        AppDomain.CurrentDomain.AssemblyResolve += (sender, args) =>
        {
            string resourceName = args.Name.Split(',')[0];
            Stream stm;
            byte[] img = null;
            byte[] dbg = null;
            using (stm = assembly.GetManifestResourceStream(resourceName + ".dll"))
            {
                // Returning null tells the runtime this handler cannot supply the assembly, so
                // resolution goes on or fails as usual.
                if (stm == null)
                    return null;
                img = new byte[stm.Length];
                stm.Read(img, 0, img.Length);
            }
            // A matching .pdb is optional; when it is absent dbg stays null and Assembly.Load
            // takes the image alone.
            using (stm = assembly.GetManifestResourceStream(resourceName + ".pdb"))
            {
                if (stm != null)
                {
                    dbg = new byte[stm.Length];
                    stm.Read(dbg, 0, dbg.Length);
                }
            }
            // use a debug info as well if availble
            return Assembly.Load(img, dbg);
        };
    }

    /// <summary>
    /// Runs once, before the first use of any util member, and registers the resolver against this
    /// assembly's own resources.
    /// </summary>
    static util()
    {
        load_embedded_dlls(Assembly.GetExecutingAssembly());
    }

    /// <summary>
    /// Compares dotted numeric versions part by part and returns a negative, zero or positive
    /// value. "1.10" vs "1.9" gives 10 - 9 = 1. "1.2" vs "1.2.0" match on every shared part, so the
    /// part counts decide: 2 - 3 = -1. A null sorts before any string and two nulls are equal; a
    /// non-numeric part makes Int32.Parse throw FormatException.
    /// </summary>
    public static int version_cmp(string v1, string v2)
    {
        if (v1 == null || v2 == null)
            return Convert.ToInt32(v1 != null) - Convert.ToInt32(v2 != null);
        string[] v1s = v1.Split('.');
        string[] v2s = v2.Split('.');
        for (int i = 0; i < v1s.Length && i < v2s.Length; i++)
        {
            int v1i = Int32.Parse(v1s[i]);
            int v2i = Int32.Parse(v2s[i]);
            if (v1i != v2i)
                return v1i - v2i;
        }
        return v1s.Length - v2s.Length;
    }

    private static bool check_is_wow64()
    {
        // IsWow64Process is only called on Windows 5.1 and later; earlier versions and a failed
        // call both report false.
        if ((Environment.OSVersion.Version.Major == 5 && Environment.OSVersion.Version.Minor >= 1) || Environment.OSVersion.Version.Major >= 6)
        {
            using (Process p = Process.GetCurrentProcess())
            {
                bool is_wow64;
                if (!winapi.IsWow64Process(p.Handle, out is_wow64))
                    return false;
                return is_wow64;
            }
        }
        else
        {
            return false;
        }
    }

    public static int win32_argc_argv(string cmd_line, ref int argc, ref string [] argv)
    {
        return 0;
    }
    
    // shell lexer parsers
    private struct char_buf_t
    {
        /// <summary>
        /// len counts the valid characters in buf, max is its capacity and pos is the read/write
        /// cursor. As a struct it is copied by value, but every copy shares the same buf array.
        /// </summary>
        public int len;
        public int max;
        public int pos;
        public char[] buf;

        public char_buf_t(int _len)
        {
            max = _len;
            len = pos = 0;
            buf = new char[max];
        }

        public char_buf_t(string s)
        {  
            max = s.Length;
            len = max;
            pos = 0;
            buf = s.ToCharArray();
        }

        /// <summary>
        /// Writes at the cursor without moving it. Because buf is shared, the write lands even
        /// through a copy, and callers then advance with ++.
        /// </summary>
        public char_buf_t set(char ch)
        {
            buf[pos] = ch;
            return this;
        }

        public void Clear()
        {
            pos = len = 0;
        }

        public char this[int i]
        {
            get { return buf[i]; }
            set { buf[i] = value; }
        }

        /// <summary>
        /// Advances the cursor. When the cursor sat at the end of the content, len grows by one, so
        /// writing at len appends while writing before it overwrites. Used as s++ on a ref
        /// variable, the advanced copy is stored back into the caller's variable.
        /// </summary>
        public static char_buf_t operator++(char_buf_t cb)
        {
            if (cb.len == cb.pos++)
                cb.len++;
            return cb;
        }

        /// <summary>
        /// Unary plus peeks at the current character and returns '\0' for a zero-capacity buffer,
        /// such as one built from an empty string.
        /// </summary>
        public static char operator+(char_buf_t cb)
        {
            if (cb.max == 0) return '\0';
            return cb.buf[cb.pos];
        }

        /// <summary>
        /// True at the end of the content or for an empty buffer, so !!cb means more characters
        /// remain.
        /// </summary>
        public static bool operator!(char_buf_t cb)
        {
            if (cb.max == 0) return true;
            return cb.pos == cb.len;
        }

        public override string ToString()
        {
            return new string(buf, 0, len);
        }
    }

    // escape like shell
    private static void read_atom(ref char_buf_t d, ref char_buf_t s, char esc, string specials, bool keep_esc)
    {
        // Copies one character, or one escape pair, from s to d. After an escape character the
        // next character is always kept. The escape itself is kept only with keep_esc, or when
        // specials is non-null and lacks that character. So inside double quotes \a stays \a but
        // \$ becomes $, while outside quotes (specials null) \a becomes a. An escaped newline is
        // dropped entirely unless keep_esc is set, which joins the lines.
        if (+s == esc)
        {
            s++;
            if (!s)
                throw new System.IndexOutOfRangeException("unexpected end of string");
            if (keep_esc || (specials != null && specials.IndexOf(+s) == -1))
            {
                d.set(esc);
                d++;
            }
            if (keep_esc || +s != '\n')
            {
                d.set(+s);
                d++;
            }
            s++;
        }
        else
        {
            d.set(+s);
            d++;
            s++;
        }
    }

    /// <summary>
    /// Consumes a quoted run from its opening quote to just after its closing one and hands each
    /// character inside to read_atom. The quotes reach d only with keep_esc. Reaching the end of
    /// input before the closing quote throws IndexOutOfRangeException.
    /// </summary>
    private static void read_quoted(ref char_buf_t d, ref char_buf_t s, char quote, char esc, string specials, bool keep_esc)
    {
        s++;
        if (keep_esc)
        {
            d.set(quote);
            d++;
        }
        while (+s != quote)
        {
            if (!s)
                throw new System.IndexOutOfRangeException("unexpected end of string");
            read_atom(ref d, ref s, esc, specials, keep_esc);
        }
        s++;
        if (keep_esc)
        {
            d.set(quote);
            d++;
        }
    }

    // convert script to argv, see: popen/wordexp
    // useful function to parse a --action parameter for example
    public static string[] shell_to_argv(string shell, bool keep_esc)
    {
        // Splits on unquoted spaces and joins adjacent quoted and plain pieces into one word. With
        // keep_esc false, a "b c" d\ e yields ["a", "b c", "d e"]; with keep_esc true the quotes
        // and the backslash are kept. An empty or all-space string gives an empty array.
        List<string> argv = new List<string>();
        // A word never holds more characters than the input, so one buffer of the input's length
        // is reused for every word.
        char_buf_t arg = new char_buf_t(shell.Length);
        char_buf_t stream = new char_buf_t(shell);

        while (true)
        {
            // Rewinds the cursor for the next word; Clear below also zeroes len, so ToString
            // covers only this word.
            arg.pos = 0;
            while (!!stream && +stream == ' ') stream++;
            if (!stream) break; // end of string

            do
            {
                switch (+stream)
                {
                case '\"':
                    read_quoted(ref arg, ref stream, '\"',  '\\', "$`\"\\\n", keep_esc);
                    break;
                case '\'':
                    // Single quotes use '\0' as their escape, so backslashes inside them are
                    // copied literally.
                    read_quoted(ref arg, ref stream, '\'',  '\0',     "", keep_esc);
                    break;
                default:
                    read_atom(ref arg, ref stream,  '\\', null, keep_esc);
                    break;
                }
            }
            // keep reading until end of stream or quote char
            while (!!stream && +stream != ' ');

            argv.Add(arg.ToString());
            arg.Clear();
        }

        return argv.ToArray();
    }

    private static string escape_shell_cb(string shell, bool force_escape)
    {
        // Words made only of letters, digits and _-./: come back unchanged. Anything else, or any
        // word when forced, is wrapped in double quotes with " $ \ and ` backslash-escaped, so
        // it's a b becomes "it's a b" and x$y becomes "x\$y". These four characters are in
        // shell_to_argv's double-quote specials, so it strips the backslashes again.
        if (!force_escape && shell.All(ch => char.IsLetterOrDigit(ch) || "_-./:".IndexOf(ch) != -1))
            return shell;
        StringBuilder s = new StringBuilder();
        s.Append('"');
        foreach (char ch in shell)
        {
            switch (ch)
            {
            case '\"':
            case '$':
            case '\\':
            case '`':
                s.Append('\\');
                s.Append(ch);
                break;
            default:
                s.Append(ch);
                break;
            }
        }
        s.Append('"');
        return s.ToString();
    }

    /// <summary>
    /// A non-null empty replaces both null and "" input before func runs. escape_shell passes a
    /// pair of double quotes, so an empty argument still takes up a word.
    /// </summary>
    private static string _escape_shell(string shell, bool force_escape, Func<string, bool, string> func, string empty)
    {
        // allow escape an empty string into e.g. '""'
        if (empty != null && (shell == null || shell == ""))
            return empty;
        return func(shell, force_escape);
    }

    public static string escape_shell(string shell, bool force_escape)
    {
        return _escape_shell(shell, force_escape, escape_shell_cb, "\"\"");
    }

    /// <summary>
    /// Joins escaped arguments with single spaces and trims the trailing one, so ["a", "b c", ""]
    /// becomes a "b c" "". An empty array gives "".
    /// </summary>
    public static string argv_to_shell(string[] argv)
    {
        StringBuilder shell = new StringBuilder();
        foreach (string arg in argv)
        {
            shell.Append(escape_shell(arg, false));
            shell.Append(' ');
        }
        return shell.ToString().TrimEnd();
    }

    /// <summary>
    /// WebClient subclass that applies Timeout, in milliseconds and 100000 by default, to every
    /// request it creates through GetWebRequest.
    /// </summary>
    public class WebDownload : WebClient
    {
        /// Time in milliseconds
        public int Timeout { get; set; }

        public WebDownload() : this(100000) {}

        public WebDownload(int timeout)
        {
            Timeout = timeout;
        }

        protected override WebRequest GetWebRequest(Uri address)
        {
            var result = base.GetWebRequest(address);
            if (result != null)
                result.Timeout = Timeout;
            return result;
        }
    }

    /// <summary>
    /// Flushes pending painting, then sends WM_MOUSEMOVE across the client area on a 5-pixel grid.
    /// lParam packs y in the high word and x in the low word, so x=10, y=20 gives (20 &lt;&lt; 16)
    /// | 10 = 1310730. Returns false only when the client rectangle cannot be read.
    /// </summary>
    private static bool trace_rect(IntPtr hwnd)
    {
        winapi.UpdateWindow(hwnd);
        winapi.RECT rc;
        if (!winapi.GetClientRect(hwnd, out rc))
        {
            logger.Instance.info("Failed GetWindowRect");
            return false;
        }
        for (int x = 0; x < rc.right; x += 5)
        {
            for (int y = 0; y < rc.bottom; y += 5)
            {
                winapi.SendMessage(hwnd, winapi.WM_MOUSEMOVE, IntPtr.Zero, (IntPtr)((y << 16) | x));
            }
        }
        return true;
    }

    /// <summary>
    /// Walks two window chains down from the top level and sweeps the mouse over each toolbar
    /// found: one under the taskbar's notification area and one in the overflow window. A chain
    /// stops without sweeping at the first class it cannot find.
    /// </summary>
    public static void cleanup_tray_icons()
    {
        IntPtr hwnd = IntPtr.Zero;

        if (find_window(ref hwnd, "Shell_TrayWnd") &&
            find_window(ref hwnd, "TrayNotifyWnd") &&
            find_window(ref hwnd, "SysPager") &&
            find_window(ref hwnd, "ToolbarWindow32"))
        {
            trace_rect(hwnd);
        }

        // Reset so the second chain searches top-level windows again rather than children of the
        // first toolbar.
        hwnd = IntPtr.Zero;
        if (find_window(ref hwnd, "NotifyIconOverflowWindow") &&
            find_window(ref hwnd, "ToolbarWindow32"))
        {
            trace_rect(hwnd);
        }
    }

    /// <summary>
    /// Searches the children of hwnd, or top-level windows when hwnd is zero, for the first window
    /// of class cls and stores it in hwnd, so each call descends one level. On a miss hwnd becomes
    /// zero and the class is logged.
    /// </summary>
    private static bool find_window(ref IntPtr hwnd, string cls)
    {
        if ((hwnd = winapi.FindWindowEx(hwnd, IntPtr.Zero, cls, null)) == IntPtr.Zero)
        {
            logger.Instance.info("Failed FindWindowEx " + cls);
            return false;
        }
        return true;
    }

    public static Task<byte[]> web_client_data(string url)
    {
        // The following is wrapping synchornous call into a task
        return Task.Factory.StartNew(() =>
        {
            // The download blocks a pool thread; exceptions from DownloadData surface when the
            // task is awaited.
            using (var c = new WebClient()) // synchronous
            {
                return c.DownloadData(url);
            }
        });
    }

    public static Task<string> web_client_string_async(string url)
    {
        return Task.Factory.StartNew(() =>
        {
            using (var c = new WebClient()) // synchronous
            {
                return c.DownloadString(url);
            }
        });
    }

    /// <summary>
    /// Downloads and parses JSON, retrying with backoff when retry is set. Sleeps run 1000, 2000
    /// and 4000 ms, then 5000 ms each. sum_timeout reaches 1000, 3000, 7000, 12000, 17000 and
    /// 22000, so the seventh failure in a row, seeing 22000, rethrows. A failed parse counts as a
    /// failure. Without retry, any failure returns null instead of throwing, because sum_timeout is
    /// still 0.
    /// </summary>
    public static async Task<JObject> get_json_async(string url, bool retry)
    {
        int timeout = 1000;
        int sum_timeout = 0;
        for (;;)
        {
            try
            {
                string json = await web_client_string_async(url);
                if (json != null)
                    return JObject.Parse(json);
            }
            catch
            {
                // after 20 seconds rethrow exception
                if (sum_timeout >= 20000)
                    throw;
            }
            if (!retry)
            {
                return null;
            }
            sum_timeout += timeout;
            await sleep_async(timeout);
            timeout = Math.Min(timeout * 2, 5000);
        }
    }

    public static Task<JObject> get_json_async(string url)
    {
        return get_json_async(url, true);
    }

    /// <summary>
    /// Runs file on a pool thread with args quoted by argv_to_shell. Returns the exit code when the
    /// process has already exited or when termination is awaited, and 0 when wait_term is false. A
    /// caller-supplied proc keeps its StartInfo settings, such as redirection, and async_stdio
    /// reads output only when redirection is set.
    /// </summary>
    public static Task<int> run_process_async(string file, string[] args, bool wait_term, Process proc, bool async_stdio)
    {
        return Task.Factory.StartNew(() =>
        {         
            Process p = proc ?? new Process();
            // a Process made here is disposed here; the caller's stays the caller's
            using (proc == null ? p : null)
            {
                p.StartInfo.FileName = file;
                p.StartInfo.Arguments = util.argv_to_shell(args);
                logger.Instance.info("Proc starting " + file + " " + p.StartInfo.Arguments);
                p.Start();
                if (async_stdio) {
                    // BeginOutputReadLine and BeginErrorReadLine throw unless the matching stream
                    // is redirected, hence these checks.
                    if (p.StartInfo.RedirectStandardOutput)
                        p.BeginOutputReadLine();
                    if (p.StartInfo.RedirectStandardError)
                        p.BeginErrorReadLine();
                }
                if (p.HasExited)
                    return p.ExitCode;
                logger.Instance.info("Proc started PID " + p.Id);
                if (!wait_term)
                    return 0;
                // Waits 30 seconds, then up to 30 more minutes, before killing the process and
                // waiting for it to end, so the logged status may be that of a killed process.
                p.WaitForExit(30 * 1000);
                if (!p.HasExited) {
                    p.WaitForExit(30 * 60 * 1000);
                    if (!p.HasExited) {
                        logger.Instance.err("Proc still running, killing");
                        p.Kill();
                        p.WaitForExit();
                    }
                }
                logger.Instance.info("Proc exited status " + p.ExitCode);
                return p.ExitCode;
            }
        });
    }

    /// <summary>
    /// Blocks a pool thread for ms milliseconds; the task's result is always true.
    /// </summary>
    public static Task<bool> sleep_async(int ms)
    {
        return Task.Factory.StartNew(() =>
        {
            Thread.Sleep(ms);
            return true;
        });
    }

    /// <summary>
    /// Reports the bytes available on the drive that holds ProgramFiles. If that variable is unset,
    /// GetPathRoot returns null and DriveInfo throws ArgumentNullException.
    /// </summary>
    public static long get_free_space()
    {
        string root = getenv("ProgramFiles");
        var c = Path.GetPathRoot(root);
        DriveInfo di = new DriveInfo(c);

        return di.AvailableFreeSpace;
    }

    public static bool is_user_admin()
    {
        // Tests the current token for the built-in Administrators role; is_elevated_proc instead
        // tests whether the token's owner is the Administrators SID.
        WindowsIdentity identity = WindowsIdentity.GetCurrent();
        WindowsPrincipal principal = new WindowsPrincipal(identity);
        return principal.IsInRole(WindowsBuiltInRole.Administrator);
    }

    // this is an overly simplified of is elevated process
    public static bool is_elevated_proc()
    {
        return WindowsIdentity.GetCurrent().Owner.IsWellKnown(WellKnownSidType.BuiltinAdministratorsSid);
    }

    public static Process[] get_procs(string proc)
    {
        return Process.GetProcessesByName(proc);
    }

    public static string get_proc_name()
    {
        using (Process p = Process.GetCurrentProcess())
        {
            return p.ProcessName;
        }
    }

    public static bool is_elevation_required()
    {
        // Returns true only when the process is not elevated and reg.open_key returns a key for
        // the HKLM path REG_SOFTWARE + REG_UNINSTALL. The key is opened only to test it and is
        // closed at once.
        if (is_elevated_proc())
            return false;

        RegistryKey hklm = Registry.LocalMachine;
        RegistryKey rk = reg.open_key(hklm, reg.REG_SOFTWARE + reg.REG_UNINSTALL, false);
        if (rk == null)
            return false;
        rk.Close();
        return true;
    }

    public static string get_antivirus()
    {
        // Queries WMI SecurityCenter2 on this machine for AntivirusProduct and concatenates each
        // displayName in quotes with a trailing space, as in "A" "B" . Any exception ends the
        // query silently and returns "" or whatever names were gathered so far.
        string antiviruses = "";
        string wmi_path_root = "\\\\" + Environment.MachineName + "\\root\\SecurityCenter2";
         
        try {
            var searcher = new System.Management.ManagementObjectSearcher(wmi_path_root, "SELECT * FROM AntivirusProduct");
            var datas = searcher.Get();
            foreach (System.Management.ManagementObject data in datas) {
                antiviruses += "\"" + data["displayName"].ToString() + "\" ";
            }
        } catch {
        }
        
        return antiviruses;
    }
    
    public static void create_mini_dump()
    {
        try
        {
            // Writes a minidump of this process to a fixed .dmp name in the current working
            // directory and overwrites any earlier file. Exceptions, such as failing to create the
            // file, are logged and swallowed.
            using (FileStream fs = new FileStream("normetia_setup.dmp", FileMode.Create))
            {
                using (var p = Process.GetCurrentProcess())
                {
                    winapi.MiniDumpWriteDump(p.Handle, p.Id, fs.SafeFileHandle.DangerousGetHandle(), 0, IntPtr.Zero, IntPtr.Zero, IntPtr.Zero);
                }
            }
        }
        catch
        {
            logger.Instance.err("Failed creating mini dump");
        }
    }

    public static string getenv(string env)
    {
        return Environment.GetEnvironmentVariable(env);
    }

    /// <summary>
    /// Elapsed fires on a pool thread. cb runs through Send on the SynchronizationContext captured
    /// from the calling thread, or on the pool thread when the caller has none. A one-shot timer
    /// stops and disposes itself after its callback.
    /// </summary>
    public static object set_timer(Action cb, int timeout, bool reset)
    {
        // Captured here because Elapsed runs on another thread. Send blocks until cb returns, and
        // a default SynchronizationContext runs it inline on the pool thread.
        SynchronizationContext sync = SynchronizationContext.Current ?? new SynchronizationContext();
        // AutoReset true repeats every timeout milliseconds and false fires once; an Interval of
        // zero or less makes Timer throw ArgumentException. The returned object is the Timer
        // itself, which is what clear_timer expects.
        var t = new System.Timers.Timer { AutoReset = reset, Interval = timeout };
        t.Elapsed += (s, e) => 
        {
            sync.Send(state => cb(), null);
            if (!reset)
                clear_timer(t);
        };
        t.Start();
        return t;
    }

    public static void clear_timer(object o)
    {
        // Stops and disposes the Timer returned by set_timer; handles from set_interval and
        // set_timeout take the same path.
        var t = o as System.Timers.Timer;
        t.Stop();
        t.Dispose();
    }

    public static object set_interval(Action cb, int interval)
    {
        return set_timer(cb, interval, true);
    }

    public static void clear_interval(object o)
    {
        clear_timer(o);
    }

    public static object set_timeout(Action cb, int timeout)
    {
        return set_timer(cb, timeout, false);
    }

    public static void clear_timeout(object o)
    {
        clear_timer(o);
    }

    public static bool symlink_f(string symlink, string target)
    {
        // Creates symlink pointing at target as a file link and returns the Win32 success flag.
        return winapi.CreateSymbolicLink(symlink, target, winapi.SymbolicLink.File);
    }

    public static string readlink_f(string path)
    {
        // Opens path with backup semantics, which lets directories be opened as well as files. It
        // then asks Windows for the final, link-resolved path in DOS form, which comes back with a
        // \\?\ prefix, as in \\?\C:\dir\file. Returns null when the open or the lookup fails;
        // after a successful open, finally always closes the handle.
        IntPtr f = winapi.CreateFile(path,
                        8,
                        FileShare.ReadWrite | FileShare.Delete,
                        IntPtr.Zero,
                        FileMode.Open,
                        /* FILE_FLAG_BACKUP_SEMANTICS */ 0x02000000, 
                        IntPtr.Zero);
        if (f == winapi.INVALID_HANDLE_VALUE)
            return null;
        try
        {
            var sb = new StringBuilder(1024);
            uint chars = winapi.GetFinalPathNameByHandle(f, sb, 1024, /* VOLUME_NAME_DOS */ 0);
            if (chars == 0)
                return null;
            return sb.ToString();
        }
        finally
        {
            winapi.CloseHandle(f);
        }
    }
}

}
