/*
 * Reads and writes registry values under a default hive and application key path, and lists
 * installed .NET Framework versions. Overloads without an hkey use def_reg_key, which
 * set_regkey_cur_user and set_regkey_localmachine switch for all later calls; the app overloads
 * also add def_reg_path. open_key is the one place that opens or creates subkeys, and get_value
 * and set_value close whatever it opens.
 */
using Microsoft.Win32;
using System;

namespace util
{
public static class reg
{
    public static readonly string REG_NORMETIA_PATH = @"SOFTWARE\Normetia";
    public static readonly string REG_VALNOZA_PATH = @"SOFTWARE\Valnoza";
    public static readonly string REG_SOFTWARE = @"SOFTWARE\Microsoft\Windows\CurrentVersion";
    public static readonly string REG_UNINSTALL = @"\Uninstall\Normetia";

    private static string[] NetVersions = null;

    /// <summary>
    /// Returns the names of NDP subkeys starting with "v" that report Install = "1", either on the
    /// version key itself or on any of its subkeys. The break adds each name at most once. The
    /// result is cached in NetVersions, and later calls return that same array without reading the
    /// registry again.
    /// </summary>
    public static string[] GetVersionFromRegistry()
    {
        if (NetVersions!=null)
            return NetVersions;
        System.Collections.ArrayList result = new System.Collections.ArrayList();
        // An empty machine name opens the local machine's hive.
        using (RegistryKey hklm = RegistryKey.OpenRemoteBaseKey(RegistryHive.LocalMachine, ""))
        using (RegistryKey ndpKey = hklm.OpenSubKey(@"SOFTWARE\Microsoft\NET Framework Setup\NDP\"))
        {
            foreach (string versionKeyName in ndpKey.GetSubKeyNames())
            {
                if (versionKeyName.StartsWith("v")) {
                    RegistryKey versionKey = ndpKey.OpenSubKey(versionKeyName);
                    string name = (string)versionKey.GetValue("Version", "");
                    string sp = versionKey.GetValue("SP", "").ToString();
                    string install = versionKey.GetValue("Install", "").ToString();
                    if (install == "1") {
                        result.Add(versionKeyName);
                    }
                    else {
                        foreach (string subKeyName in versionKey.GetSubKeyNames()) {
                            RegistryKey subKey = versionKey.OpenSubKey(subKeyName);
                            name = (string)subKey.GetValue("Version", "");
                            if (name != "")
                                sp = subKey.GetValue("SP", "").ToString();
                            install = subKey.GetValue("Install", "").ToString();
                            subKey.Close();
                            if (install == "1") {
                                result.Add(versionKeyName);
                                break;
                            }
                        }
                    }
                    versionKey.Close();
                }
            }
        }
        NetVersions = (string[])result.ToArray(typeof(string));
        return NetVersions;
    }

    public static void set_regkey_cur_user()
    {
        def_reg_key = Registry.CurrentUser;
    }

    public static void set_regkey_localmachine()
    {
        def_reg_key = Registry.LocalMachine;
    }

    /// <summary>
    /// Always reads the workdir value under HKEY_LOCAL_MACHINE through the native API, whatever
    /// def_reg_key holds, into a 1024-character buffer. Returns an empty string when the key cannot
    /// be opened.
    /// </summary>
    public static string get_workdir_native()
    {
        UIntPtr key = UIntPtr.Zero;
        uint valueType = 0x0u;
        var value = new System.Text.StringBuilder(1024);
        uint valueSize = 1024u;
        // KEY_READ in the 64-bit view
        if (winapi.RegOpenKeyEx(RegistryHive.LocalMachine, def_reg_path, 0, 0x20119, out key) != 0)
            return "";
        winapi.RegQueryValueExA(key, "workdir", 0, ref valueType, value, ref valueSize);
        winapi.RegCloseKey(key);
        return value.ToString();
    }

    /// <summary>
    /// A missing subkey is created only when writable is true, so a read-only open of a missing key
    /// returns null. The caller owns the returned key and must close it.
    /// </summary>
    public static RegistryKey open_key(RegistryKey hkey, string key, bool writable)
    {
        RegistryKey subkey = hkey.OpenSubKey(key, writable);
        if (subkey==null)
        {
            if (writable)
                subkey = hkey.CreateSubKey(key);
        }
        return subkey;
    }

    public static RegistryKey open_key(string key, bool writable)
    {
        return open_key(def_reg_key, key, writable);
    }

    /// <summary>
    /// Returns null when either the key or the value is absent.
    /// </summary>
    public static object get_value(RegistryKey hkey, string path, string name)
    {
        RegistryKey key = open_key(hkey, path, false);
        object val = null;
        if (key!=null)
        {
            val = key.GetValue(name);
            key.Close();
        }
        return val;
    }

    public static object get_value(string path, string name)
    {
        return get_value(def_reg_key, path, name);
    }

    public static object get_app_value(string name)
    {
        return get_value(def_reg_path, name);
    }

    public static object get_app_value(RegistryKey hkey, string name)
    {
        return get_value(hkey, def_reg_path, name);
    }

    /// <summary>
    /// Returns without writing when the key can neither be opened nor created.
    /// </summary>
    public static void set_value(RegistryKey hkey, string path, string name, object value)
    {
        RegistryKey key = open_key(hkey, path, true);
        if (key==null)
        return;
        key.SetValue(name, value);
        key.Close();
    }

    public static void set_value(string path, string name, object value)
    {
        set_value(def_reg_key, path, name, value);
    }

    public static void set_app_value(string name, object value)
    {
        set_value(def_reg_path, name, value);
    }

    public static string get_workdir()
    {
        // The cast yields null when the value is absent.
        return (string)get_app_value(def_reg_key, "workdir");
    }

    /// <summary>
    /// Static initializers run in textual order after the path constants above, so def_reg_path
    /// receives REG_NORMETIA_PATH. Moving it above that constant would leave it null.
    /// </summary>
    public static RegistryKey def_reg_key = Registry.LocalMachine;
    public static string def_reg_path = REG_NORMETIA_PATH;
}; /* reg */
}; /* ns */
