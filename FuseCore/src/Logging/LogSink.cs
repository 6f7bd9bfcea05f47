/*
 * Appends text to a log file under one process-wide lock. Once the file reaches 1,500,000 bytes,
 * it is first cut down to its final 256 KiB, which keeps its size bounded. Every exception from
 * trimming or appending is swallowed.
 */
using System;
using System.IO;

namespace Fuse.Core.Logging
{
    public static class LogSink
    {
        private const long MaxBytes = 1_500_000;
        private const long KeepBytes = 256 * 1024;

        private static readonly object Gate = new object();

        public static void Append(string path, string content)
        {
            // The single static lock makes trimming and appending run one at a time for all
            // threads in the process.
            lock (Gate)
            {
                try
                {
                    TrimIfNeeded(path);
                    File.AppendAllText(path, content);
                }
                catch (Exception)
                {
                    // Logging must never interfere with game startup or shutdown.
                }
            }
        }

        private static void TrimIfNeeded(string path)
        {
            var info = new FileInfo(path);
            if (!info.Exists || info.Length < MaxBytes)
            {
                return;
            }
            byte[] data = File.ReadAllBytes(path);
            // Example: a 1,600,000-byte file keeps only its last 262,144 bytes; the cut is by
            // bytes, not lines.
            int keep = (int)Math.Min(KeepBytes, data.Length);
            byte[] tail = new byte[keep];
            Array.Copy(data, data.Length - keep, tail, 0, keep);
            string temp = path + ".trim";
            File.WriteAllBytes(temp, tail);
            File.Delete(path);
            File.Move(temp, path);
        }
    }
}
