/*
 * Builds a read-only list of repair actions for a Fabric mods folder and changes no files. Enabled
 * mods with an id are grouped so that each id keeps its highest-version file. Each kept mod's
 * declared dependencies and Minecraft constraint are then checked against the kept set and the
 * game version. Hints parsed from an optional Fabric crash text add actions that are not already
 * present. The list is collapsed by kind, mod id and file name and returned with a suggested newer
 * game version, if one was found.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;

namespace Fuse.Core.ModConflict
{
    /// <summary>
    /// 只读分析器:扫描 mods 目录建图,纯静态地找出冲突与硬缺失;
    /// 同时吸收 Fabric 启动报错的提示。不执行任何修复。
    /// </summary>
    public static class ModConflictAnalyzer
    {
        /// <summary>不视作"缺失依赖"的内建项。</summary>
        private static readonly HashSet<string> BuiltIns = new HashSet<string>(StringComparer.OrdinalIgnoreCase)
        {
            "minecraft", "fabricloader", "fabric-loader", "java", "fabric", "quilt_loader", "quilt-loader"
        };

        /// <summary>
        /// 判断候选版本是否比当前版本更新。
        /// </summary>
        private static bool IsNewer(string candidate, string current)
        {
            // If either string fails to parse it yields null and the result is false, so an
            // unreadable version is never treated as newer.
            VersionRange.Version c = VersionRange.Parse(candidate);
            VersionRange.Version x = VersionRange.Parse(current);
            return c != null && x != null && c.CompareTo(x) > 0;
        }

        /// <summary>
        /// 扫描并分析 mods 目录,返回冲突报告。errorText 可选,附带 Fabric 启动报错吸收提示。
        /// loader 非 fabric(如 forge)→ 目前只支持 Fabric 冲突分析,返回空报告(0 actions、CanAutoFix false)。
        /// </summary>
        public static ModConflictReport Analyze(string modsDir, string gameVersion, string loader, string errorText = null)
        {
            // A null or empty loader is treated as Fabric; any other named loader gets a report
            // with no actions and a zero mod count.
            if (!string.IsNullOrEmpty(loader) && !string.Equals(loader, "fabric", StringComparison.OrdinalIgnoreCase))
            {
                return new ModConflictReport { GameVersion = gameVersion, Loader = loader };
            }
            // Disabled files and files whose id could not be read are left out of every later step
            // and are not included in ModCount.
            List<InstalledMod> all = ModScanner.Scan(modsDir).Where(m => !m.Disabled && !string.IsNullOrEmpty(m.Id)).ToList();
            List<ModFixAction> actions = new List<ModFixAction>();

            // 1) 同一模组多个文件(同 id 保留版本最高的)
            Dictionary<string, InstalledMod> keep = new Dictionary<string, InstalledMod>(StringComparer.OrdinalIgnoreCase);
            foreach (IGrouping<string, InstalledMod> group in all.GroupBy(m => m.Id, StringComparer.OrdinalIgnoreCase))
            {
                List<InstalledMod> versions = group.ToList();
                // Sorts each id's files by parsed version, highest first; the comparer puts a null
                // (unparsable) left operand below any parsed one, and because the LINQ sort is
                // stable, files with equal versions keep scan order, so the earliest scanned one
                // wins.
                InstalledMod winner = versions.OrderByDescending(m => VersionRange.Parse(m.Version), Comparer<VersionRange.Version>.Create(
                    (a, b) => (a == null ? (b == null ? 0 : -1) : a.CompareTo(b)))).First();
                // The dictionary ignores case, so later lookups by a dependency id written in
                // another case still find the winner.
                keep[winner.Id] = winner;
                // Every other file is excluded by reference, so two files with identical metadata
                // still give exactly one disable action, for the file that is not kept.
                foreach (InstalledMod loser in versions.Where(m => !ReferenceEquals(m, winner)))
                {
                    actions.Add(new ModFixAction
                    {
                        Kind = ModFixKind.DisableDuplicate,
                        ModId = loser.Id,
                        ModName = loser.Name,
                        FileName = loser.FileName,
                        InstalledVersion = loser.Version,
                        Reason = "重复安装:" + loser.FileName + " 与 " + winner.FileName + " 是同一个模组，保留 " + winner.Version
                    });
                }
            }

            // 2) 依赖检查(基于保留下来的模组集合)
            HashSet<string> provided = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            // Ids that kept mods declare under provides count as present, so a dependency
            // satisfied this way is not reported as missing.
            foreach (InstalledMod m in keep.Values)
                foreach (string p in m.Provides) provided.Add(p);

            // Holds the first newer Minecraft version met, either from a mod's constraint here or
            // from a crash hint below; later candidates never replace it.
            string suggestedVersion = null;
            foreach (InstalledMod m in keep.Values)
            {
                foreach (KeyValuePair<string, string> dep in m.Depends)
                {
                    string depId = dep.Key;
                    string constraint = dep.Value;
                    // Game, loader and Java entries are environment requirements, not mods to
                    // install.
                    if (BuiltIns.Contains(depId)) continue;

                    // A dependency id absent from the kept mods is reported as missing unless it
                    // is provided or covered by the fabric-api rule below.
                    if (!keep.TryGetValue(depId, out InstalledMod installed))
                    {
                        if (provided.Contains(depId)) continue; // 被其他模组 provides 顶替
                        // fabric-api 的某些子模块 id 变化,不当作缺失
                        if (depId.Equals("fabric-api", StringComparison.OrdinalIgnoreCase)
                            && keep.Values.Any(x => x.Id.StartsWith("fabric-api", StringComparison.OrdinalIgnoreCase)))
                            continue;
                        // One action is added per dependent, so two mods needing the same absent
                        // id give two entries with the same kind, id and empty file name, which
                        // the final grouping folds into the first.
                        actions.Add(new ModFixAction
                        {
                            Kind = ModFixKind.InstallDependency,
                            ModId = depId, ModName = depId,
                            DependencyId = depId, DependencyName = depId,
                            Constraint = constraint,
                            Reason = m.Name + " 需要 " + depId + " " + VersionRange.Describe(constraint) + "，但没有安装"
                        });
                    }
                    else if (!VersionRange.Matches(installed.Version, constraint))
                    {
                        // The action targets the installed dependency, not the mod that declared
                        // it; when several dependents reject the same installed version, only the
                        // first dependent's constraint survives the final grouping.
                        actions.Add(new ModFixAction
                        {
                            Kind = ModFixKind.ReplaceVersion,
                            ModId = installed.Id, ModName = installed.Name,
                            FileName = installed.FileName,
                            DependencyId = installed.Id, DependencyName = installed.Name,
                            Constraint = constraint,
                            InstalledVersion = installed.Version,
                            InstalledSha1 = installed.Sha1,
                            Reason = m.Name + " 需要 " + installed.Name + " " + VersionRange.Describe(constraint)
                                + "，当前是 " + installed.Version
                        });
                    }
                }

                // 该模组锁了 Minecraft 版本,且不匹配当前游戏版本 → 尝试换到适配 gameVersion 的版本;没有就禁用
                if (m.Depends.TryGetValue("minecraft", out string mcConstraint)
                    && !VersionRange.Matches(gameVersion, mcConstraint))
                {
                    // Strips leading operator characters to get a bare version: for constraint
                    // ">=1.21" and game version "1.20.1" the text becomes "1.21", and if it parses
                    // and compares greater it becomes the suggestion when none is set yet.
                    if (IsNewer(mcConstraint.TrimStart('>', '=', '^', '~', ' '), gameVersion) && suggestedVersion == null)
                        suggestedVersion = mcConstraint.TrimStart('>', '=', '^', '~', ' ');
                    // An empty constraint plus RequiredGameVersion asks for any build that suits
                    // the current game version, and DisableIfNoReplacement has the file disabled
                    // when none exists.
                    actions.Add(new ModFixAction
                    {
                        Kind = ModFixKind.ReplaceVersion,
                        ModId = m.Id, ModName = m.Name, FileName = m.FileName,
                        DependencyId = m.Id, DependencyName = m.Name,
                        InstalledVersion = m.Version, InstalledSha1 = m.Sha1,
                        Constraint = "",
                        RequiredGameVersion = gameVersion,
                        DisableIfNoReplacement = true,
                        CanAutoFix = true,
                        Reason = m.Name + " " + m.Version + " 只支持 Minecraft " + mcConstraint + "，当前是 " + gameVersion
                                 + "；尝试升级到适配 " + gameVersion + " 的版本，没有则禁用"
                    });
                }
            }

            // 3) Fabric 启动报错吸收
            foreach (FabricErrorParser.Hint hint in FabricErrorParser.Parse(errorText))
            {
                // Each hint adds an action only when the static pass has not already produced an
                // equivalent one, so a crash text that repeats the static findings adds nothing.
                switch (hint.Kind)
                {
                    case FabricErrorParser.HintKind.MissingDependency:
                        // A dependency that Fabric names as missing is skipped if a kept mod has
                        // or provides that id, or if an InstallDependency for it already exists.
                        if (!keep.ContainsKey(hint.ModId) && !provided.Contains(hint.ModId)
                            && !actions.Any(a => a.Kind == ModFixKind.InstallDependency
                                                 && a.DependencyId.Equals(hint.ModId, StringComparison.OrdinalIgnoreCase)))
                        {
                            actions.Add(new ModFixAction
                            {
                                Kind = ModFixKind.InstallDependency,
                                ModId = hint.ModId, ModName = hint.ModName,
                                DependencyId = hint.ModId, DependencyName = hint.ModName,
                                Constraint = hint.Constraint,
                                Reason = "Fabric 报告缺少前置:" + hint.ModName + " " + hint.Constraint
                            });
                        }
                        break;
                    case FabricErrorParser.HintKind.ReplaceVersion:
                        // Uses MatchesAny against Fabric's constraint text, and skips mods that
                        // already have a version replacement from the static pass.
                        if (keep.TryGetValue(hint.ModId, out InstalledMod cur)
                            && !VersionRange.MatchesAny(cur.Version, hint.Constraint)
                            && !actions.Any(a => a.Kind == ModFixKind.ReplaceVersion
                                                 && a.ModId.Equals(hint.ModId, StringComparison.OrdinalIgnoreCase)))
                        {
                            actions.Add(new ModFixAction
                            {
                                Kind = ModFixKind.ReplaceVersion,
                                ModId = cur.Id, ModName = cur.Name, FileName = cur.FileName,
                                DependencyId = cur.Id, DependencyName = cur.Name,
                                Constraint = hint.Constraint,
                                InstalledVersion = cur.Version, InstalledSha1 = cur.Sha1,
                                Reason = "Fabric 报告版本不匹配:" + cur.Name + " 需要 " + hint.Constraint
                            });
                        }
                        break;
                    case FabricErrorParser.HintKind.MinecraftMismatch:
                        // The version comes straight from the hint and is used as a suggestion
                        // only when it compares newer than the current game version.
                        if (IsNewer(hint.RequiredMinecraft, gameVersion) && suggestedVersion == null)
                        {
                            suggestedVersion = hint.RequiredMinecraft;
                        }
                        // 对应模组(Fabric 报错指名道姓)要求更高的 Minecraft→ 尝试换到适配的版本,没有就禁用
                        if (keep.TryGetValue(hint.ModId, out InstalledMod mismatchMod)
                            && !actions.Any(a => a.Kind == ModFixKind.DisableIncompatible
                                                 && a.ModId.Equals(hint.ModId, StringComparison.OrdinalIgnoreCase)))
                        {
                            // This entry uses the ReplaceVersion kind, so a matching entry from
                            // the static Minecraft check for the same file is collapsed with it by
                            // the grouping below.
                            actions.Add(new ModFixAction
                            {
                                Kind = ModFixKind.ReplaceVersion,
                                ModId = mismatchMod.Id, ModName = mismatchMod.Name, FileName = mismatchMod.FileName,
                                DependencyId = mismatchMod.Id, DependencyName = mismatchMod.Name,
                                InstalledVersion = mismatchMod.Version, InstalledSha1 = mismatchMod.Sha1,
                                Constraint = "",
                                RequiredGameVersion = gameVersion,
                                DisableIfNoReplacement = true,
                                CanAutoFix = true,
                                Reason = mismatchMod.Name + " 需要 Minecraft " + hint.RequiredMinecraft
                                         + "，当前是 " + gameVersion + "；尝试升级到适配 " + gameVersion + " 的版本，没有则禁用"
                            });
                        }
                        break;
                }
            }

            // 去重(保留报告里出现的第一处;同一文件的换版本里,找不到就禁用的那条优先)
            var unique = actions
                .GroupBy(a => a.Kind.ToString() + "|" + a.ModId + "|" + a.FileName)
                .Select(g => g.FirstOrDefault(a => a.DisableIfNoReplacement) ?? g.First())
                .ToList();

            // Counts every enabled file with an id, including duplicate files that received
            // disable actions, so it can exceed the number of distinct mods.
            int modCount = all.Count;
            // Actions keeps the order in which each group first appeared; the grouping key joins
            // kind, id and file name case-sensitively, so ids that differ only in letter case stay
            // as separate entries.
            return new ModConflictReport
            {
                GameVersion = gameVersion,
                Loader = loader,
                ModCount = modCount,
                SuggestedGameVersion = suggestedVersion,
                Actions = unique
            };
        }
    }
}
