/*
 * Tests of reg under a random key beneath SOFTWARE, pointed at by reg.def_reg_path. The previous
 * defaults are captured when the test object is built and restored in Dispose. The libc seteuid
 * import means these tests need a system with libc.
 */
using System;
using System.Runtime.InteropServices;
using Microsoft.Win32;
using Xunit;
using util;

// each test writes under its own key, then removes it and puts reg's defaults back
public class reg_tests : IDisposable
{
    private readonly string path = @"SOFTWARE\UtilTest" + Guid.NewGuid().ToString("N");
    /// <summary>
    /// Captured before the constructor overwrites the path.
    /// </summary>
    private readonly RegistryKey saved_key = reg.def_reg_key;
    private readonly string saved_path = reg.def_reg_path;

    [DllImport("libc")]
    private static extern int seteuid(uint euid);

    public reg_tests()
    {
        reg.def_reg_path = path;
    }

    public void Dispose()
    {
        // false makes the deletes silent when a test never wrote to that hive.
        Registry.CurrentUser.DeleteSubKeyTree(path, false);
        Registry.LocalMachine.DeleteSubKeyTree(path, false);
        reg.def_reg_key = saved_key;
        reg.def_reg_path = saved_path;
    }

    [Fact]
    public void app_value_in_current_user()
    {
        // Picks HKEY_CURRENT_USER as the hive for app values that follow.
        reg.set_regkey_cur_user();
        reg.set_app_value("workdir", @"C:\work dir");
        reg.set_app_value("count", 7);
        Assert.Equal(@"C:\work dir", reg.get_app_value("workdir"));
        // An int value comes back as an int, not as text.
        Assert.Equal(7, reg.get_app_value("count"));
        Assert.Equal(@"C:\work dir", reg.get_workdir());
        Assert.Equal(@"C:\work dir", reg.get_value(Registry.CurrentUser, path, "workdir"));
        Assert.Null(reg.get_value(Registry.LocalMachine, path, "workdir"));
    }

    [Fact]
    public void app_value_in_local_machine_and_native_read()
    {
        reg.set_regkey_localmachine();
        // &, < and > check that characters come back unchanged.
        reg.set_app_value("workdir", "/opt/a&b <c>");
        Assert.Equal("/opt/a&b <c>", reg.get_app_value(Registry.LocalMachine, "workdir"));
        Assert.Equal("/opt/a&b <c>", reg.get_workdir());
        Assert.Equal("/opt/a&b <c>", reg.get_workdir_native());
        Assert.Null(reg.get_value(Registry.CurrentUser, path, "workdir"));
        // a user who may not write HKLM, as a process that is not elevated, reads it too
        Assert.Equal(0, seteuid(65534));
        try
        {
            Assert.Equal("/opt/a&b <c>", reg.get_workdir_native());
        }
        finally
        {
            seteuid(0);
        }
    }

    [Fact]
    public void missing_key_or_value_gives_null()
    {
        Assert.Null(reg.get_value(path + @"\none", "workdir"));
        Assert.Null(reg.open_key(path + @"\none", false));
        // The native read gives an empty string for a missing value, unlike get_value, which gives
        // null.
        Assert.Equal("", reg.get_workdir_native());
        // The key now exists but lacks workdir, and that still reads as null.
        reg.set_value(path, "other", "x");
        Assert.Null(reg.get_value(path, "workdir"));
    }
}; /* reg_tests */
