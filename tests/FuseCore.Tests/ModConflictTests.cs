/*
 * Exercises the mod-conflict pipeline from both ends. ModConflictAnalyzer.Analyze reads a mods
 * folder, and optionally a Fabric crash report parsed by FabricErrorParser, and returns a list of
 * fix actions. ModConflictFixer.ApplyAsync carries out that list against stub HTTP answers, backs
 * the folder up first, and can restore that backup. Every test builds its own temporary folder
 * with TestJars, so the tests share no files. The collection attribute serialises this class with
 * the tests that change CurseForgeSource's static transport.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using System.Text;
using Fuse.Core.ModConflict;
using Xunit;

namespace FuseCore.Tests;

// The fixer falls back to CurseForgeSource, whose static transport AccountTests sets for a moment.
[Collection("CurseForgeSource")]
public class ModConflictTests
{
    /// <summary>
    /// Sorts names with ordinal comparison so that lists taken before and after a fix compare equal
    /// whatever order the file system enumerates them in; ".disabled" files are included, so
    /// disabling a mod shows up as a renamed entry.
    /// </summary>
    private static List<string> Files(string dir) => Directory.GetFiles(dir).Select(Path.GetFileName).OrderBy(f => f, StringComparer.Ordinal).ToList()!;

    [Fact]
    public void StaticPassFindsDuplicatesAndSkipsOtherLoaders()
    {
        using var dir = new TempDir();
        var mods = dir.Combine("mods");
        // Two live copies of the same mod id plus a disabled third; the version strings make a
        // plain text comparison disagree with a numeric one.
        TestJars.FabricMod(mods, "lib-1.2.jar", "lib", "1.2.0");
        TestJars.FabricMod(mods, "lib-1.10.jar", "lib", "1.10.0");
        TestJars.FabricMod(mods, "lib-0.9.jar.disabled", "lib", "0.9.0");

        var report = ModConflictAnalyzer.Analyze(mods, "1.20.1", "fabric");
        var dup = Assert.Single(report.Actions);
        // Versions are compared segment by segment: 1.2.0 against 1.10.0 gives 2 < 10, so
        // lib-1.2.jar is the older copy and the one disabled; a text comparison would have picked
        // the other file.
        Assert.Equal((ModFixKind.DisableDuplicate, "lib-1.2.jar", "1.2.0"), (dup.Kind, dup.FileName, dup.InstalledVersion));
        // The count is 2, not 3: the ".disabled" jar is read but not counted, and no action names
        // it.
        Assert.Equal(2, report.ModCount);
        Assert.True(report.HasProblems && report.CanAutoFix);

        // The same Fabric jars analysed for forge produce no actions and no problem flags.
        var forge = ModConflictAnalyzer.Analyze(mods, "1.20.1", "forge");
        Assert.Empty(forge.Actions);
        Assert.False(forge.HasProblems || forge.CanAutoFix);
    }

    [Fact]
    public void StaticPassFindsMissingWrongAndPinnedDependencies()
    {
        using var dir = new TempDir();
        var mods = dir.Combine("mods");
        // Mod a asks for lib >=2.0 (installed 1.2.0, so replace), needed (absent, so install),
        // virt (met by bundle's provides list), and fabricloader and minecraft, which get no
        // action here since 1.20.x matches 1.20.1.
        TestJars.FabricMod(mods, "a.jar", "a", "1.0", ",\"depends\":{\"lib\":\">=2.0\",\"needed\":[\">=0.5\",\"<1\"],\"virt\":\"*\",\"fabricloader\":\">=0.14\",\"minecraft\":\"1.20.x\"}");
        TestJars.FabricMod(mods, "lib.jar", "lib", "1.2.0");
        TestJars.FabricMod(mods, "bundle.jar", "bundle", "1.0", ",\"provides\":[\"virt\"]");
        // b requires a newer game than the 1.20.1 being analysed.
        TestJars.FabricMod(mods, "b.jar", "b", "3.0", ",\"depends\":{\"minecraft\":\">=1.21\"}");
        // An array of ranges is met by any one of them.
        TestJars.FabricMod(mods, "c.jar", "c", "1.0", ",\"depends\":{\"minecraft\":[\"1.19.x\",\"1.20.x\"]}");

        var report = ModConflictAnalyzer.Analyze(mods, "1.20.1", "fabric");
        var install = Assert.Single(report.Actions, a => a.Kind == ModFixKind.InstallDependency);
        // The array form of "needed" is joined with " || " into one constraint string; FileName is
        // empty because no installed jar exists for it.
        Assert.Equal(("needed", ">=0.5 || <1", ""), (install.DependencyId, install.Constraint, install.FileName));
        var lib = Assert.Single(report.Actions, a => a.ModId == "lib");
        // An installed library that is too old gets a ReplaceVersion action naming its jar and the
        // requested range, with DisableIfNoReplacement false.
        Assert.Equal((ModFixKind.ReplaceVersion, ">=2.0", "lib.jar", false), (lib.Kind, lib.Constraint, lib.FileName, lib.DisableIfNoReplacement));
        var pinned = Assert.Single(report.Actions, a => a.ModId == "b");
        // A game-version pin becomes a ReplaceVersion with no constraint but a required game
        // version of 1.20.1, and DisableIfNoReplacement true, so the mod is switched off if no
        // build for this game is found.
        Assert.Equal((ModFixKind.ReplaceVersion, "", "1.20.1", true), (pinned.Kind, pinned.Constraint, pinned.RequiredGameVersion, pinned.DisableIfNoReplacement));
        Assert.Equal(3, report.Actions.Count);
        // The suggestion comes from b's ">=1.21" lower bound, the one game version that would
        // satisfy the pin.
        Assert.Equal("1.21", report.SuggestedGameVersion);

        // A pin to an older Minecraft suggests nothing.
        File.Delete(Path.Combine(mods, "b.jar"));
        TestJars.FabricMod(mods, "b.jar", "b", "3.0", ",\"depends\":{\"minecraft\":\"1.19.x\"}");
        // With b pinned to 1.19.x, which is below the current 1.20.1, no game version is
        // suggested.
        Assert.Null(ModConflictAnalyzer.Analyze(mods, "1.20.1", "fabric").SuggestedGameVersion);
    }

    /// <summary>
    /// A Fabric loader failure report with a "potential solution" list and a "More details" list;
    /// several details repeat what the solution list already says, which is what the next test
    /// checks for doubling.
    /// </summary>
    private const string CrashText = """
        [12:00:01] [main/ERROR]: Incompatible mods found!
        net.fabricmc.loader.impl.FormattedException: Some of your mods are incompatible with the game or each other!
        A potential solution has been determined, this may resolve your problem:
        	 - Install fabric-api, any version.
        	 - Install mod 'Cloth Config' (cloth-config), version 11.0.0 or later.
        	 - Replace mod 'Sodium' (sodium) 0.5.3 with version 0.5.8 or later.
        More details:
        	 - Mod 'Iris' (iris) 1.6.4 requires any version of fabric-api, which is missing!
        	 - Mod 'Sodium Extra' (sodium-extra) 0.5.1 requires version 0.5.8 or later of mod 'Sodium' (sodium), but only the wrong version is present: 0.5.3!
        	 - Mod 'Old Thing' (oldthing) 1.0 requires version 1.20.4 or later of minecraft, but only the wrong version is present: 1.20.1!
        	 - Mod 'Menu' (menu) 2.0 requires any 1.19.x version of 'Cloth Config' (cloth-config), which is missing!
        """;

    [Fact]
    public void FabricReportGivesHintsAndActionsWithoutDoubling()
    {
        // The parser emits one hint per bullet in both lists, so fabric-api and sodium each appear
        // twice here; merging is left to the analyzer.
        var hints = FabricErrorParser.Parse(CrashText)
            .Select(h => (h.Kind, h.ModId, h.ModName, h.Constraint, h.RequiredMinecraft)).ToList();
        // Trace of the conversions: "any version" gives an empty constraint, "11.0.0 or later"
        // gives ">=11.0.0", "any 1.19.x version" gives "1.19.x", and a minecraft requirement
        // becomes MinecraftMismatch with RequiredMinecraft 1.20.4; with no quoted name, ModName
        // falls back to the id.
        Assert.Equal(new[]
        {
            (FabricErrorParser.HintKind.MissingDependency, "fabric-api", "fabric-api", "", ""),
            (FabricErrorParser.HintKind.MissingDependency, "cloth-config", "Cloth Config", ">=11.0.0", ""),
            (FabricErrorParser.HintKind.ReplaceVersion, "sodium", "Sodium", ">=0.5.8", ""),
            (FabricErrorParser.HintKind.MissingDependency, "fabric-api", "fabric-api", "", ""),
            (FabricErrorParser.HintKind.ReplaceVersion, "sodium", "Sodium", ">=0.5.8", ""),
            (FabricErrorParser.HintKind.MinecraftMismatch, "oldthing", "Old Thing", ">=1.20.4", "1.20.4"),
            (FabricErrorParser.HintKind.MissingDependency, "cloth-config", "Cloth Config", "1.19.x", ""),
        }, hints);
        // Both null and empty text give an empty hint list rather than throwing.
        Assert.Empty(FabricErrorParser.Parse(null));
        Assert.Empty(FabricErrorParser.Parse(""));

        using var dir = new TempDir();
        var mods = dir.Combine("mods");
        // Installed: iris, the old sodium and its addon, and oldthing; fabric-api, cloth-config
        // and menu are absent.
        TestJars.FabricMod(mods, "iris.jar", "iris", "1.6.4", ",\"depends\":{\"fabric-api\":\"*\"}");
        TestJars.FabricMod(mods, "sodium.jar", "sodium", "0.5.3");
        TestJars.FabricMod(mods, "sodium-extra.jar", "sodium-extra", "0.5.1");
        TestJars.FabricMod(mods, "oldthing.jar", "oldthing", "1.0");

        // Passing the crash text merges the parser's hints with the static pass over the jars.
        var report = ModConflictAnalyzer.Analyze(mods, "1.20.1", "fabric", CrashText);
        // Seven hints collapse to four actions: each mod id appears once, the first cloth-config
        // constraint is kept, fabric-api's empty constraint becomes "*", and oldthing's game
        // mismatch is a replacement that may disable it.
        Assert.Equal(new[]
        {
            (ModFixKind.InstallDependency, "fabric-api", "*", "", false),
            (ModFixKind.InstallDependency, "cloth-config", ">=11.0.0", "", false),
            (ModFixKind.ReplaceVersion, "sodium", ">=0.5.8", "sodium.jar", false),
            (ModFixKind.ReplaceVersion, "oldthing", "", "oldthing.jar", true),
        }, report.Actions.Select(a => (a.Kind, a.DependencyId, a.Constraint, a.FileName, a.DisableIfNoReplacement)));
        // Taken from oldthing's MinecraftMismatch hint (RequiredMinecraft 1.20.4).
        Assert.Equal("1.20.4", report.SuggestedGameVersion);
    }

    [Fact]
    public void AModTooOldForTheGameIsStillDisabledOnAMissWhenAnotherModWantsItNewer()
    {
        using var dir = new TempDir();
        var mods = dir.Combine("mods");
        // addon wants oldthing >=2.0 while the crash text also says oldthing needs a newer game,
        // so two reasons to replace the same jar meet.
        TestJars.FabricMod(mods, "addon.jar", "addon", "1.0", ",\"depends\":{\"oldthing\":\">=2.0\"}");
        TestJars.FabricMod(mods, "oldthing.jar", "oldthing", "1.0");

        var report = ModConflictAnalyzer.Analyze(mods, "1.20.1", "fabric", CrashText);

        var old = Assert.Single(report.Actions, a => a.ModId == "oldthing");
        // Only one action results, and it keeps DisableIfNoReplacement true from the game
        // mismatch, unlike the false flag a plain version request carries in the dependency test.
        Assert.Equal((ModFixKind.ReplaceVersion, true), (old.Kind, old.DisableIfNoReplacement));
    }

    [Fact]
    public async Task FixerAppliesActionsAndItsBackupRestores()
    {
        using var dir = new TempDir();
        var mods = dir.Combine("mods");
        TestJars.FabricMod(mods, "dup-1.0.jar", "dup", "1.0");
        TestJars.FabricMod(mods, "dup-2.0.jar", "dup", "2.0");
        // needy asks for dep (missing, found on the stub), gone (missing, stub lists no versions)
        // and lib >=2.0 (installed 1.0.0).
        TestJars.FabricMod(mods, "needy.jar", "needy", "1.0", ",\"depends\":{\"dep\":\">=1.0\",\"gone\":\"*\",\"lib\":\">=2.0\"}");
        TestJars.FabricMod(mods, "lib-1.0.jar", "lib", "1.0.0");
        // Its replacement for this game has the same file name.
        TestJars.FabricMod(mods, "pinned.jar", "pinned", "1.0", ",\"depends\":{\"minecraft\":\">=1.21\"}");
        var before = Files(mods);

        // The download bodies; their SHA-1 values are embedded in the version JSON below, so a
        // fixer that checks hashes accepts them.
        var bodies = new Dictionary<string, byte[]>
        {
            ["https://cdn.test/dep-1.1.0.jar"] = Encoding.UTF8.GetBytes("dep jar"),
            ["https://cdn.test/lib-2.1.0.jar"] = Encoding.UTF8.GetBytes("lib jar"),
            ["https://cdn.test/pinned.jar"] = Encoding.UTF8.GetBytes("pinned jar"),
        };
        // Builds a one-entry Modrinth version list for game 1.20.1 whose primary file points at
        // the matching cdn URL and carries that body's SHA-1 in hex.
        string Version(string number, string file) =>
            "[{\"id\":\"v\",\"version_number\":\"" + number + "\",\"game_versions\":[\"1.20.1\"],\"files\":[{\"url\":\"https://cdn.test/" + file +
            "\",\"filename\":\"" + file + "\",\"primary\":true,\"hashes\":{\"sha1\":\"" + Convert.ToHexString(SHA1.HashData(bodies["https://cdn.test/" + file])) + "\"}}]}]";
        var handler = new StubHandler(req =>
        {
            // GetLeftPart(UriPartial.Path) drops any query string, so API requests match the
            // switch keys whatever filter parameters they add.
            var url = req.RequestUri!.GetLeftPart(UriPartial.Path);
            if (bodies.TryGetValue(url, out var body)) return StubHandler.Bytes(body);
            // Any other URL answers 404; gone's empty list gives the fixer no version to install.
            return url switch
            {
                "https://api.modrinth.com/v2/project/dep/version" => StubHandler.Text(Version("1.1.0", "dep-1.1.0.jar")),
                "https://api.modrinth.com/v2/project/lib/version" => StubHandler.Text(Version("2.1.0", "lib-2.1.0.jar")),
                "https://api.modrinth.com/v2/project/gone/version" => StubHandler.Text("[]"),
                "https://api.modrinth.com/v2/project/pinned/version" => StubHandler.Text(Version("2.0", "pinned.jar")),
                _ => StubHandler.NotFound(),
            };
        });
        using var http = new HttpClient(handler);

        var report = ModConflictAnalyzer.Analyze(mods, "1.20.1", "fabric");
        var outcome = await ModConflictFixer.ApplyAsync(mods, "1.20.1", "fabric", report.Actions, http, null!, CancellationToken.None);

        // The duplicate and the old lib are renamed to ".disabled", dep and the new lib are added,
        // pinned.jar is overwritten in place by its replacement, and needy is untouched.
        Assert.Equal(new[] { "dep-1.1.0.jar", "dup-1.0.jar.disabled", "dup-2.0.jar", "lib-1.0.jar.disabled", "lib-2.1.0.jar", "needy.jar", "pinned.jar" }, Files(mods));
        Assert.Equal("dep jar", File.ReadAllText(Path.Combine(mods, "dep-1.1.0.jar")));
        Assert.Equal("pinned jar", File.ReadAllText(Path.Combine(mods, "pinned.jar")));
        // Four actions succeed (duplicate, dep, lib, pinned); gone is the single failure, reported
        // with a message starting with its id.
        Assert.Equal(4, outcome.Applied.Count);
        Assert.StartsWith("gone", Assert.Single(outcome.Failed));

        Assert.True(outcome.BackupCreated);
        Assert.Equal(outcome.BackupDirectory, ModConflictFixer.LatestBackup(mods));
        Assert.True(ModConflictFixer.RestoreBackup(mods, outcome.BackupDirectory, out var error), error);
        // Restoring brings the listing back to the one taken before the fix: added jars are gone
        // and renamed ones have their old names.
        Assert.Equal(before, Files(mods));
    }
}
