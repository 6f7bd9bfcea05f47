/*
 * Maps a local TCP port to a public port on the router through Windows' NATUPnP COM object,
 * reached by late binding. AddMapping removes any earlier mapping, then tries up to 10 random
 * external ports. The first one the router accepts is stored in _mappedExternalPort, and that
 * field is all RemoveMapping and Dispose use to delete the mapping again. Failures come back as
 * UpnpResult values with a short reason, not as exceptions.
 */
using System;
using System.Reflection;
using Fuse.Core.Multiplayer;

namespace Fuse.App
{
    /// <summary>
    /// On failure ExternalPort is 0 and Error holds a reason of at most 120 characters.
    /// </summary>
    public sealed record UpnpResult(bool Success, int ExternalPort, string? Error);

    /// <summary>
    /// 通过 UPnP 把本机端口映射到公网,让朋友不用任何第三方软件就能连进来。
    /// 用 COM 的 NATUPnP。
    /// 路由器不支持 UPnP 或关了 UPnP 时,Success=false,调用方再走备用方案。
    /// </summary>
    internal sealed class UpnpSupport : IDisposable
    {
        private const string Description = "Fuse Launcher (Minecraft 联机)";

        /// <summary>
        /// 0 means no mapping is held; otherwise it is the external port to remove.
        /// </summary>
        private int _mappedExternalPort;

        /// <summary>把本机端口映射到公网,失败时返回 Success=false 并附带原因。</summary>
        public UpnpResult AddMapping(int internalPort)
        {
            // The previous mapping is cleared first, so one instance holds at most one mapping.
            RemoveMapping();
            try
            {
                // A null StaticPortMappingCollection is how NATUPnP reports that no UPnP gateway
                // answered.
                var nat = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.NATUPnP"));
                var collection = nat?.GetType().InvokeMember("StaticPortMappingCollection",
                    BindingFlags.GetProperty, null, nat, null);
                if (collection is null)
                    return new UpnpResult(false, 0, "路由器不支持 UPnP 或已关闭(双层 NAT 也会这样)");

                var localIp = Ipv6Probe.GetLocalIPv4();
                if (string.IsNullOrEmpty(localIp))
                    return new UpnpResult(false, 0, "取不到本机内网 IPv4 地址");

                var rng = new Random();
                // Random.Next excludes its upper bound, so ports fall in 49152 to 65534; the first
                // attempt uses the port picked before the loop.
                var ext = rng.Next(49152, 65535);
                for (var attempt = 0; attempt < 10; attempt++)
                {
                    var externalPort = attempt == 0 ? ext : rng.Next(49152, 65535);
                    try
                    {
                        collection.GetType().InvokeMember("Add", BindingFlags.InvokeMethod, null, collection,
                            [externalPort, "TCP", internalPort, localIp, true, Description]);
                        _mappedExternalPort = externalPort;
                        return new UpnpResult(true, externalPort, null);
                    }
                    catch (Exception ex)
                    {
                        // 端口被占用就换一个再试,最后一次尝试失败才往上报
                        if (attempt == 9)
                            return new UpnpResult(false, 0, "UPnP 添加映射失败: " + Short(ex.Message));
                    }
                }
                return new UpnpResult(false, 0, "UPnP 添加映射失败");
            }
            catch (Exception ex)
            {
                return new UpnpResult(false, 0, "UPnP 不可用: " + Short(ex.Message));
            }
        }

        public void RemoveMapping()
        {
            // The finally resets the port even if Remove throws, so a later call does not retry a
            // mapping that may already be gone.
            if (_mappedExternalPort is 0) return;
            try
            {
                var nat = Activator.CreateInstance(Type.GetTypeFromProgID("HNetCfg.NATUPnP"));
                var collection = nat?.GetType().InvokeMember("StaticPortMappingCollection",
                    BindingFlags.GetProperty, null, nat, null);
                collection?.GetType().InvokeMember("Remove", BindingFlags.InvokeMethod, null, collection,
                    [_mappedExternalPort, "TCP"]);
            }
            catch (Exception) { }
            finally { _mappedExternalPort = 0; }
        }

        public void Dispose() => RemoveMapping();

        private static string Short(string message)
        {
            message = message.Replace("\r", " ").Replace("\n", " ").Trim();
            // Line breaks are flattened and the text is cut at 120 characters so the reason fits
            // on one line.
            return message.Length <= 120 ? message : message.Substring(0, 120);
        }
    }
}
