/*
 * Downloads the executable that FpsMonitor expects at FpsMonitor.ExePath and puts it in place only
 * after its SHA-256 matches a fixed value. EnsureOnce is the fire-and-forget entry: when
 * FpsMonitor is not available it starts EnsureAsync on the thread pool, at most once per process,
 * guarded by the shared _started flag. EnsureAsync streams the response into a ".download" file
 * beside the target, hashes it with ComputeSha256, then moves it over the target, or deletes it on
 * a mismatch or any exception. Success and exceptions are logged through WidgetWindow.Boot; a hash
 * mismatch just returns false.
 */
using System;

namespace Fuse.App
{
    internal static class PresentMonProvisioner
    {
        // 官方 v2.6.0 x64 可移植版，从官方 GitHub release 拉取。
        private const string DownloadUrl = "https://github.com/GameTechDev/PresentMon/releases/download/v2.6.0/PresentMon-2.6.0-x64.exe";
        private const string ExpectedSha256 = "b2a706bc6ad475749e3b7e3409263aa1e6906d45bdcf993f6dbc0f660188f1af";

        /// <summary>
        /// Goes from 0 to 1 on the first EnsureOnce call that gets past the availability check, and
        /// nothing here sets it back, so after a failed download EnsureOnce does not try again.
        /// </summary>
        private static int _started;

        public static void EnsureOnce()
        {
            if (FpsMonitor.Available)
                return;
            // Interlocked.Exchange returns the previous value, so only the first caller sees 0 and
            // starts the task, even when several threads call at once.
            if (System.Threading.Interlocked.Exchange(ref _started, 1) != 0)
                return;
            // The task is not awaited, so its bool result is dropped; its outcome is visible only
            // through EnsureAsync's own logging.
            System.Threading.Tasks.Task.Run(EnsureAsync);
        }

        public static async System.Threading.Tasks.Task<bool> EnsureAsync()
        {
            string target = FpsMonitor.ExePath;
            // An existing file counts as done and is not hashed again.
            if (System.IO.File.Exists(target))
                return true;

            // Writing under a sibling name means a half-finished download never sits at the target
            // path.
            string temp = target + ".download";
            try
            {
                System.IO.Directory.CreateDirectory(System.IO.Path.GetDirectoryName(target));
                // ResponseHeadersRead lets the body be copied to disk as it arrives instead of
                // being buffered whole in memory first.
                using (var http = new System.Net.Http.HttpClient { Timeout = TimeSpan.FromMinutes(2) })
                using (System.Net.Http.HttpResponseMessage response = await http.GetAsync(DownloadUrl, System.Net.Http.HttpCompletionOption.ResponseHeadersRead).ConfigureAwait(false))
                {
                    response.EnsureSuccessStatusCode();
                    using (System.IO.Stream input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false))
                    using (System.IO.FileStream output = System.IO.File.Create(temp))
                        await input.CopyToAsync(output).ConfigureAwait(false);
                }

                // The hash runs after the using blocks have closed the output file, so every
                // written byte is included.
                string actual = ComputeSha256(temp);
                // ComputeSha256 returns lower case; the comparison also ignores case, so the
                // casing of ExpectedSha256 does not matter.
                if (!actual.Equals(ExpectedSha256, StringComparison.OrdinalIgnoreCase))
                {
                    try { System.IO.File.Delete(temp); } catch (System.IO.IOException) { }
                    return false;
                }

                // The old file is deleted first because File.Move throws when the destination
                // exists.
                if (System.IO.File.Exists(target))
                    System.IO.File.Delete(target);
                System.IO.File.Move(temp, target);
                WidgetWindow.Boot("[presentmon] downloaded and verified");
                return true;
            }
            catch (Exception ex)
            {
                WidgetWindow.Boot("[presentmon] download failed: " + ex.Message);
                // Cleanup ignores only IOException; any other exception from Delete escapes the
                // catch block.
                try { if (System.IO.File.Exists(temp)) System.IO.File.Delete(temp); } catch (System.IO.IOException) { }
                return false;
            }
        }

        /// <summary>
        /// BitConverter.ToString gives dash-separated upper-case byte pairs; removing the dashes
        /// and lowering the case leaves 64 lower-case hex characters.
        /// </summary>
        private static string ComputeSha256(string path)
        {
            using (var sha = System.Security.Cryptography.SHA256.Create())
            using (System.IO.FileStream stream = System.IO.File.OpenRead(path))
                return BitConverter.ToString(sha.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
        }
    }
}
