namespace Fuse.Core.Java;

/// <summary>A Java installation: its home folder, version and where it was found.</summary>
public sealed class JavaRuntime
{
    public string Home { get; init; } = "";
    public string VersionString { get; init; } = "";
    public int MajorVersion { get; init; }
    public string Source { get; init; } = "";

    /// <summary>Home\bin\java.exe; the game itself is started with javaw.exe beside it.</summary>
    public string JavaExecutable => Path.Combine(Home, "bin", "java.exe");
}
