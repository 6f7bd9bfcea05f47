/*
 * Exercises the instance-management helpers against a throwaway folder and a stubbed HTTP handler.
 * It covers backups with their listing, restore and clone, and pack upgrades that swap folders and
 * roll back through a saved record. It also covers migration of player data between instances, and
 * mod planning and search against canned Modrinth responses. The Version and Modrinth helpers
 * build the JSON shapes and path-keyed answers the installers read, and the network tests check
 * handler.Requests to prove which URLs were or were not fetched. Each fact creates its own TempDir
 * in a using, so no folder is shared between tests.
 */
using System.IO.Compression;
using System.Security.Cryptography;
using Fuse.Core.Installer;
using Newtonsoft.Json.Linq;
using Xunit;

namespace FuseCore.Tests;

public class InstanceTests
{
    /// <summary>A Modrinth version object with one primary file and the given dependencies.</summary>
    private static JObject Version(string id, string fileName, string sha1, params (string project, string? version, string type)[] deps) => new()
    {
        ["id"] = id,
        ["game_versions"] = new JArray("1.20.1"),
        ["files"] = new JArray(new JObject { ["url"] = "https://cdn.modrinth.com/data/" + fileName, ["filename"] = fileName, ["primary"] = true, ["hashes"] = new JObject { ["sha1"] = sha1 } }),
        ["dependencies"] = new JArray(deps.Select(d => new JObject { ["project_id"] = d.project, ["version_id"] = d.version, ["dependency_type"] = d.type })),
    };

    /// <summary>Answers /project/{id}/version and /version/{id} from the map; anything else (the tag list) is 404.</summary>
    private static StubHandler Modrinth(Dictionary<string, string> byPath, Func<HttpRequestMessage, HttpResponseMessage?>? other = null)
        => new(req => byPath.TryGetValue(req.RequestUri!.AbsolutePath, out var body) ? StubHandler.Text(body) : other?.Invoke(req) ?? StubHandler.NotFound());

    [Fact]
    public void Backup_restore_list_and_clone()
    {
        using var tmp = new TempDir();
        var inst = tmp.Combine("instances", "v1");
        // The version json inherits from a base game version; Clone later has to give the copy its
        // own id while keeping that link.
        tmp.Write("versions/v1/v1.json", "{\"id\":\"v1\",\"inheritsFrom\":\"1.20.1\"}");
        var level = tmp.Write("instances/v1/saves/W/level.dat", "before");
        tmp.Write("instances/v1/mods/m.jar", "mod");
        tmp.Write("instances/v1/options.txt", "fov:70");
        // The log exists so the test can show logs are left out of the backup and left alone by
        // restore.
        var log = tmp.Write("instances/v1/logs/latest.log", "old log");

        // Create returns the zip's path; the asserted names show entries are stored relative to
        // the instance folder.
        var first = InstanceBackup.Create(tmp.Path, tmp.Combine("versions"), inst, "v1", "My Pack");
        using (var zip = ZipFile.OpenRead(first))
        {
            var names = zip.Entries.Select(e => e.FullName).ToList();
            Assert.Contains("saves/W/level.dat", names);
            Assert.Contains("options.txt", names);
            Assert.DoesNotContain(names, n => n.StartsWith("logs/"));
        }
        // Backups are named to the second: move the first one into the past to get two.
        var older = Path.Combine(Path.GetDirectoryName(first)!, "backup-20200101-000000.zip");
        File.Move(first, older);
        // The write time is pushed back along with the name, so the moved backup is older by
        // either measure.
        File.SetLastWriteTime(older, new DateTime(2020, 1, 1));

        // Change the world, add a file and rewrite the log, so restore's effect on each can be
        // told apart.
        File.WriteAllText(level, "after");
        tmp.Write("instances/v1/saves/W/new.dat", "x");
        File.WriteAllText(log, "new log");
        var newer = InstanceBackup.Create(tmp.Path, tmp.Combine("versions"), inst, "v1", "My Pack");

        var list = InstanceBackup.List(tmp.Path, "v1");
        // List returns newest first, and the display name given at creation is read back from the
        // older backup.
        Assert.Equal(new[] { newer, older }, list.Select(b => b.Path));
        Assert.Equal("My Pack", list[1].DisplayName);

        // Restoring the older zip brings back the changed level and removes the file added after
        // it, while the log, never in the zip, keeps its newer text.
        InstanceBackup.Restore(older, inst);
        Assert.Equal("before", File.ReadAllText(level));
        Assert.False(File.Exists(tmp.Combine("instances", "v1", "saves", "W", "new.dat")));
        Assert.Equal("new log", File.ReadAllText(log));
        // No temporary sibling is left under instances, and the instance holds only its three
        // folders, since options.txt is a file.
        Assert.Equal(new[] { inst }, Directory.GetDirectories(tmp.Combine("instances")));
        Assert.Equal(new[] { "logs", "mods", "saves" }, Directory.GetDirectories(inst).Select(Path.GetFileName).Order());

        // Clone takes the first free name, v1-copy and then v1-copy2, copying both the version
        // json, whose id is rewritten to match, and the instance content.
        var copy = InstanceBackup.Clone(tmp.Path, tmp.Combine("versions"), tmp.Combine("instances"), "v1", "My Pack");
        Assert.Equal("v1-copy", copy);
        Assert.Equal("v1-copy", JObject.Parse(File.ReadAllText(tmp.Combine("versions", copy, copy + ".json")))["id"]!.ToString());
        Assert.Equal("before", File.ReadAllText(tmp.Combine("instances", copy, "saves", "W", "level.dat")));
        Assert.Equal("v1-copy2", InstanceBackup.Clone(tmp.Path, tmp.Combine("versions"), tmp.Combine("instances"), "v1", "My Pack"));
        // A vanilla json has no inheritsFrom: the copy keeps its game version all the same.
        tmp.Write("versions/1.20.1/1.20.1.json", "{\"id\":\"1.20.1\"}");
        var vanilla = InstanceBackup.Clone(tmp.Path, tmp.Combine("versions"), tmp.Combine("instances"), "1.20.1", "1.20.1");
        // The clone of a json without inheritsFrom must still resolve to the source's game version
        // although its own id differs.
        Assert.Equal("1.20.1", Fuse.Core.Versioning.VersionJsonLoader.ResolveGameVersion(tmp.Combine("versions"), vanilla));
    }

