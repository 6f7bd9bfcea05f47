using System;
using System.Collections.Generic;

namespace Fuse.Core.Download
{
    /// <summary>
    /// Plans how to split a file of N bytes into contiguous Range chunks.
    /// Pure functions — no I/O, no network.
    /// </summary>
    public static class ChunkPlanner
    {
        public const long DefaultChunkBytes = 2L * 1024 * 1024;

        public static IReadOnlyList<ByteRange> Plan(long total, long chunkBytes = DefaultChunkBytes)
        {
            if (total < 0) throw new ArgumentOutOfRangeException(nameof(total));
            if (chunkBytes <= 0) throw new ArgumentOutOfRangeException(nameof(chunkBytes));
            if (total == 0) return Array.Empty<ByteRange>();

            // The cap of 4096 only limits the initial list capacity; the loop still adds every
            // chunk. Example: 5 MiB with 2 MiB chunks gives (5+2-1)/2 = 3 ranges: 2, 2 and 1 MiB.
            var count = (int)Math.Min((total + chunkBytes - 1) / chunkBytes, 4096);
            var result = new List<ByteRange>(count);
            for (long off = 0; off < total; off += chunkBytes)
            {
                // Only the last chunk can be shorter than chunkBytes; every range starts where the
                // previous one ended.
                long len = Math.Min(chunkBytes, total - off);
                result.Add(new ByteRange(off, len));
            }
            return result;
        }

        /// <summary>
        /// Filter out chunks already recorded as completed (for resume).
        /// completedIndexes: 0-based indexes.
        /// </summary>
        public static IReadOnlyList<ByteRange> Remaining(
            IReadOnlyList<ByteRange> all,
            ISet<int> completedIndexes)
        {
            var rest = new List<ByteRange>();
            // Indexes are positions in the list from Plan, so a resume must plan with the same
            // total and chunkBytes or the recorded indexes point at different bytes.
            for (int i = 0; i < all.Count; i++)
            {
                if (!completedIndexes.Contains(i)) rest.Add(all[i]);
            }
            return rest;
        }
    }
}
