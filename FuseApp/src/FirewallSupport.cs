/*
 * Checks for a Windows Defender Firewall inbound rule that allows TCP for a given javaw
 * executable, and creates it when missing, by running netsh. EnsureRuleAsync first asks
 * RuleExists, which reads netsh's rule listing. Only when no rule is found does it launch an
 * elevated netsh to add one, then runs RuleExists again to confirm. Every failure path returns
 * false instead of throwing.
 */
using System;
using System.Diagnostics;
using System.Threading.Tasks;

namespace Fuse.App
{
    /// <summary>
    /// 查/建 Windows Defender 防火墙入站规则,让 javaw 监听的端口不被「阻止未经过身份验证的入站请求」卡住。
    /// 没有防火墙规则,hosted 端口、Direct、UPnP 都可能映射失败。
    /// </summary>
    ///
    /// 建规则要管理员权限 —— 走 verb=runas 一次性提权,用户点一次 UAC 之后全程不再弹。
    internal static class FirewallSupport
    {
        /// <summary>
        /// The lookup and the add both use this exact name, so changing it makes rules created
        /// under the old name invisible to RuleExists.
        /// </summary>
        private const string RuleName = "Fuse Launcher (Minecraft)";

        /// <summary>按名字查有没有放行的入站规则,查不到就返回 false。</summary>
        public static bool RuleExists()
        {
            try
            {
                var psi = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = "advfirewall firewall show rule name=\"" + RuleName + "\"",
                    UseShellExecute = false,
                    CreateNoWindow = true,
                    RedirectStandardOutput = true
                };
                using var p = Process.Start(psi);
                if (p is null) return false;
                // The output is read to the end before waiting, so a full redirected pipe cannot
                // block netsh; the 3 second wait only bounds the exit after that.
                var output = p.StandardOutput.ReadToEnd();
                p.WaitForExit(3000);
                // The rule counts as present only when its name appears in the output and the
                // Chinese no-match message does not.
                return output.Contains(RuleName) && !output.Contains("没有与指定标准匹配的规则");
            }
            catch (Exception) { return false; }
        }

        /// <summary>需要时给 javaw 加一条放行它的入站规则;要 UAC 提权,失败就返回 false,调用方继续尝试 UPnP/中继。</summary>
        public static Task<bool> EnsureRuleAsync(string javawPath)
        {
            if (RuleExists()) return Task.FromResult(true);
            try
            {
                // A quote inside the path would end the quoted program= value early, so such paths
                // are refused.
                if (javawPath != null && javawPath.IndexOf('"') >= 0) return Task.FromResult(false);
                var exe = "\"" + javawPath + "\"";
                var args = $"advfirewall firewall add rule name=\"{RuleName}\" dir=in action=allow protocol=TCP program={exe} enable=yes profile=any";
                // UseShellExecute must be true for Verb=runas to raise the UAC prompt; a declined
                // prompt makes Process.Start throw, which the outer catch turns into false.
                var psi = new ProcessStartInfo
                {
                    FileName = "netsh",
                    Arguments = args,
                    UseShellExecute = true,
                    Verb = "runas",
                    CreateNoWindow = true,
                    WindowStyle = ProcessWindowStyle.Hidden
                };
                var p = Process.Start(psi);
                if (p is null) return Task.FromResult(false);
                return Task.Run(() =>
                {
                    // The elevated process's output cannot be captured, so success is judged by
                    // querying the rule again after waiting up to 30 seconds on a pool thread.
                    try { p.WaitForExit(30000); return RuleExists(); }
                    catch (Exception) { return false; }
                    finally { p.Dispose(); }
                });
            }
            catch (Exception) { return Task.FromResult(false); }
        }
    }
}
