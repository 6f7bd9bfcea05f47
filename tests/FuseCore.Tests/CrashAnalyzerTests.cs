using Fuse.App;

namespace FuseCore.Tests;

public class CrashAnalyzerTests
{
    [Fact]
    public void CrashReportNamesTheModAndKeepsTheErrorLines()
    {
        using var dir = new TempDir();
        var instance = dir.Combine("instance");
        var mods = dir.Combine("instance", "mods");
        TestJars.FabricMod(mods, "lithium-0.11.jar", "lithium", "0.11");
        TestJars.FabricMod(mods, "sodium-0.5.jar", "sodium", "0.5");
        // With the two mods in place but no crash report or log yet, Analyze returns null rather
        // than an empty result.
        Assert.Null(CrashAnalyzer.Analyze(instance, mods));

        // This log blames sodium, so the log wins only when no crash report exists, as the second
        // half shows.
        dir.Write("instance/logs/latest.log", "[Render thread/ERROR]: mixin apply failed in sodium\n");
        var report = dir.Write("instance/crash-reports/crash-2026-01-01_10.00.00-client.txt",
            "---- Minecraft Crash Report ----\n" +
            "Description: Ticking entity\n" +
            "java.lang.NullPointerException: Cannot invoke \"Object.hashCode()\"\n" +
            "\tat me.jellysquid.mods.lithium.common.world.WorldHelper.tick(WorldHelper.java:42)\n" +
            "Caused by: java.lang.IllegalStateException: bad state\n" +
            "-- System Details --\n\tFabric Mods: \n\t\tsodium: Sodium 0.5\n");

        // The crash report wins over latest.log: only a mod named above its system details is a suspect.
        var result = CrashAnalyzer.Analyze(instance, mods)!;
        Assert.Equal(report, result.SourceFile);
        // Lithium is matched through the package in the stack frame, not through a mod id on a
        // line of its own.
        Assert.Equal("lithium", Assert.Single(result.Suspects).Id);
        Assert.Contains("Caused by: java.lang.IllegalStateException", result.Excerpt);
        Assert.Contains("at me.jellysquid.mods.lithium", result.Excerpt);
        // The header lines such as Description stay out; only exception, cause and frame lines
        // make the excerpt.
        Assert.DoesNotContain("Description", result.Excerpt);

        // Without a crash report the log is read.
        File.Delete(report);
        result = CrashAnalyzer.Analyze(instance, mods)!;
        Assert.EndsWith("latest.log", result.SourceFile);
        Assert.Equal("sodium", Assert.Single(result.Suspects).Id);
    }
}