    [Fact]
    public void Pack_upgrade_swaps_in_and_rolls_back()
    {
        using var tmp = new TempDir();
        var inst = tmp.Combine("instances", "pack");
        tmp.Write("instances/pack/mods/old.jar", "1");
        // The new pack content is built in a staging folder derived from the instance path and a
        // timestamp tag before it goes live.
        var staging = InstanceUpgrader.StagingDir(inst, "20260101-120000");
        Directory.CreateDirectory(Path.Combine(staging, "mods"));
        File.WriteAllText(Path.Combine(staging, "mods", "new.jar"), "2");

        // SwapIn moves the live folder aside, returning its new location, and moves staging into
        // place, so staging is gone afterwards.
        var oldDir = InstanceUpgrader.SwapIn(inst, staging, "20260101-120000");
        Assert.True(File.Exists(Path.Combine(inst, "mods", "new.jar")));
        Assert.True(File.Exists(Path.Combine(oldDir, "mods", "old.jar")));
        Assert.False(Directory.Exists(staging));

        var created = new DateTime(2026, 1, 1, 12, 0, 0, DateTimeKind.Utc);
        // The record is saved under the root keyed by instance name and must read back field for
        // field; an unknown name yields null.
        InstanceUpgrader.SaveRecord(tmp.Path, "pack", new InstanceUpgrader.UpgradeRecord { OldDir = oldDir, OldPackVersion = "1.0", NewPackVersion = "1.1", CreatedUtc = created });
        var rec = InstanceUpgrader.LoadRecord(tmp.Path, "pack")!;
        Assert.Equal((oldDir, "1.0", "1.1", created), (rec.OldDir, rec.OldPackVersion, rec.NewPackVersion, rec.CreatedUtc));
        Assert.Null(InstanceUpgrader.LoadRecord(tmp.Path, "other"));

        // Rollback puts the set-aside folder back in place of the upgraded one and leaves no extra
        // folder under instances; DeleteRecord then makes LoadRecord return null.
        InstanceUpgrader.Rollback(inst, rec);
        Assert.True(File.Exists(Path.Combine(inst, "mods", "old.jar")));
        Assert.False(File.Exists(Path.Combine(inst, "mods", "new.jar")));
        Assert.Equal(new[] { inst }, Directory.GetDirectories(tmp.Combine("instances")));
        InstanceUpgrader.DeleteRecord(tmp.Path, "pack");
        Assert.Null(InstanceUpgrader.LoadRecord(tmp.Path, "pack"));
    }

