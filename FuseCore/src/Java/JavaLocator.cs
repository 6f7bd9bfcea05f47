/*
 * Finds Java runtimes on this machine and picks one by required major version. FindInstalled
 * collects candidate homes from JAVA_HOME, two HKLM JavaSoft registry keys and the subfolders of
 * several common install roots. It then normalises and de-duplicates them, filters them through
 * HasServerJvm, reads each version from the home's release file and sorts by major version.
 * ScanRuntimesRoot applies the same check to a folder of downloaded runtimes, preferring the
 * runtime-meta.json written by MojangJavaRuntime.DownloadAsync and falling back to the release
 * file. ParseMajor turns version text from either source into the integer that Pick compares.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using Microsoft.Win32;

namespace Fuse.Core.Java
{
    /// <summary>
    /// 发现本机已安装的 Java 运行时。需要 Mojang/HMCL 这类"使用外部 Java"的启动器必备能力。
    /// 发现来源:JAVA_HOME、Windows 注册表(JavaSoft)、Program Files 常见安装目录。
    /// 只收录带 server JVM 的运行时——Minecraft 需要 server 版 jvm,client 版不够。
    /// </summary>
    public static class JavaLocator
    {
        /// <summary>发现并校验本机 Java,按版本由高到低排序。</summary>
        public static IReadOnlyList<JavaRuntime> FindInstalled()
        {
            // Candidates keep discovery order, which decides the source label kept for a duplicate
            // path and the order among runtimes of equal major after the stable sort.
            var candidates = new List<(string home, string source)>();

            // 1. JAVA_HOME 环境变量
            var env = Environment.GetEnvironmentVariable("JAVA_HOME");
            // An unset or empty variable adds nothing; a set value is not checked here, only later
            // by HasServerJvm.
            if (!string.IsNullOrEmpty(env)) candidates.Add((env, "JAVA_HOME"));

            // 2. 注册表:HKLM\SOFTWARE\JavaSoft\JDK / Java Runtime Environment
            candidates.AddRange(FromRegistry(Registry.LocalMachine, @"SOFTWARE\JavaSoft\JDK", "注册表 JDK"));
            candidates.AddRange(FromRegistry(Registry.LocalMachine, @"SOFTWARE\JavaSoft\Java Runtime Environment", "注册表 JRE"));

            // 3. Program Files 常见安装目录
            var programFiles = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFiles);
            var programFilesX86 = Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);
            foreach (var root in new[]
            {
                Path.Combine(programFiles, "Java"),                    // Oracle
                Path.Combine(programFiles, "Eclipse Adoptium"),        // Adoptium
                Path.Combine(programFilesX86, "Java"),
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                             @"Programs", "Eclipse Adoptium"),
            })
            {
                // Each immediate subfolder of an existing root becomes a candidate, for example
                // Program Files\Java\jdk-17; roots that don't exist are skipped without error.
                if (Directory.Exists(root))
                    foreach (var dir in Directory.EnumerateDirectories(root))
                        candidates.Add((dir, "常见目录"));
            }

            // 4. 逐个校验去重,读 release 文件拿版本
            var seen = new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            var result = new List<JavaRuntime>();
            foreach (var (rawHome, source) in candidates)
            {
                // Normalising to a full path lets one home reached through different spellings,
                // such as relative segments, collapse into a single entry.
                var home = Path.GetFullPath(rawHome);

                // The set ignores case, so the first source that reported a path keeps its label.
                if (!seen.Add(home)) continue;          // 重复路径跳过
                if (!HasServerJvm(home)) continue;      // 不是有效 JDK/JRE

                // A missing release file gives an empty version, which ParseMajor turns into major
                // 0, so such runtimes sort last.
                var version = ReadVersionFromReleaseFile(home);
                result.Add(new JavaRuntime
                {
                    Home = home,
                    VersionString = version,
                    MajorVersion = ParseMajor(version),
                    Source = source,
                });
            }

            return result.OrderByDescending(r => r.MajorVersion).ToList();
        }

        /// <summary>校验 Java home 合法:存在 bin/java.exe,且存在 server JVM(bin/server/jvm.dll 或 jre/bin/server/jvm.dll)。</summary>
        public static bool HasServerJvm(string home)
        {
            if (string.IsNullOrWhiteSpace(home)) return false;
            try
            {
                // GetFullPath can throw on malformed paths; the catch reports those homes as
                // invalid instead of failing the caller.
                var h = Path.GetFullPath(home);
                // java.exe is required, plus jvm.dll in either the bin\server layout or the nested
                // jre\bin\server layout.
                return File.Exists(Path.Combine(h, "bin", "java.exe")) &&
                       (File.Exists(Path.Combine(h, "bin", "server", "jvm.dll")) ||
                        File.Exists(Path.Combine(h, "jre", "bin", "server", "jvm.dll")));
            }
            catch (Exception) { return false; }
        }

        /// <summary>按所需 Java 主版本选出最合适的运行时:优先精确匹配,否则选更高的最小版本(向上兼容更稳妥)。</summary>
        public static JavaRuntime? Pick(IReadOnlyList<JavaRuntime> runtimes, int requiredMajor)
        {
            // The list from FindInstalled is sorted high to low, so among several runtimes of the
            // same major the first in that order is returned.
            var exact = runtimes.FirstOrDefault(r => r.MajorVersion == requiredMajor);
            if (exact != null) return exact;

            // Otherwise the lowest major above the requirement wins: required 17 with 21 and 8
            // available gives 21; if every runtime is older the result is null.
            return runtimes.Where(r => r.MajorVersion > requiredMajor)
                                 .OrderBy(r => r.MajorVersion).FirstOrDefault();
        }

        /// <summary>规范化版本号主版本:"1.8.0_121" → 8,"17.0.9" → 17,"21" → 21。解析失败返回 0。</summary>
        public static int ParseMajor(string version)
        {
            if (string.IsNullOrEmpty(version)) return 0;
            // Splitting on both '.' and '_' turns "1.8.0_121" into ["1","8","0","121"]; Split
            // always yields at least one element, so parts[0] exists.
            var parts = version.Split('.', '_');
            // The legacy 1.x scheme reads the second field as the major, so "1.8.0_121" gives 8.
            if (parts.Length > 0 && parts[0] == "1" && parts.Length > 1 &&
                int.TryParse(parts[1], out var oldMajor)) return oldMajor; // 1.8 → 8
            if (parts[0] is string first)
            {
                // For "17u5" the 'u' is at index 2, so "17" is parsed; a 'u' at index 0 is not
                // handled this way.
                var u = first.IndexOf('u');                               // Zulu 风格:17u → 17
                if (u > 0 && int.TryParse(first.Substring(0, u), out var zulu)) return zulu;
            }
            // Plain forms such as "17.0.9" or "21" parse the first field; anything non-numeric
            // gives 0.
            return int.TryParse(parts[0], out var m) ? m : 0;
        }

        /// <summary>公开 helper:读某 Java home 的版本。</summary>
        public static string ReadVersion(string home) => ReadVersionFromReleaseFile(home);

        /// <summary>扫描托管运行时目录下所有子目录。返回的 JavaRuntime 来源标为"Mojang java-runtime"。</summary>
        public static IReadOnlyList<JavaRuntime> ScanRuntimesRoot(string runtimesRoot)
        {
            var result = new List<JavaRuntime>();
            // A missing root yields an empty list, and unlike FindInstalled the result is not
            // sorted.
            if (!Directory.Exists(runtimesRoot)) return result;
            foreach (var dir in Directory.EnumerateDirectories(runtimesRoot))
            {
                if (!HasServerJvm(dir)) continue;
                var version = "";
                var major = 0;
                try
                {
                    var metaFile = Path.Combine(dir, "runtime-meta.json");
                    if (File.Exists(metaFile))
                    {
                        var meta = Newtonsoft.Json.Linq.JObject.Parse(File.ReadAllText(metaFile));
                        version = meta.Value<string>("version") ?? "";
                        // A meta file with no major leaves 0, which sends this runtime to the
                        // release-file fallback below.
                        major = meta.Value<int?>("major") ?? 0;
                    }
                }
                catch (IOException) { /* ignore malformed meta */ }
                catch (Newtonsoft.Json.JsonException) { /* ignore malformed meta */ }
                // When the meta file is absent, malformed or lacks a major, both version and major
                // come from the release file, replacing any version read from the meta.
                if (major == 0) { version = ReadVersionFromReleaseFile(dir); major = ParseMajor(version); }
                result.Add(new JavaRuntime { Home = dir, VersionString = version, MajorVersion = major, Source = "Mojang java-runtime" });
            }
            return result;
        }

        private static IEnumerable<(string, string)> FromRegistry(RegistryKey root, string keyPath, string source)
        {
            var list = new List<(string, string)>();
            try
            {
                using var key = root.OpenSubKey(keyPath);
                if (key == null) return list;
                // Each subkey under the JavaSoft key is expected to carry a JavaHome string value;
                // subkeys without one are skipped.
                foreach (var sub in key.GetSubKeyNames())
                {
                    using var subKey = key.OpenSubKey(sub);
                    var home = subKey?.GetValue("JavaHome") as string;
                    if (!string.IsNullOrEmpty(home)) list.Add((home!, source));
                }
            }
            catch (System.Security.SecurityException) { /* ignore */ }
            catch (IOException) { /* ignore */ }
            // After a permission or I/O error, the homes gathered before it are still returned.
            return list;
        }

        private static string ReadVersionFromReleaseFile(string home)
        {
            try
            {
                var release = Path.Combine(home, "release");
                if (!File.Exists(release)) return "";
                foreach (var line in File.ReadLines(release))
                {
                    // Only the first JAVA_VERSION line counts, and surrounding quotes are trimmed:
                    // JAVA_VERSION="17.0.9" yields 17.0.9.
                    if (line.StartsWith("JAVA_VERSION="))
                        return line.Substring("JAVA_VERSION=".Length).Trim('"');
                }
            }
            catch (IOException) { }
            return "";
        }
    }
}
