/*
 * Result of ApplyAsync: whether a backup was made and where, plus summary lines for applied and
 * failed actions.
 */
using System.Collections.Generic;

namespace Fuse.Core.ModConflict
{
    public sealed class ModFixOutcome
    {
        public bool BackupCreated { get; init; }
        public string BackupDirectory { get; init; } = "";
        public List<string> Applied { get; init; } = new List<string>();
        public List<string> Failed { get; init; } = new List<string>();
    }
}
