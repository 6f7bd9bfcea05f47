/*
 * Checks that ModScanner reads Fabric jars, enabled or ".disabled", while ignoring other files and
 * unreadable archives, and returns nothing for a missing folder. VersionRange.Matches is also
 * checked against the range forms that mod metadata uses.
 */
using Fuse.Core.ModConflict;

namespace FuseCore.Tests;

public class ModScannerTests
{
    [Fact]
    public void Scan_ReadsFabricJars_IncludingDisabled_SkipsOthers()
    {
        using var dir = new TempDir();
        TestJars.FabricMod(dir.Combine("mods"), "sodium.jar", "sodium", "0.5.3", ""","depends":{"minecraft":["1.20.x"],"fabricloader":">=0.14"}""");
        TestJars.FabricMod(dir.Combine("mods"), "old.jar.disabled", "old", "1.0.0");
        dir.Write("mods/notes.txt", "x");
        // A file with a .jar extension that is not a zip must be skipped without failing the scan.
        dir.Write("mods/broken.jar", "not a zip");

        var mods = ModScanner.Scan(dir.Combine("mods")).OrderBy(m => m.Id).ToList();

        Assert.Equal(new[] { "old", "sodium" }, mods.Select(m => m.Id));
        Assert.True(mods[0].Disabled);
        var sodium = mods[1];
        Assert.Equal("0.5.3", sodium.Version);
        Assert.Equal("1.20.x", sodium.Depends["minecraft"]);
        // A SHA-1 digest as hex is 40 characters.
        Assert.Equal(40, sodium.Sha1.Length);
        Assert.Empty(ModScanner.Scan(dir.Combine("nope")));
    }

    /// <summary>
    /// 1.200.1 fails "1.20.x" because the match is per segment, not a text prefix; "0.38.0-alpha"
    /// passes "&lt;0.38.0" because a pre-release sorts before its release; an empty version never
    /// matches a bounded range.
    /// </summary>
    [Theory]
    [InlineData("1.20.1", ">=1.20", true)]
    [InlineData("1.19.4", ">=1.20", false)]
    [InlineData("1.20.1", "1.20.x", true)]
    [InlineData("1.200.1", "1.20.x", false)]
    [InlineData("1.4.9", "~1.4.0", true)]
    [InlineData("1.5.0", "~1.4.0", false)]
    [InlineData("2.9.0", "^2.0.0", true)]
    [InlineData("3.0.0", "^2.0.0", false)]
    [InlineData("1.5.0", ">1.1.0 <2.0.0", true)]
    [InlineData("2.0.0", ">1.1.0 <2.0.0", false)]
    [InlineData("0.38.0-alpha", "<0.38.0", true)]
    [InlineData("", ">=1.0", false)]
    [InlineData("anything", "*", true)]
    public void VersionRange_Matches(string version, string constraint, bool expected)
        => Assert.Equal(expected, VersionRange.Matches(version, constraint));
}
