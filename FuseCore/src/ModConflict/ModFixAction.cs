namespace Fuse.Core.ModConflict
{
    /// <summary>
    /// 分析器给出的一条修复动作。
    /// </summary>
    public sealed class ModFixAction
    {
        public ModFixKind Kind { get; init; }
        public string ModId { get; init; } = "";
        public string ModName { get; init; } = "";
        /// <summary>mods 目录里要禁用或被替换的文件;安装前置时为空。</summary>
        public string FileName { get; init; } = "";
        public string InstalledVersion { get; init; } = "";
        public string InstalledSha1 { get; init; } = "";
        /// <summary>要下载的模组 id(安装前置 / 换版本时查询用)。</summary>
        public string DependencyId { get; init; } = "";
        public string DependencyName { get; init; } = "";
        /// <summary>版本约束(VersionRange 写法);空表示任意版本。</summary>
        public string Constraint { get; init; } = "";
        public string RequiredGameVersion { get; init; } = "";
        public string Reason { get; init; } = "";
        /// <summary>找不到替换版本时改为禁用原文件。</summary>
        public bool DisableIfNoReplacement { get; init; }
        /// <summary>
        /// Every kind is one the fixer applies, so an action can be fixed automatically unless it
        /// says otherwise.
        /// </summary>
        public bool CanAutoFix { get; init; } = true;
    }
}
