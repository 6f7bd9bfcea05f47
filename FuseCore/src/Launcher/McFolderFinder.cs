/*
 * Looks for existing .minecraft folders, first in the official launcher's AppData location and
 * then at the root of each fixed, ready drive. It normalizes each path and skips any already known
 * or already seen, comparing without case. It yields only folders holding at least one
 * versions/<id>/<id>.json. Find is an iterator, so the drive and disk checks run only as the
 * result is enumerated.
 */
namespace Fuse.Core.Launcher;

/// <summary>在本机找到的一个游戏目录（.minecraft）。</summary>
public sealed record FoundGameFolder(string Path, string Label, int VersionCount);

/// <summary>找本机上已有的 MC 游戏目录：官方启动器的 %APPDATA%\.minecraft，以及各固定磁盘根目录下的 .minecraft。</summary>
public static class McFolderFinder
{
    /// <summary>含至少一个 versions/&lt;id&gt;/&lt;id&gt;.json、且不在 knownFolders 里的目录。</summary>
    public static IEnumerable<FoundGameFolder> Find(IEnumerable<string> knownFolders)
    {
        // Seeding the set with the known folders lets a single Add check drop both known folders
        // and repeated candidates.
        var seen = new HashSet<string>(knownFolders.Select(Normalize), StringComparer.OrdinalIgnoreCase);
        var candidates = new List<(string Path, string Label)>
        {
            (Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), ".minecraft"), "官方启动器目录"),
        };
        foreach (var drive in DriveInfo.GetDrives())
        {
            // Asking a drive for its type or readiness can throw; such drives are skipped.
            try
            {
                if (drive.DriveType == DriveType.Fixed && drive.IsReady)
                    candidates.Add((Path.Combine(drive.RootDirectory.FullName, ".minecraft"), drive.Name + " 根目录"));
            }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        }

        foreach (var (path, label) in candidates)
        {
            var full = Normalize(path);
            if (!seen.Add(full)) continue;
            int count = CountVersions(Path.Combine(full, "versions"));
            if (count > 0) yield return new FoundGameFolder(full, label, count);
        }
    }

    /// <summary>
    /// A subfolder counts only when it holds a json named after the folder itself, such as
    /// versions/1.20.1/1.20.1.json.
    /// </summary>
    private static int CountVersions(string versionsDir)
    {
        try
        {
            return Directory.Exists(versionsDir)
                ? Directory.EnumerateDirectories(versionsDir).Count(d =>
                    File.Exists(Path.Combine(d, Path.GetFileName(d) + ".json")))
                : 0;
        }
        catch (IOException) { return 0; }
        catch (UnauthorizedAccessException) { return 0; }
    }

    /// <summary>
    /// Trailing separators are trimmed so that "C:\x\" and "C:\x" compare equal.
    /// </summary>
    private static string Normalize(string dir) =>
        Path.GetFullPath(dir.Trim()).TrimEnd(Path.DirectorySeparatorChar, Path.AltDirectorySeparatorChar);
}
