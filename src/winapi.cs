/*
 * Declares the Win32 functions, constants and structures that util reaches through P/Invoke:
 * kernel32 for symbolic links, file handles and path resolution, advapi32 for reading registry
 * values, user32 for finding windows and sending them messages, and dbghelp for writing minidumps.
 * Where SetLastError = true is set, a caller can read the failure code with
 * Marshal.GetLastWin32Error right after a false, zero or invalid return.
 */
using System;
using System.IO;
using System.Text;
using System.Runtime.InteropServices;
using Microsoft.Win32;

namespace util
{
public static class winapi
{
    // kernel32
    public enum SymbolicLink
    {
        File = 0,
    };

    /// <summary>
    /// CreateFile signals failure with this value, not with zero, so callers must compare against
    /// it.
    /// </summary>
    public static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool IsWow64Process(IntPtr hProcess, out bool wow64Process);

    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern bool CreateSymbolicLink(string lpSymlinkFileName, string lpTargetFileName, SymbolicLink dwFlags);

    /// <summary>
    /// FileShare flags and the FileMode values CreateNew through Truncate equal the Win32 share
    /// flags and creation dispositions, so they pass through unchanged.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr CreateFile(string lpFileName, uint dwDesiredAccess, FileShare dwShareMode,
        IntPtr lpSecurityAttributes, FileMode dwCreationDisposition, uint dwFlagsAndAttributes, IntPtr hTemplateFile);

    /// <summary>
    /// Returns the characters written, the size needed when cchFilePath is too small, or zero on
    /// failure.
    /// </summary>
    [DllImport("kernel32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern uint GetFinalPathNameByHandle(IntPtr hFile, StringBuilder lpszFilePath, uint cchFilePath, uint dwFlags);

    [DllImport("kernel32.dll", SetLastError = true)]
    public static extern bool CloseHandle(IntPtr hObject);

    // advapi32
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern int RegOpenKeyEx(RegistryHive hKey, string subKey, int ulOptions, int samDesired, out UIntPtr hkResult);

    /// <summary>
    /// Ansi marshals lpData as single-byte text; lpcbData is a byte count going in and coming out,
    /// and the int result is a Win32 error code, zero on success.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Ansi)]
    public static extern int RegQueryValueExA(UIntPtr hKey, string lpValueName, int lpReserved, ref uint lpType,
        StringBuilder lpData, ref uint lpcbData);

    /// <summary>
    /// Releases the handle that RegOpenKeyEx returns through hkResult.
    /// </summary>
    [DllImport("advapi32.dll", SetLastError = true)]
    public static extern int RegCloseKey(UIntPtr hKey);

    // user32
    public const uint WM_MOUSEMOVE = 0x0200;

    /// <summary>
    /// Sequential layout keeps the four ints in Win32 order, so GetClientRect can fill the struct
    /// directly.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct RECT
    {
        public int left;
        public int top;
        public int right;
        public int bottom;
    };

    /// <summary>
    /// Returns IntPtr.Zero when no matching window follows hwndChildAfter.
    /// </summary>
    [DllImport("user32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    public static extern IntPtr FindWindowEx(IntPtr hwndParent, IntPtr hwndChildAfter, string lpszClass, string lpszWindow);

    [DllImport("user32.dll", SetLastError = true)]
    public static extern bool GetClientRect(IntPtr hWnd, out RECT lpRect);

    [DllImport("user32.dll")]
    public static extern bool UpdateWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    public static extern IntPtr SendMessage(IntPtr hWnd, uint Msg, IntPtr wParam, IntPtr lParam);

    // dbghelp
    [DllImport("dbghelp.dll", SetLastError = true)]
    public static extern bool MiniDumpWriteDump(IntPtr hProcess, int processId, IntPtr hFile, int dumpType,
        IntPtr exceptionParam, IntPtr userStreamParam, IntPtr callbackParam);
}; /* winapi */
}; /* ns */
