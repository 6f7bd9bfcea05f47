using System;

namespace Fuse.Core.Download
{
    public static class DownloadPlanner
    {
        public enum Decision { SkipUpToDate, NeedsDownload }

        /// <param name="localExists">Whether the local file exists.</param>
        /// <param name="localHash">Local file hash (may be null when file missing).</param>
        /// <param name="expectedHash">Expected hash from manifest; may be null — in that case any existing file is treated as up-to-date.</param>
        public static Decision Decide(bool localExists, string localHash, string expectedHash)
        {
            // No expected hash for this file: any existing local copy is considered valid.
            if (string.IsNullOrEmpty(expectedHash))
            {
                return localExists ? Decision.SkipUpToDate : Decision.NeedsDownload;
            }

            // A missing or empty local hash cannot be matched, so it forces a download even if the
            // file exists.
            if (!localExists || string.IsNullOrEmpty(localHash))
                return Decision.NeedsDownload;

            // Only the expected hash is trimmed; comparison ignores case, so hex digests in either
            // case match.
            if (!string.Equals(localHash, expectedHash.Trim(), StringComparison.OrdinalIgnoreCase))
                return Decision.NeedsDownload;

            return Decision.SkipUpToDate;
        }
    }
}
