namespace Fuse.Core.ModConflict
{
    /// <summary>
    /// 修复动作的种类;每种都由 ModConflictFixer 执行。
    /// </summary>
    public enum ModFixKind
    {
        DisableDuplicate,
        DisableIncompatible,
        ReplaceVersion,
        InstallDependency,
    }
}
