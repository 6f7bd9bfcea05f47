/*
 * Exercises world backups, full version export and the launcher log sink on files in a temp
 * folder. The backup tests zip one world, then check that restore puts the saved state back whole
 * and refuses zips whose entries or recorded world name point outside the saves folder, leaving
 * existing files alone. The export tests check which folders go into the zip and that a cancelled
 * export keeps an older target file. The last test checks that the log is cut to its tail once it
 * grows too large.
 */
using System.IO.Compression;
using Fuse.Core.Installer;
using Fuse.Core.Logging;

namespace FuseCore.Tests;

public class WorldAndExportTests
{
    [Fact]
    public void WorldBackup_RestoreBringsBackTheWorld()
    {
        using var dir = new TempDir();
        var saves = dir.Combine("saves");
        dir.Write("saves/My World/level.dat", "v1");
        dir.Write("saves/My World/region/r.0.0.mca", "region");
        // session.lock is written so the test can show that restore does not bring it back.
        dir.Write("saves/My World/session.lock", "lock");
        // The returned folder is where Create writes the zip and where List looks for backups.
        var root = WorldBackup.BackupRoot(dir.Path, "1.20.1");

        var zip = WorldBackup.Create(saves, "My World", root);
        // The world is changed after the backup, level.dat rewritten and the region file deleted,
        // so restore must undo both.
        File.WriteAllText(Path.Combine(saves, "My World", "level.dat"), "v2");
        File.Delete(Path.Combine(saves, "My World", "region", "r.0.0.mca"));
        WorldBackup.Restore(zip, saves);

        Assert.Equal("v1", File.ReadAllText(Path.Combine(saves, "My World", "level.dat")));
        Assert.Equal("region", File.ReadAllText(Path.Combine(saves, "My World", "region", "r.0.0.mca")));
        // session.lock existed before the restore yet is gone after it, so the backup leaves it
        // out and restore replaces the whole folder rather than merging into it.
        Assert.False(File.Exists(Path.Combine(saves, "My World", "session.lock")));
        Assert.Equal(zip, Assert.Single(WorldBackup.List(root)).Path);
        Assert.Single(Directory.GetDirectories(saves));   // no temp or old folder left beside it
    }

    [Fact]
    public void WorldBackup_RefusesAnEntryOutsideTheWorld()
    {
        using var dir = new TempDir();
        var zipPath = dir.Combine("evil.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // The __meta__/world.txt entry names the world the zip restores into.
            using (var w = new StreamWriter(zip.CreateEntry("__meta__/world.txt").Open())) w.Write("W");
            // This entry climbs two levels out of the world folder.
            using (var w = new StreamWriter(zip.CreateEntry("../../outside.txt").Open())) w.Write("x");
        }
        dir.Write("saves/W/level.dat", "keep");

        // Restore must throw, and W must keep its level.dat with no other folder created under
        // saves.
        Assert.Throws<InvalidOperationException>(() => WorldBackup.Restore(zipPath, dir.Combine("saves")));
        Assert.Equal("keep", File.ReadAllText(dir.Combine("saves", "W", "level.dat")));
        Assert.Single(Directory.GetDirectories(dir.Combine("saves")));
    }

    [Fact]
    public void WorldBackup_RefusesAWorldNameOutsideTheSaves()
    {
        using var dir = new TempDir();
        var zipPath = dir.Combine("other.zip");
        using (var zip = ZipFile.Open(zipPath, ZipArchiveMode.Create))
        {
            // Here the recorded world name is a full path to a folder beside saves rather than a
            // name inside it.
            using (var w = new StreamWriter(zip.CreateEntry("__meta__/world.txt").Open())) w.Write(dir.Combine("W"));
            using (var w = new StreamWriter(zip.CreateEntry("level.dat").Open())) w.Write("x");
        }
        dir.Write("W/level.dat", "keep");

        // Restore must throw and leave dir/W/level.dat untouched.
        Assert.Throws<InvalidOperationException>(() => WorldBackup.Restore(zipPath, dir.Combine("saves")));
        Assert.Equal("keep", File.ReadAllText(dir.Combine("W", "level.dat")));
    }

    [Fact]
    public async Task ExportFullZip_TakesVersionInstanceAndLibraries_LeavesOutLogsAndOptions()
    {
        using var dir = new TempDir();
        dir.Write("versions/v/v.json", "{}");
        dir.Write("instances/v/mods/a.jar", "mod");
        dir.Write("instances/v/logs/latest.log", "log");
        dir.Write("instances/v/options.txt", "opts");
        // A second instance whose files must not reach the export.
        dir.Write("instances/other/mods/b.jar", "other");
        dir.Write("libraries/org/x/x.jar", "lib");
        var target = dir.Combine("out", "v.zip");

        var result = await VersionExporter.ExportFullZipAsync("v", dir.Combine("versions"), dir.Combine("instances"),
            dir.Combine("libraries"), target, CancellationToken.None);

        using var zip = ZipFile.OpenRead(target);
        // Only three entries: the version folder, instance v without its logs folder and
        // options.txt, and the libraries. Sorting ordinally keeps the check independent of the
        // order the exporter writes entries.
        Assert.Equal(new[] { "instances/v/mods/a.jar", "libraries/org/x/x.jar", "versions/v/v.json" },
            zip.Entries.Select(e => e.FullName).OrderBy(n => n, StringComparer.Ordinal));
        Assert.Equal(3, result.FileCount);
        // No target.tmp file remains after a successful export.
        Assert.False(File.Exists(target + ".tmp"));
    }

    [Fact]
    public async Task ExportFullZip_Cancelled_LeavesTheTargetAsItWas()
    {
        using var dir = new TempDir();
        dir.Write("versions/v/v.json", "{}");
        // The target already exists and holds the text old.
        var target = dir.Write("out/v.zip", "old");

        // A token that is already cancelled makes the export throw, and the target still reads old
        // afterwards.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => VersionExporter.ExportFullZipAsync("v", dir.Combine("versions"),
            dir.Combine("instances"), dir.Combine("libraries"), target, new CancellationToken(true)));
        Assert.Equal("old", File.ReadAllText(target));
    }

    [Fact]
    public void LogSink_KeepsOnlyTheTailOncePastItsSize()
    {
        using var dir = new TempDir();
        var log = dir.Combine("launcher.log");
        // 1,600,000 characters: 1,400,000 a's followed by 200,000 b's.
        File.WriteAllText(log, new string('a', 1_400_000) + new string('b', 200_000));

        LogSink.Append(log, "END");

        var text = File.ReadAllText(log);
        // 256 * 1024 is 262,144, so the file now holds its last 262,144 characters plus the three
        // of END with no newline: all 200,000 b's and the last 62,144 a's.
        Assert.Equal(256 * 1024 + 3, text.Length);
        Assert.EndsWith(new string('b', 200_000) + "END", text);

        LogSink.Append(log, "+");   // under the size now: appended as is
        // The single + brings the file to 262,148 bytes; the text is ASCII, so bytes and
        // characters match.
        Assert.Equal(256 * 1024 + 4, new FileInfo(log).Length);
    }
}
