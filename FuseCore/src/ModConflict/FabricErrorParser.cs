using System;
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace Fuse.Core.ModConflict
{
    /// <summary>
    /// 读 Fabric Loader 在崩溃报告 / latest.log 里写的"不兼容模组"报告,转成修复提示。
    /// </summary>
    public static class FabricErrorParser
    {
        public enum HintKind { MissingDependency, ReplaceVersion, MinecraftMismatch }

        public sealed class Hint
        {
            public HintKind Kind { get; init; }
            /// <summary>要安装 / 替换的模组;MinecraftMismatch 时是要求别的 Minecraft 的那个模组。</summary>
            public string ModId { get; init; } = "";
            public string ModName { get; init; } = "";
            /// <summary>想要的版本范围(VersionRange 写法);空表示任意版本。</summary>
            public string Constraint { get; init; } = "";
            public string RequiredMinecraft { get; init; } = "";
        }

        private const RegexOptions Options = RegexOptions.IgnoreCase | RegexOptions.CultureInvariant;

        // "Mod 'Iris' (iris) 1.6.4 requires any version of fabric-api, which is missing!"
        // "Mod 'Sodium Extra' (sodium-extra) 0.4.20 requires version 0.5.8 or later of mod 'Sodium' (sodium), but only the wrong version is present: 0.5.3!"
        private static readonly Regex Requires = new Regex(
            @"Mod '(?<name>[^']*)' \((?<id>[^)]+)\) \S+ requires (?<range>.+?) of (?<dep>.+?), (?<what>which is missing|but only the wrong version is present)", Options);
        // Potential solution: "Install fabric-api, version 0.42.0 or later."
        private static readonly Regex Install = new Regex(
            @"\bInstall (?<dep>.+?), (?<range>(?:any|version)\b.*?)\.?\s*$", Options);
        // Potential solution: "Replace mod 'Fabric API' (fabric-api) 0.40.0 with version 0.42.0 or later."
        private static readonly Regex Replace = new Regex(
            @"\bReplace (?<dep>(?:mod )?'[^']*' \([^)]+\)) \S+ with (?<range>(?:any|version)\b.*?)\.?\s*$", Options);
        // "mod 'Sodium' (sodium)", "'Sodium' (sodium)" or a bare id such as "fabric-api".
        private static readonly Regex ModRef = new Regex(
            @"^(?:mod )?(?:'(?<name>[^']*)' \((?<id>[^)]+)\)|'?(?<id>[^'\s]+)'?)$", Options);

        private static readonly (Regex Pattern, string Op)[] Clauses =
        {
            (new Regex(@"^(\S+) or later$", Options), ">="),
            (new Regex(@"^(\S+) or earlier$", Options), "<="),
            (new Regex(@"^(?:after|above|later than|greater than) (\S+)$", Options), ">"),
            (new Regex(@"^(?:before|below|earlier than|less than) (\S+)$", Options), "<"),
        };

        public static IEnumerable<Hint> Parse(string? text)
        {
            if (string.IsNullOrEmpty(text)) yield break;
            foreach (string line in text.Split('\n'))
            {
                Match m = Requires.Match(line);
                if (m.Success)
                {
                    (string depId, string depName) = ReadMod(m.Groups["dep"].Value);
                    string range = ToRange(m.Groups["range"].Value);
                    // A wrong Minecraft names the mod that asks for it, not Minecraft itself.
                    if (depId.Equals("minecraft", StringComparison.OrdinalIgnoreCase))
                        yield return new Hint
                        {
                            Kind = HintKind.MinecraftMismatch, ModId = m.Groups["id"].Value, ModName = m.Groups["name"].Value,
                            Constraint = range, RequiredMinecraft = range.Split(' ')[0].TrimStart('>', '<', '=', '~', '^'),
                        };
                    else
                        yield return new Hint
                        {
                            Kind = m.Groups["what"].Value.StartsWith("which", StringComparison.OrdinalIgnoreCase)
                                ? HintKind.MissingDependency : HintKind.ReplaceVersion,
                            ModId = depId, ModName = depName, Constraint = range,
                        };
                    continue;
                }
                m = Install.Match(line);
                HintKind kind = HintKind.MissingDependency;
                if (!m.Success)
                {
                    m = Replace.Match(line);
                    kind = HintKind.ReplaceVersion;
                }
                if (m.Success)
                {
                    (string id, string name) = ReadMod(m.Groups["dep"].Value);
                    yield return new Hint { Kind = kind, ModId = id, ModName = name, Constraint = ToRange(m.Groups["range"].Value) };
                }
            }
        }

        private static (string Id, string Name) ReadMod(string text)
        {
            Match m = ModRef.Match(text.Trim());
            if (!m.Success) return (text.Trim(), text.Trim());
            string id = m.Groups["id"].Value;
            return (id, m.Groups["name"].Success ? m.Groups["name"].Value : id);
        }

        /// <summary>
        /// Fabric's wording to a VersionRange constraint: "any version" gives "", "version 0.5.8 or
        /// later" gives "&gt;=0.5.8", "any 1.20.x version" gives "1.20.x"; clauses joined by a
        /// comma or "and" must all hold.
        /// </summary>
        private static string ToRange(string text)
        {
            var parts = new List<string>();
            string words = Regex.Replace(text, @"\b(?:any|version|but)\b", " ", Options);
            foreach (string raw in Regex.Split(words, @",|\band\b", Options))
            {
                string clause = Regex.Replace(raw, @"\s+", " ").Trim();
                if (clause.Length == 0) continue;
                string? mapped = null;
                foreach ((Regex pattern, string op) in Clauses)
                {
                    Match m = pattern.Match(clause);
                    if (m.Success) { mapped = op + m.Groups[1].Value; break; }
                }
                parts.Add(mapped ?? clause);
            }
            return string.Join(" ", parts);
        }
    }
}
