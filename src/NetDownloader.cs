/*
 * Downloads a file into the temp directory and checks it against a SHA1 hash published next to it,
 * trying each CDN base URL in turn. download_file builds the file and hash URLs for each CDN and
 * retries download_file_try. That method first fetches the expected hash with get_sha1 and reuses
 * a temp file whose calc_sha1 digest already matches. Otherwise it fetches the file with
 * download_file_chunks and verifies it. download_file_chunks reads the file in 1 MiB ranges,
 * retrying a failed range once, and reports progress through the two optional callbacks.
 */
using System;
using CSMultiThreadedWebDownloader;
using System.Threading.Tasks;
using System.Security.Cryptography;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace util
{
public static class NetDownloader
{
    /// <summary>
    /// Runs on a worker task and resolves to the total size in bytes, or -1 when the same chunk
    /// fails twice in a row. The first client is used only to obtain TotalSize and prepare the
    /// target file. Each range then gets its own client, with HasChecked set and TotalSize set to
    /// that range's length.
    /// </summary>
    public static Task<int> download_file_chunks(string url, string file, Action<int, int> dl_progress, Action update_progress)
    {
        return Task.Factory.StartNew(()=>
        {
            HttpDownloadClient d = new HttpDownloadClient(url);
            d.DownloadPath = file;
            DownloaderHelper.CheckUrl(d);
            DownloaderHelper.CheckFileOrCreateFile(d, new object());
            int total_size = (int)d.TotalSize;
            int chunk_size = 1024 * 1024;
            // Example: a 2,500,000-byte file gives ceil(2500000 / 1048576) = 3 chunks.
            int chunks = (int)Math.Ceiling((double)total_size / chunk_size);
            string last_p = "";
            bool failed = false;
            for (int i=0; i<chunks; i++)
            {
                long to = chunk_size * (i + 1) - 1;
                long chunk_len = chunk_size;
                // Only the last chunk can run past the end. In the example, chunk 2 starts with to
                // = 3,145,727, which is clamped to 2,499,999, giving chunk_len = 2,499,999 -
                // 2,097,152 = 402,847.
                if (to > total_size)
                {
                    to = total_size - 1;
                    chunk_len = to - (chunk_size * i);
                }
                HttpDownloadClient d2 = new HttpDownloadClient(url, chunk_size * i, to);
                d2.DownloadPath = file;
                d2.HasChecked = true;
                d2.TotalSize = chunk_len;
                d2.DownloadProgressChanged += (s, e)=>
                {
                    // ReceivedSize counts within the current range, so the bytes of the earlier
                    // full chunks are added to give the position in the whole file.
                    int downloaded = (int)(i * chunk_size + e.ReceivedSize);
                    if (dl_progress!=null)
                        dl_progress(downloaded, total_size);
                    double p_fp = (double)downloaded*100/total_size;
                    string p = Math.Truncate(p_fp).ToString();
                    // Logging and update_progress fire only when the truncated whole percent
                    // changes, while dl_progress fires on every progress event.
                    if (last_p!=p)
                    {
                        logger.Instance.info("Downloaded "+downloaded+" of "+total_size);
                        last_p = p;
                        if (update_progress!=null)
                            update_progress();
                    }
                };
                // Resetting failed after a success gives every chunk one retry of its own, so only
                // two failures in a row on the same chunk end the download.
                try { d2.Download(); failed = false;
                } catch (Exception e) {
                    if (failed)
                    {
                        logger.Instance.info("Download failed "+url+" to "+file+" at chunk "+i+" "+e.Message);
                        return -1;
                    }
                    // The loop's increment brings i back to the same chunk.
                    i--; // retry same chunk
                    failed = true;
                }
            }
            if (dl_progress!=null)
                dl_progress(total_size, total_size);
            logger.Instance.info("Download complete "+url+" to "+file);
            return total_size;
        });
    }

    private static async Task<string> get_sha1(string url, string exe)
    {
        // Matches a line that begins with lowercase hex digits, then spaces, an optional '*' and
        // the exe name, with group 1 holding the hash. Returns null when no line matches.
        Regex r = new Regex("^([0-9a-f]+) +\\*?"+exe);
        // line: "d8e8fca2dc0f896fd7cb..."
        foreach (var line in (await util.web_client_string_async(url)).Split('\n'))
        {
            Match m = r.Match(line);
            if (m.Success)
                return m.Groups[1].ToString();
        }
        return null;
    }

    private static Task<string> calc_sha1(string file, int size)
    {
        return Task.Factory.StartNew(()=>
        {
            using (FileStream fstream = new FileStream(file, FileMode.Open, FileAccess.Read))
            using (BufferedStream bs = new BufferedStream(fstream))
            using (SHA1Managed sha1 = new SHA1Managed()) {
                // The hex is lowercase with two digits per byte, so the ordinal == comparison
                // against get_sha1's lowercase hash works directly.
                byte[] hash = sha1.ComputeHash(bs);
                StringBuilder s = new StringBuilder(2 * hash.Length);
                foreach (byte b in hash)
                    s.AppendFormat("{0:x2}", b);
                return s.ToString();
            }
        });
    }

    private static async Task<string> download_file_try(string url, string sha1_url, string sha1_exe, string exe, Action<int, int> dl_progress,
        Action update_progress)
    {
        // The expected hash is fetched before the disk is touched, so a missing hash throws
        // without deleting or downloading anything.
        string sha1 = await get_sha1(sha1_url, sha1_exe);
        string tmp = Path.GetTempPath();
        string tmp_exe = tmp+"\\"+exe;
        if (sha1==null)
            throw new Exception("Failed getting SHA1 "+url);
        // A file left by an earlier run is kept only if its digest matches. In that case progress
        // is reported as complete (1 of 1) and nothing is downloaded; otherwise the file is
        // deleted before downloading.
        if (File.Exists(tmp_exe))
        {
            string file_sha1 = await calc_sha1(tmp_exe, 0);
            if (sha1==file_sha1)
            {
                logger.Instance.info("SHA1 matches "+tmp_exe);
                if (dl_progress!=null)
                    dl_progress(1, 1);
                if (update_progress!=null)
                    update_progress();
                return tmp_exe;
            }
            File.Delete(tmp_exe);
        }
        // The -1 failure result is not tested here; only the hash check that follows decides
        // success.
        int file_size = await download_file_chunks(url, tmp_exe, dl_progress, update_progress);
        string file_sha1_post = await calc_sha1(tmp_exe, file_size);
        if (sha1!=file_sha1_post)
            throw new Exception("Failed SHA1 verification "+tmp_exe);
        return tmp_exe;
    }

    /// <summary>
    /// Tries each CDN base URL in order, two attempts each. It waits 2000 ms after the first failed
    /// attempt and 4000 ms after the second, resetting the wait for each CDN. A failure on the last
    /// attempt of the last CDN is rethrown. null is returned only when cdn_list is empty, because
    /// download_file_try either returns a path or throws.
    /// </summary>
    public static async Task<string> download_file(string[] cdn_list,
        string file_path, string sha1_path, string sha1_exe, string exe, Action<int, int> dl_progress, Action update_progress)
    {
        int downloads_count = 2;
        for (int i=0; i<cdn_list.Length; i++)
        {
            string dl_url = cdn_list[i]+"/"+file_path;
            string dl_sha1_url = cdn_list[i]+"/"+sha1_path;
            int sleep_ms = 2000;
            for (int c=0; c<downloads_count; c++)
            {
                try {
                    string res = await download_file_try(dl_url, dl_sha1_url, sha1_exe, exe, dl_progress, update_progress);
                    if (res!=null)
                        return res;
                }
                catch (Exception e) {
                    logger.Instance.notice("download error "+dl_url+" "+e.Message);
                    if (i==cdn_list.Length-1 && c==downloads_count-1)
                        throw;
                }
                await util.sleep_async(sleep_ms);
                sleep_ms *= 2;
            }
            logger.Instance.perr("cdn_failed", dl_url);
        }
        return null;
    }

    public static async Task<string> download_file(string[] cdn_list, string file, Action<int, int> dl_progress, Action update_progress)
    {
        // Uses the same name for the file path, the hash-list entry and the temp file; the hash
        // list lives at the file path plus ".sha1".
        return await download_file(cdn_list, file, file+".sha1", file, file, dl_progress, update_progress);
    }
}; /* NetDownloader */
}; /* util */