    [Fact]
    public void Migrate_copies_player_data_only()
    {
        using var tmp = new TempDir();
        // The source mixes player data with pack content, and the target already holds its own
        // options and mods.
        foreach (var f in new[] { "saves/W/level.dat", "saves/W/region/r.0.0.mca", "options.txt", "optionsof.txt", "servers.dat",
                     "resourcepacks/p.zip", "shaderpacks/s.zip", "mods/a.jar", "config/c.cfg", "logs/latest.log" })
            tmp.Write("from/" + f, "player");
        tmp.Write("to/options.txt", "pack");
        tmp.Write("to/mods/b.jar", "pack");

        // Seven files count: level.dat, r.0.0.mca, options.txt, optionsof.txt, servers.dat, p.zip
        // and s.zip; mods, config and logs stay behind. The player's options overwrite the pack's,
        // the pack's own mod is untouched, and a missing source returns 0 instead of throwing.
        Assert.Equal(7, InstanceMigrator.Migrate(tmp.Combine("from"), tmp.Combine("to")));
        Assert.Equal("player", File.ReadAllText(tmp.Combine("to", "options.txt")));
        Assert.True(File.Exists(tmp.Combine("to", "saves", "W", "region", "r.0.0.mca")));
        Assert.True(File.Exists(tmp.Combine("to", "servers.dat")));
        Assert.Equal(new[] { "b.jar" }, Directory.GetFiles(tmp.Combine("to", "mods")).Select(Path.GetFileName));
        Assert.False(Directory.Exists(tmp.Combine("to", "config")));
        Assert.False(Directory.Exists(tmp.Combine("to", "logs")));
        Assert.Equal(0, InstanceMigrator.Migrate(tmp.Combine("missing"), tmp.Combine("to")));
    }

    [Fact]
    public async Task Plan_takes_main_file_and_missing_required_dependencies()
    {
        using var tmp = new TempDir();
        var mods = tmp.Combine("mods");
        // present-1.0.jar matches the file name of pinned dependency p1, and lib-old.jar is what
        // the hash lookup reports as project lib.
        tmp.Write("mods/present-1.0.jar", "here");
        tmp.Write("mods/lib-old.jar", "lib");
        // The main version requires api and lib at their latest, present at a pinned version, and
        // lists extra as optional.
        var handler = Modrinth(new()
        {
            ["/v2/project/main/version"] = new JArray(Version("m1", "main-2.0.jar", "aaa",
                ("api", null, "required"), ("present", "p1", "required"), ("extra", null, "optional"), ("lib", null, "required"))).ToString(),
            // The hash lookup names lib-old.jar as project lib, so lib-1.1.jar is not planned beside it.
            ["/v2/version_files"] = new JObject { ["h"] = new JObject(Version("l0", "lib-old.jar", "h")) { ["project_id"] = "lib" } }.ToString(),
            ["/v2/project/lib/version"] = new JArray(Version("l1", "lib-1.1.jar", "ddd")).ToString(),
            // The dependency's own dependency points back at the main mod and is not planned twice.
            ["/v2/project/api/version"] = new JArray(Version("a1", "api-0.9.jar", "bbb", ("main", null, "required"))).ToString(),
            ["/v2/version/p1"] = Version("p1", "present-1.0.jar", "ccc", ("deep", null, "required")).ToString(),
        });

        // PlanAsync fetches the main project's versions for the game version and loader, then
        // walks required dependencies against what is already in the mods folder.
        var plan = await ModInstaller.PlanAsync(new HttpClient(handler), "main", "1.20.1", "fabric", mods, CancellationToken.None);

        Assert.Equal("main-2.0.jar", plan.MainFileName);
        // Only main and api are planned: present's file is on disk, lib is satisfied by
        // lib-old.jar, extra is optional, and api's back-reference to main is not added again.
        // Each item pairs its path under mods with the sha1 from the version's hashes.
        Assert.Equal(new[] { (Path.Combine(mods, "main-2.0.jar"), "aaa"), (Path.Combine(mods, "api-0.9.jar"), "bbb") },
            plan.Items.Select(i => (i.DestPath, i.ExpectedHash!)));
        // The download URL is taken from the file entry unchanged.
        Assert.Equal("https://cdn.modrinth.com/data/main-2.0.jar", plan.Items.First().Url);
        // Neither the optional dependency nor the present one's dependency is looked up.
        Assert.DoesNotContain(handler.Requests, r => r.RequestUri!.AbsolutePath.Contains("extra") || r.RequestUri.AbsolutePath.Contains("deep"));
    }

