/*
 * Tests a version string against a Fabric-style range. Matches succeeds if any ||-separated
 * alternative passes. Otherwise it requires every space- or comma-separated clause to pass
 * MatchesClause, which strips an operator, matches wildcards as text prefixes and compares the
 * rest through Parse and CompareTo. A version or target that cannot be parsed counts as satisfied.
 * MinVersion pulls the first lower bound from a range, and MatchesAny retries the numeric runs
 * inside display-style text.
 */
using System;
using System.Text.RegularExpressions;

namespace Fuse.Core.ModConflict
{
    /// <summary>
    /// SemVer 范围匹配 —— 支持 fabric.mod.json 里常见的版本范围表示法：
    ///   ">=0.38.0"   ">1.1.0"   "<2.0.0"   "~1.4.0"   "^2.0.0"
    ///   "1.20.x"     "1.20.*"   "1.2.x"     "*"
    ///   "0.38.0-alpha" 这类带后缀的预发布版本。
    ///
    /// 以 || 分隔的几个候选范围（ModScanner 由 depends 数组拼成）满足其一即可。
    /// 只用于「检查冲突 / 兼容性」，不做更深入的解析（不处理 [] 区间等）—— 这些
    /// 在 Fabric 的 depends 里用得不多。
    /// </summary>
    public static class VersionRange
    {
        public static bool Matches(string version, string constraint)
        {
            // A blank or "*" constraint accepts any version, even a missing one.
            if (string.IsNullOrWhiteSpace(constraint) || constraint.Trim() == "*" || constraint.Trim() == "")
                return true;
            // Alternatives are split before the version is checked, so each runs the whole method;
            // "1.19.x || 1.20.x" with 1.20.1 fails the first and passes the second.
            if (constraint.Contains("||"))
                return Array.Exists(constraint.Split("||"), alternative => Matches(version, alternative));
            if (string.IsNullOrWhiteSpace(version)) return false;

            var current = Parse(version);
            if (current == null) return true;   // 当前版本解析不了就不做范围校验

            // Clauses are ANDed: ">1.1.0 <2.0.0" against 1.5.0 passes both. ">= 1.0" becomes two
            // clauses: a bare ">=" passes, and "1.0" is then matched exactly.
            foreach (var clause in constraint.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (!MatchesClause(current, clause)) return false;
            }
            return true;
        }

        private static bool MatchesClause(Version current, string clause)
        {
            // 提取运算符 + 版本主体
            string op = "";
            // Two-character operators come first so that ">=1.0" is not read as ">" followed by
            // "=1.0".
            foreach (var o in new[] { ">=", "<=", ">", "<", "=", "~", "^" })
            {
                if (clause.StartsWith(o, StringComparison.Ordinal))
                {
                    op = o;
                    clause = clause.Substring(o.Length);
                    break;
                }
            }
            clause = clause.Trim();
            if (clause.Length == 0) return true;

            // 通配符: "1.20.x" / "1.20.*"
            if (clause.IndexOf('x') >= 0 || clause.IndexOf('X') >= 0 || clause.IndexOf('*') >= 0)
            {
                // 取 wildcard 之前的部分作为比较基准
                var basePart = clause.Split(new[] { 'x', 'X', '*' })[0].TrimEnd('.');
                // A clause that is only a wildcard leaves an empty base and matches anything.
                if (basePart.Length == 0) return true;
                // Matching is textual on Normalized, and any operator is ignored: base "1.20"
                // accepts 1.20 and 1.20.4 but not 1.200, because of the appended dot.
                return current.Normalized.StartsWith(basePart + ".", StringComparison.OrdinalIgnoreCase)
                    || current.Normalized.Equals(basePart, StringComparison.OrdinalIgnoreCase);
            }

            // A target whose first part is not an integer counts as satisfied.
            var target = Parse(clause);
            if (target == null) return true;

            int cmp = current.CompareTo(target);
            // With no operator, the versions must match exactly. "~1.4.0" accepts 1.4.7 but not
            // 1.5.0, and "^2.0.0" accepts 2.9.0 but not 3.0.0; both reject anything below the
            // target.
            return op switch
            {
                ">=" => cmp >= 0,
                ">"  => cmp > 0,
                "<=" => cmp <= 0,
                "<"  => cmp < 0,
                "="  => cmp == 0,
                "~"  => cmp >= 0 && SameMajorMinor(current, target),
                "^"  => cmp >= 0 && current.Major == target.Major,
                _    => cmp == 0,
            };
        }

        private static bool SameMajorMinor(Version a, Version b)
            => a.Major == b.Major && a.Minor == b.Minor;

