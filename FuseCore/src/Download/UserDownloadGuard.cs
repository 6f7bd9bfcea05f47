namespace Fuse.Core.Download;

/// <summary>
/// Checks a user-entered download before it starts (and again when the queue runs it, since
/// tasks.json can be edited). The messages are shown to the user as they are.
/// </summary>
public static class UserDownloadGuard
{
    public static void Validate(string url, string destPath)
    {
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttp && uri.Scheme != Uri.UriSchemeHttps) ||
            string.IsNullOrEmpty(uri.Host))
            throw new InvalidOperationException("下载地址必须是完整的 http/https 链接");
        if (string.IsNullOrWhiteSpace(destPath) || !Path.IsPathRooted(destPath) || Path.GetFileName(destPath).Length == 0)
            throw new InvalidOperationException("保存位置必须是带文件名的完整路径");

        var full = Path.GetFullPath(destPath);
        foreach (var folder in new[] { Environment.SpecialFolder.Windows, Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86 })
        {
            var root = Environment.GetFolderPath(folder);
            if (root.Length == 0) continue;
            if (full.StartsWith(root.TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase))
                throw new InvalidOperationException("不能保存到系统目录：" + root);
        }
    }
}
