namespace Fuse.Core.Installer;

/// <summary>What <see cref="VersionDoctor"/> found for one version folder.</summary>
public sealed class VersionAudit
{
    public string VersionId { get; set; } = "";
    public List<string> Issues { get; set; } = new List<string>();
    /// <summary>"vanilla" / "fabric" / "forge" / "neoforge".</summary>
    public string Kind { get; set; } = "vanilla";
    public string GameVersion { get; set; } = "";
    public string? LoaderVersion { get; set; }

    public bool NeedsRepair => Issues.Count > 0;

    /// <summary>The issues in one line, e.g. "客户端 jar、3 个库文件".</summary>
    public string Summary => string.Join("、", Issues);
}
