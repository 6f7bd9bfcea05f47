/*
 * Joins the final JVM arguments, the main class and the game arguments into one command-line
 * string, escaping each through WindowsArgQuoter and separating them with single spaces.
 */
namespace Fuse.Core.Versioning;

using System.Text;

/// <summary>
/// 拼启动脚本命令行（对标 PCL ModLaunch.Launch Command 拼接）：
/// -cp 之后的值总是加引号，其余参数按需加引号，经 WindowsArgQuoter 转义。
/// </summary>
public static class CommandLineBuilder
{
    public static string Build(McVersion version, IReadOnlyList<string> jvm, IReadOnlyList<string> game)
    {
        var sb = new StringBuilder();
        AppendArgs(sb, jvm);
        if (sb.Length > 0) sb.Append(' ');
        sb.Append(WindowsArgQuoter.Quote(version.MainClass, false));
        foreach (var g in game) sb.Append(' ').Append(WindowsArgQuoter.Quote(g));
        return sb.ToString();
    }

    private static void AppendArgs(StringBuilder sb, IEnumerable<string> args)
    {
        bool cpFlag = false;
        foreach (var a in args)
        {
            if (sb.Length > 0) sb.Append(' ');
            sb.Append(cpFlag ? WindowsArgQuoter.Quote(a, true) : WindowsArgQuoter.Quote(a));
            // Set after appending, so quoting is forced on the argument that follows -cp, such as
            // the classpath, even when it has no spaces.
            cpFlag = a == "-cp";
        }
    }
}