    [Fact]
    public async Task Search_without_a_game_version_sends_no_empty_version_group()
    {
        // One hit with a total of 1, served for the search path whatever the query string holds.
        var handler = Modrinth(new() { ["/v2/search"] = "{\"hits\":[{\"project_id\":\"p1\",\"slug\":\"sodium\"}],\"total_hits\":1}" });

        var (hits, total) = await Fuse.Core.Sources.ModrinthSource.SearchAsync(new HttpClient(handler), "", null, "fabric", null, 0, 20, CancellationToken.None);

        Assert.Equal(("sodium", 1), (Assert.Single(hits).Slug, total));
        // With no game version passed, the facets hold only the loader category and the project
        // type, each in its own group, and no empty group.
        var facets = JArray.Parse(System.Web.HttpUtility.ParseQueryString(handler.Requests.Single().RequestUri!.Query)["facets"]!);
        Assert.Equal(new[] { "[\"categories:fabric\"]", "[\"project_type:mod\"]" }, facets.Select(f => f.ToString(Newtonsoft.Json.Formatting.None)));
    }

    [Fact]
    public async Task Local_skin_places_mod_and_skin_and_is_suspended_for_other_accounts()
    {
        using var tmp = new TempDir();
        var versions = tmp.Combine("versions");
        // The loader version inherits the base, so EnsureAsync must find both the loader and the
        // game version through it, which the query check below confirms.
        tmp.Write("versions/1.20.1/1.20.1.json", "{\"id\":\"1.20.1\",\"libraries\":[]}");
        tmp.Write("versions/fab/fab.json", "{\"id\":\"fab\",\"inheritsFrom\":\"1.20.1\",\"libraries\":[{\"name\":\"net.fabricmc:fabric-loader:0.15.7\"}]}");
        var inst = tmp.Combine("instances", "fab");
        var skin = tmp.Write("skins/local/skin.png", "PNGDATA");
        var jarBytes = "jar-bytes"u8.ToArray();
        // The stub serves these bytes for any .jar URL, and the version's sha1 is computed from
        // them so the expected hash matches the download.
        var sha1 = Convert.ToHexString(SHA1.HashData(jarBytes)).ToLowerInvariant();
        var handler = Modrinth(new()
        {
            ["/v2/project/customskinloader/version"] = new JArray(Version("c1", "CustomSkinLoader_Fabric-14.22.jar", sha1)).ToString(),
        }, req => req.RequestUri!.AbsolutePath.EndsWith(".jar") ? StubHandler.Bytes(jarBytes) : null);
        var http = new HttpClient(handler);

        // EnsureAsync installs the skin mod into mods, copies the skin under the player's name and
        // writes the mod's config.
        await LocalSkinSetup.EnsureAsync(http, "fab", versions, inst, tmp.Combine("skins", "local"), "Steve", CancellationToken.None);

        var jar = Path.Combine(inst, "mods", "CustomSkinLoader_Fabric-14.22.jar");
        Assert.Equal(jarBytes, File.ReadAllBytes(jar));
        Assert.Contains(handler.Requests, r => r.RequestUri!.Query.Contains("fabric") && r.RequestUri.Query.Contains("1.20.1"));
        Assert.Equal("PNGDATA", File.ReadAllText(Path.Combine(inst, "CustomSkinLoader", "LocalSkin", "skins", "Steve.png")));
        // There is no cape source, so no cape file is written.
        Assert.False(File.Exists(Path.Combine(inst, "CustomSkinLoader", "LocalSkin", "capes", "Steve.png")));
        var config = JObject.Parse(File.ReadAllText(Path.Combine(inst, "CustomSkinLoader", "CustomSkinLoader.json")));
        // The first load-list entry points skins at the username-named file in the local folder.
        Assert.Equal("LocalSkin/skins/{USERNAME}.png", config["loadlist"]![0]!["skin"]!.ToString());

        // SuspendForExternal renames the jar with a .disabled suffix so other accounts launch
        // without it; RestoreForLocal renames it back.
        LocalSkinSetup.SuspendForExternal(inst);
        Assert.False(File.Exists(jar));
        Assert.True(File.Exists(jar + ".disabled"));
        LocalSkinSetup.RestoreForLocal(inst);
        Assert.True(File.Exists(jar));
        Assert.False(File.Exists(jar + ".disabled"));

        // With the mod in place nothing is fetched again; a removed skin leaves the instance too.
        var before = handler.Requests.Count;
        File.Delete(skin);
        await LocalSkinSetup.EnsureAsync(http, "fab", versions, inst, tmp.Combine("skins", "local"), "Steve", CancellationToken.None);
        Assert.Equal(before, handler.Requests.Count);
        Assert.False(File.Exists(Path.Combine(inst, "CustomSkinLoader", "LocalSkin", "skins", "Steve.png")));
    }
}
