/*
 * End-to-end tests of NetDownloader against an in-memory test_server. Each test instance gets its
 * own server, its own test_log to capture the library's messages, and a unique name. Dispose stops
 * the server and deletes every temp file whose name contains that name.
 */
using System;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Threading.Tasks;
using Xunit;
using util;

public class download_tests : IDisposable
{
    private readonly test_server server = new test_server();
    private readonly test_log log = new test_log();
    private readonly string name = "util_dl_" + Guid.NewGuid().ToString("N");

    public void Dispose()
    {
        server.Dispose();
        foreach (string f in Directory.GetFiles(Path.GetTempPath(), "*" + name + "*"))
            File.Delete(f);
    }

    private static byte[] make_data(int size)
    {
        var data = new byte[size];
        // Seeding with the size makes each size always give the same bytes.
        new Random(size).NextBytes(data);
        return data;
    }

    // FILE and FILE.sha1 as sha1sum writes it
    private void serve(string prefix, byte[] data, byte[] sha1_of)
    {
        server.files[prefix + "/" + name] = data;
        // The hash is taken of sha1_of rather than data, so a test can publish a hash the file
        // will not match.
        string hex = string.Concat(SHA1.Create().ComputeHash(sha1_of).Select(b => b.ToString("x2")));
        server.files[prefix + "/" + name + ".sha1"] = System.Text.Encoding.ASCII.GetBytes(hex + "  " + name + "\n");
    }

    [Fact]
    public async Task chunks_give_same_bytes_and_progress_to_total()
    {
        // 3145728 + 12345 = 3158073 bytes, not a round size.
        byte[] data = make_data(3 * 1024 * 1024 + 12345);
        server.files["/f"] = data;
        string path = Path.Combine(Path.GetTempPath(), name);
        int last = 0, total = 0, updates = 0;
        int size = await NetDownloader.download_file_chunks(server.url + "/f", path, (d, t) => { last = d; total = t; }, () => updates++);
        Assert.Equal(data.Length, size);
        Assert.Equal(data, File.ReadAllBytes(path));
        Assert.Equal(data.Length, last);
        Assert.Equal(data.Length, total);
        // The second callback must fire between 50 and 101 times for this file.
        Assert.InRange(updates, 50, 101);
        Assert.True(log.has("Download complete"));
    }

    [Fact]
    public async Task cdn_download_falls_over_verifies_and_reuses()
    {
        byte[] data = make_data(1024 * 1024 + 7);
        // Only /cdn2 holds the file, so /cdn1 answers 404 and the download must move on to the
        // next URL.
        serve("/cdn2", data, data);
        string[] cdns = { server.url + "/cdn1", server.url + "/cdn2" };
        string path = await NetDownloader.download_file(cdns, name, null, null);
        Assert.Equal(data, File.ReadAllBytes(path));
        // The failed URL is logged as perr with id cdn_failed and the full file URL as info.
        Assert.True(log.has("perr cdn_failed|" + server.url + "/cdn1/" + name + "|"));
        Assert.False(log.has("SHA1 matches"));

        // With the file gone from the server, success proves the local copy is checked and reused;
        // progress jumps straight to d * 100 / t = 100.
        server.files.Remove("/cdn2/" + name); // a second call must not download
        int progress = 0;
        Assert.Equal(path, await NetDownloader.download_file(new[] { server.url + "/cdn2" }, name, (d, t) => progress = d * 100 / t, null));
        Assert.Equal(100, progress);
        Assert.True(log.has("SHA1 matches " + path));
    }

    [Fact]
    public async Task cdn_download_throws_on_sha1_mismatch()
    {
        serve("/cdn", make_data(5000), new byte[] { 1 });
        // ThrowsAsync matches the exact type, so a plain Exception is required.
        var e = await Assert.ThrowsAsync<Exception>(() => NetDownloader.download_file(new[] { server.url + "/cdn" }, name, null, null));
        Assert.StartsWith("Failed SHA1 verification", e.Message);
    }
}; /* download_tests */
