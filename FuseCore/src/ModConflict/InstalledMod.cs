/*
 * Holds what was read about one mod file in the mods directory, with each value set once through
 * init accessors. The analyzer reads Id, Version, Depends, Provides and Sha1 to check
 * dependencies. Disabled is worked out from the file name rather than stored.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using Newtonsoft.Json.Linq;
using IOFile = System.IO.File;

namespace Fuse.Core.ModConflict
{
    /// <summary>
    /// mods 目录里的一个模组文件。
    /// </summary>
    public sealed class InstalledMod
    {
        public string FilePath { get; init; } = "";
        public string FileName { get; init; } = "";
        /// <summary>
        /// True when the name ends in ".disabled" in any letter case, so both "x.jar.disabled" and
        /// a tick-stamped "x.jar.123.disabled" count as disabled.
        /// </summary>
        public bool Disabled => FileName.EndsWith(".disabled", StringComparison.OrdinalIgnoreCase);

        /// <summary>fabric.mod.json 里的模组 id；读不到时为空。</summary>
        public string Id { get; init; } = "";
        /// <summary>版本号原文。</summary>
        public string Version { get; init; } = "";
        /// <summary>模组名。</summary>
        public string Name { get; init; } = "";
        /// <summary>client / server / *。</summary>
        public string Environment { get; init; } = "";
        /// <summary>依赖：原 id → 约束字符串（原样，不做改写）。</summary>
        public Dictionary<string, string> Depends { get; init; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>这个模组主动声明顶替的 id（provides）。</summary>
        public List<string> Provides { get; init; } = new List<string>();
        /// <summary>jar 文件 SHA-1（用于兼容性查询）。</summary>
        public string Sha1 { get; init; } = "";
    }
}
