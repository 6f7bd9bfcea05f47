/*
 * Escapes arguments into one command-line string, following the backslash-and-quote rules of the
 * Windows argument parser.
 */
namespace Fuse.Core.Versioning;

using System.Text;

/// <summary>
/// Windows 命令行参数转义（PCL McLaunchArgumentConvert.ConvertToWindowsArg 等价）。
/// Process.Start 传数组；此方法用于拼接脚本命令行字符串。
/// </summary>
public static class WindowsArgQuoter
{
    public static string Join(IEnumerable<string> args) => string.Join(" ", args.Select(a => Quote(a)));

    /// <summary>单参数，任意用户内容可安全传递，含内部引号的转义。</summary>
    public static string Quote(string arg, bool alwaysQuote = false)
    {
        // Empty input becomes a pair of quotes, so it still counts as one argument.
        if (arg.Length == 0) return "\"\"";
        if (!alwaysQuote && !arg.Contains(' ') && !arg.Contains('\t') && !arg.Contains('"')) return arg;

        // Backslashes are counted and doubled only when a quote follows them or at the closing
        // quote: a\"b becomes "a\\\"b", and C:\dir\ with forced quoting becomes "C:\dir\\".
        var sb = new StringBuilder();
        sb.Append('"');
        int slashes = 0;
        foreach (var c in arg)
        {
            if (c == '\\') { slashes++; continue; }
            if (c == '"')
            {
                sb.Append('\\', slashes * 2 + 1);
                slashes = 0;
                sb.Append('"');
                continue;
            }
            sb.Append('\\', slashes);
            slashes = 0;
            sb.Append(c);
        }
        sb.Append('\\', slashes * 2);
        sb.Append('"');
        return sb.ToString();
    }
}
