/*
 * Holds one analysis result: game version, loader, mod count, an optional suggested game version
 * and the fix actions. HasProblems and CanAutoFix are worked out from Actions on each read, so an
 * empty list makes both false.
 */
using System.Collections.Generic;
using System.Linq;

namespace Fuse.Core.ModConflict
{
    /// <summary>
    /// ModConflictAnalyzer 的分析结果。
    /// </summary>
    public sealed class ModConflictReport
    {
        public string GameVersion { get; init; } = "";
        public string Loader { get; init; } = "";
        public int ModCount { get; init; }
        /// <summary>有模组要求更新的 Minecraft 时建议切换到的版本。</summary>
        public string? SuggestedGameVersion { get; init; }
        public List<ModFixAction> Actions { get; init; } = new List<ModFixAction>();
        public bool HasProblems => Actions.Count > 0;
        public bool CanAutoFix => Actions.Any(a => a.CanAutoFix);
    }
}
