/*
 * Finds the newest crash report under an instance directory, or the instance's logs/latest.log
 * when there is none, and turns the last 256 KiB of that file into a Result. Suspects come from
 * matching each mod jar's id, display name and file name against the text. The excerpt keeps only
 * error-like lines and stack-frame lines from the end. Errors while reading the file or a jar are
 * caught, so they give an empty text, an empty suspect list or an empty excerpt instead of an
 * exception.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Text;
using System.Text.RegularExpressions;
using Newtonsoft.Json.Linq;

namespace Fuse.App;

internal static class CrashAnalyzer
{
    /// <summary>
    /// A mod jar whose id, name or file name appeared in the report. Name falls back to the jar's
    /// file name without its extension when no name was read.
    /// </summary>
    internal sealed class Suspect
    {
        public string FilePath { get; set; } = "";
        public string Id { get; set; } = "";
        public string Name { get; set; } = "";
    }

    internal sealed class Result
    {
        public DateTime When { get; set; }
        public string SourceFile { get; set; } = "";
        public List<Suspect> Suspects { get; set; } = new();
        public string Excerpt { get; set; } = "";
    }

    /// <summary>
    /// Returns null only when neither a crash report nor logs/latest.log exists. An unreadable file
    /// still gives a Result, with no suspects and an empty excerpt, because ReadTail returns "".
    /// </summary>
    public static Result? Analyze(string instanceDir, string modsDir)
    {
        FileInfo? file = LatestCrashReport(instanceDir);
        if (file == null)
        {
            var latest = Path.Combine(instanceDir, "logs", "latest.log");
            if (File.Exists(latest)) file = new FileInfo(latest);
        }
        if (file == null) return null;

        // 256 * 1024 = 262,144 bytes. A longer file is read only from its end, so the head of a
        // large log is never searched.
        var text = ReadTail(file.FullName, 256 * 1024);
        // A crash report's system details list every installed mod, so only the report above them
        // is searched for suspects.
        int details = text.IndexOf("-- System Details --", StringComparison.Ordinal);
        var suspects = FindSuspects(details >= 0 ? text.Substring(0, details) : text, modsDir);
        var excerpt = BuildExcerpt(text);
        return new Result
        {
            SourceFile = file.FullName,
            When = file.LastWriteTime,
            Suspects = suspects,
            Excerpt = excerpt
        };
    }

    /// <summary>The newest crash-reports/*.txt; null when there is none.</summary>
    internal static FileInfo? LatestCrashReport(string instanceDir)
    {
        var crashDir = Path.Combine(instanceDir, "crash-reports");
        return Directory.Exists(crashDir)
            ? new DirectoryInfo(crashDir).GetFiles("*.txt").OrderByDescending(f => f.LastWriteTime).FirstOrDefault()
            : null;
    }

    /// <summary>
    /// Returns the last maxBytes bytes decoded as UTF-8, or the whole file when it is smaller. For
    /// a 1,000-byte file, want is 1,000 and the seek lands at 0. For a 300,000-byte file with
    /// maxBytes 262,144, it lands at 37,856. Any error gives "".
    /// </summary>
    internal static string ReadTail(string path, int maxBytes)
    {
        try
        {
            // The share flags let the file be opened while another process still holds it open for
            // writing or deletion.
            using var fs = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete);
            long len = fs.Length;
            int want = (int)Math.Min(len, maxBytes);
            fs.Seek(len - want, SeekOrigin.Begin);
            var buf = new byte[want];
            int read = 0;
            while (read < want)
            {
                int r = fs.Read(buf, read, want - read);
                if (r <= 0) break;
                read += r;
            }
            return Encoding.UTF8.GetString(buf, 0, read);
        }
        catch
        {
            return "";
        }
    }

    /// <summary>
    /// A jar is a suspect when any of its candidate keys occurs anywhere in the text, ignoring
    /// case. Suspects keep the order Directory.GetFiles returns.
    /// </summary>
    private static List<Suspect> FindSuspects(string text, string modsDir)
    {
        var list = new List<Suspect>();
        if (string.IsNullOrEmpty(text) || !Directory.Exists(modsDir)) return list;
        foreach (var jar in Directory.GetFiles(modsDir, "*.jar"))
        {
            var (id, name) = ReadModMeta(jar);
            var candidates = new List<string>();
            // Shorter keys are dropped because they would match unrelated words too easily: an id
            // "ae2" is kept, a name "JEI" is not. When no metadata could be read, only the file
            // name can match.
            if (id.Length >= 3) candidates.Add(id);
            if (name.Length >= 4) candidates.Add(name);
            var fileBase = Path.GetFileNameWithoutExtension(jar);
            if (fileBase.Length >= 4) candidates.Add(fileBase);
            if (candidates.Any(k => text.IndexOf(k, StringComparison.OrdinalIgnoreCase) >= 0))
            {
                list.Add(new Suspect { FilePath = jar, Id = id, Name = string.IsNullOrEmpty(name) ? fileBase : name });
            }
        }
        return list;
    }

    /// <summary>
    /// Tries fabric.mod.json, then META-INF/mods.toml, then mcmod.info, and returns from the first
    /// one present. Any exception, or none of the three, gives two empty strings.
    /// </summary>
    private static (string id, string name) ReadModMeta(string jarPath)
    {
        try
        {
            using var zip = ZipFile.OpenRead(jarPath);
            var fabric = zip.GetEntry("fabric.mod.json");
            if (fabric != null)
            {
                using var sr = new StreamReader(fabric.Open());
                var json = Newtonsoft.Json.Linq.JObject.Parse(sr.ReadToEnd());
                return (json.Value<string>("id") ?? "", json.Value<string>("name") ?? "");
            }
            var toml = zip.Entries.FirstOrDefault(e => e.FullName.Equals("META-INF/mods.toml", StringComparison.OrdinalIgnoreCase));
            if (toml != null)
            {
                using var sr = new StreamReader(toml.Open());
                var txt = sr.ReadToEnd();
                // Only the first modId and displayName assignments in the file are taken, so a jar
                // declaring several mods reports its first.
                var mId = Regex.Match(txt, "modId\\s*=\\s*\"([^\"]+)\"");
                var mName = Regex.Match(txt, "displayName\\s*=\\s*\"([^\"]+)\"");
                return (mId.Success ? mId.Groups[1].Value : "", mName.Success ? mName.Groups[1].Value : "");
            }
            var mcmodInfo = zip.Entries.FirstOrDefault(e => e.FullName.Equals("mcmod.info", StringComparison.OrdinalIgnoreCase));
            if (mcmodInfo != null)
            {
                using var sr = new StreamReader(mcmodInfo.Open());
                var arr = Newtonsoft.Json.Linq.JArray.Parse(sr.ReadToEnd());
                var first = arr.OfType<Newtonsoft.Json.Linq.JObject>().FirstOrDefault();
                if (first != null)
                    return (first.Value<string>("modid") ?? "", first.Value<string>("name") ?? "");
            }
        }
        catch { }
        return ("", "");
    }

    /// <summary>
    /// Keeps lines that mention exception, error, caused by, incompatible or requires in any case,
    /// plus stack frames that start with "at ". It then takes the last 60 of those lines and caps
    /// the result at its last 6,000 characters.
    /// </summary>
    private static string BuildExcerpt(string text)
    {
        var lines = text.Replace("\r\n", "\n").Split('\n');
        var interesting = lines.Where(l =>
            l.IndexOf("Exception", StringComparison.OrdinalIgnoreCase) >= 0 ||
            l.IndexOf("Error", StringComparison.OrdinalIgnoreCase) >= 0 ||
            l.IndexOf("Caused by", StringComparison.OrdinalIgnoreCase) >= 0 ||
            l.IndexOf("Incompatible", StringComparison.OrdinalIgnoreCase) >= 0 ||
            l.IndexOf("Requires", StringComparison.OrdinalIgnoreCase) >= 0 ||
            l.TrimStart().StartsWith("at ", StringComparison.Ordinal)).ToList();
        // With 100 matching lines this skips 40; with 20 it skips none.
        var slice = interesting.Skip(Math.Max(0, interesting.Count - 60));
        var joined = string.Join("\n", slice);
        return joined.Length > 6000 ? joined.Substring(joined.Length - 6000) : joined;
    }
}
