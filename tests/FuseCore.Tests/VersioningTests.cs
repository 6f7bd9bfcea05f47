/*
 * Checks the versioning code against files built in a fresh temp folder: the servers.dat round
 * trip, how a version JSON is merged with the one it inherits from, and what the installed-version
 * scan reports for each version. Each test builds its own folder tree with TempDir.Write, calls
 * the code once or twice, then asserts on the result, so no test depends on another or on a real
 * game folder.
 */
using Fuse.Core.Versioning;

namespace FuseCore.Tests;

public class VersioningTests
{
    [Fact]
    public void ServersDat_WriteThenRead_KeepsEntriesInOrder()
    {
        using var dir = new TempDir();
        var path = dir.Combine("servers.dat");
        // The entries mix a bracketed IPv6 address, a hidden flag and a non-ASCII name, so the
        // round trip covers each kind of field; only the first sets a fourth field.
        var servers = new List<ServerEntry>
        {
            new("Home", "127.0.0.1:25565", false, "aWNvbg=="),
            new("Hidden one", "[::1]:25566", true),
            new("服务器", "mc.example.org", false),
        };

        ServersDat.Write(path, servers);
        ServersDat.Write(path, servers);   // over an existing file, which is kept as .bak

        // The list read back must equal the written one item by item and in the same order, and
        // the second write must have left the earlier file beside it as servers.dat.bak.
        Assert.Equal(servers, ServersDat.Read(path));
        Assert.True(File.Exists(path + ".bak"));
        // A file that does not exist reads as an empty list, not an error.
        Assert.Empty(ServersDat.Read(dir.Combine("missing.dat")));
    }

    [Fact]
    public void Load_MergesChildOverParent_LibrariesChildFirst()
    {
        using var dir = new TempDir();
        // The parent supplies the Java version and lwjgl; the child fab adds inheritsFrom, its own
        // main class, arguments and library.
        dir.Write("versions/1.20.1/1.20.1.json", """
            {"id":"1.20.1","mainClass":"net.minecraft.client.main.Main","type":"release","assets":"5",
             "javaVersion":{"component":"java-runtime-gamma","majorVersion":17},
             "arguments":{"game":["--username","${auth_player_name}"],"jvm":["-cp","${classpath}"]},
             "libraries":[{"name":"org.lwjgl:lwjgl:3.3.1"}]}
            """);
        dir.Write("versions/fab/fab.json", """
            {"id":"fab","inheritsFrom":"1.20.1","mainClass":"net.fabricmc.loader.impl.launch.knot.KnotClient",
             "arguments":{"game":[],"jvm":["-DFabricMcEmu=net.minecraft.client.main.Main"]},
             "libraries":[{"name":"net.fabricmc:fabric-loader:0.15.0"}]}
            """);

        var v = VersionJsonLoader.Load(dir.Combine("versions"), "fab");

        Assert.Equal("fab", v.Id);
        Assert.Equal("net.fabricmc.loader.impl.launch.knot.KnotClient", v.MainClass);
        Assert.Equal(17, v.JavaVersion!.MajorVersion);
        // fab has no jar of its own, so Jar resolves to the parent's id, 1.20.1.
        Assert.Equal("1.20.1", v.Jar);
        // Merged libraries put the child's before the parent's: fabric-loader first, then lwjgl.
        Assert.Equal(new[] { "net.fabricmc:fabric-loader:0.15.0", "org.lwjgl:lwjgl:3.3.1" }, v.Libraries.Select(l => l.Name));
        // The child's JVM argument sits at index 0 of the merged list.
        Assert.Equal("-DFabricMcEmu=net.minecraft.client.main.Main", v.Arguments!.Jvm[0].Values[0]);

        // A cycle in the inheritance chain is refused rather than followed forever.
        dir.Write("versions/a/a.json", """{"id":"a","inheritsFrom":"b"}""");
        dir.Write("versions/b/b.json", """{"id":"b","inheritsFrom":"a"}""");
        // Loading a, which needs b, which needs a again, must throw InvalidOperationException.
        Assert.Throws<InvalidOperationException>(() => VersionJsonLoader.Load(dir.Combine("versions"), "a"));
    }

    [Fact]
    public void Scan_ListsEachVersionWithJavaJarAndMods()
    {
        using var dir = new TempDir();
        dir.Write("versions/1.20.1/1.20.1.json", """{"id":"1.20.1","releaseTime":"2023-06-12T00:00:00+00:00","javaVersion":{"majorVersion":17}}""");
        dir.Write("versions/1.20.1/1.20.1.jar", "jar");
        dir.Write("versions/fab/fab.json", """{"id":"fab","inheritsFrom":"1.20.1","releaseTime":"2023-07-01T00:00:00+00:00"}""");
        dir.Write("versions/1.8.9/1.8.9.json", """{"id":"1.8.9","releaseTime":"2015-12-03T09:24:39+00:00"}""");
        // A folder with no JSON is not a version, so the scan yields three entries, not four.
        dir.Write("versions/broken/readme.txt", "no json");
        dir.Write("instances/fab/mods/a.jar", "x");
        // The .disabled jar is not counted, which is why fab reports one mod.
        dir.Write("instances/fab/mods/b.jar.disabled", "x");

        var list = InstalledVersionScanner.Scan(dir.Combine("versions"), dir.Combine("instances"), dir.Combine("libraries"));

        // Order follows releaseTime, fab's being the latest and 1.8.9's the oldest.
        Assert.Equal(new[] { "fab", "1.20.1", "1.8.9" }, list.Select(v => v.Id));   // newest first
        Assert.Equal(17, list[0].JavaMajor);                               // inherited
        Assert.True(list[0].HasClientJar);                                 // the parent's jar
        Assert.Equal(1, list[0].ModsCount);
        // 1.20.1 has no instances folder, so its count is zero.
        Assert.Equal(0, list[1].ModsCount);
    }

    [Fact]
    public void Scan_ExternalIsolatedVersionCountsItsFolderOnce()
    {
        using var dir = new TempDir();
        dir.Write("versions/iso/iso.json", "{}");
        // In the external layout the mods folder sits inside the version folder itself.
        dir.Write("versions/iso/mods/a.jar", "12345");

        var v = Assert.Single(InstalledVersionScanner.Scan(dir.Combine("versions"), dir.Combine("instances"), dir.Combine("libraries"), externalLayout: true));

        // 7 bytes is the 2-byte iso.json plus the 5-byte a.jar; counting the mods folder a second
        // time would give 12.
        Assert.Equal(7, v.SizeBytes);
        Assert.Equal(1, v.ModsCount);
    }
}