        /// <summary>
        /// 解析版本字符串（支持预发布后缀）。
        /// 例：1.20.1 / 0.38.0 / 1.20.1-beta.2 / v1.20.1 / 0.38.0+build.123
        /// Build metadata（+ 后部分）按 SemVer 规范忽略。
        /// </summary>
        public static Version Parse(string raw)
        {
            if (string.IsNullOrWhiteSpace(raw)) return null;
            var s = raw.Trim();
            if (s.StartsWith("v", StringComparison.OrdinalIgnoreCase)) s = s.Substring(1);

            // build metadata 去掉 (+ 后面全部忽略)
            int plus = s.IndexOf('+');
            // Metadata is cut before the dash is sought, so "1.0.0-rc+build-5" keeps pre-release
            // "rc".
            if (plus >= 0) s = s.Substring(0, plus);

            // 预发布后缀
            string preRel = "";
            // The first dash splits off the pre-release: "1.20.1-beta.2" gives core "1.20.1" and
            // pre-release "beta.2".
            int dash = s.IndexOf('-');
            if (dash >= 0)
            {
                preRel = s.Substring(dash + 1);
                s = s.Substring(0, dash);
            }

            var parts = s.Split('.');
            if (parts.Length == 0) return null;
            // The major part must be an integer. Missing or non-numeric minor and patch parts
            // become 0, so "1.20" parses as 1.20.0 and "1.x" as 1.0.0.
            if (!int.TryParse(parts[0], out var major)) return null;

            int minor = parts.Length > 1 && int.TryParse(parts[1], out var minorPart) ? minorPart : 0;
            int patch = parts.Length > 2 && int.TryParse(parts[2], out var patchPart) ? patchPart : 0;

            return new Version { Major = major, Minor = minor, Patch = patch, PreRelease = preRel, Normalized = s };
        }

        public sealed class Version : IComparable<Version>
        {
            public int Major;
            public int Minor;
            public int Patch;
            public string PreRelease = "";
            public string Normalized = "";

            public int CompareTo(Version other)
            {
                // Every version ranks above null.
                if (other == null) return 1;

                int c = Major.CompareTo(other.Major); if (c != 0) return c;
                c = Minor.CompareTo(other.Minor); if (c != 0) return c;
                c = Patch.CompareTo(other.Patch); if (c != 0) return c;

                // 同 M.m.p：无预发布后缀的「正式版」比带预发布的高（SemVer 规范）
                if (PreRelease.Length == 0 && other.PreRelease.Length == 0) return 0;
                if (PreRelease.Length == 0) return 1;
                if (other.PreRelease.Length == 0) return -1;

                // Pre-release tags compare as whole strings, ignoring case, so "beta.10" sorts
                // before "beta.2".
                return string.Compare(PreRelease, other.PreRelease, StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>
        /// 从约束里提取「最低兼容版本」。
        /// 例：">=0.38.0" → "0.38.0"；">1.1.0 <2.0.0" → "1.1.0"；"*" / null → null。
        /// </summary>
        public static string MinVersion(string constraint)
        {
            if (string.IsNullOrWhiteSpace(constraint)) return null;
            // Returns the first >= or > bound, ignoring alternatives and ~ or ^ forms: "~1.4.0"
            // gives null, "1.0 || >=2.0" gives "2.0".
            foreach (var clause in constraint.Split(new[] { ' ', ',' }, StringSplitOptions.RemoveEmptyEntries))
            {
                if (clause.StartsWith(">=", StringComparison.Ordinal)) return clause.Substring(2).Trim();
                if (clause.StartsWith(">", StringComparison.Ordinal))  return clause.Substring(1).Trim();
            }
            return null;
        }

        /// <summary>判断一段可能只是显示名/非 SemVer 的文本（如 "malilib-0.27.4"）是否匹配范围。</summary>
        public static bool MatchesAny(string raw, string constraint)
        {
            // Text that parses goes straight to Matches. Otherwise each run of two to four dotted
            // numbers is tried, so "Sodium 0.5.8" tries "0.5.8". Null or empty text gives false.
            if (Parse(raw ?? "") != null) return Matches(raw, constraint);
            foreach (System.Text.RegularExpressions.Match m in System.Text.RegularExpressions.Regex.Matches(raw ?? "", @"\d+(?:\.\d+){1,3}"))
                if (Matches(m.Value, constraint)) return true;
            return false;
        }

        /// <summary>把范围翻译成玩家看得懂的描述（用于 UI 提示）。</summary>
        public static string Describe(string constraint)
        {
            // Blank ranges get a fixed any-version label; other ranges are returned unchanged.
            return string.IsNullOrWhiteSpace(constraint) ? "任意版本" : constraint;
        }
    }
}
