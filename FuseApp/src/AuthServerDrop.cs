using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Fuse.App.Panels;
using Fuse.Core.Accounts;

namespace Fuse.App
{
    /// <summary>
    /// 把皮肤站链接拖到悬浮球或面板上：识别 authlib-injector 的拖拽格式或 https 地址，
    /// 探测站点后打开登录页并填好这个站点。
    /// </summary>
    public static class AuthServerDrop
    {
        private const string Prefix = "authlib-injector:yggdrasil-server:";

        public static bool TryGetUrl(IDataObject data) => TryGetUrl(data, out _);

        public static bool TryGetUrl(IDataObject data, out string url)
        {
            url = "";
            var text = (data.GetDataPresent(DataFormats.UnicodeText) ? data.GetData(DataFormats.UnicodeText) : null) as string
                       ?? (data.GetDataPresent(DataFormats.Text) ? data.GetData(DataFormats.Text) : null) as string;
            if (string.IsNullOrWhiteSpace(text)) return false;
            text = text.Trim();
            // The authlib-injector drag format carries the API root URL-encoded after the prefix.
            if (text.StartsWith(Prefix, StringComparison.OrdinalIgnoreCase))
                text = Uri.UnescapeDataString(text.Substring(Prefix.Length));
            if (!Uri.TryCreate(text, UriKind.Absolute, out var uri) || uri.Scheme != Uri.UriSchemeHttps) return false;
            url = text;
            return true;
        }

        public static async Task AddAsync(string url, Window owner)
        {
            try
            {
                var server = await ExternalAuth.ProbeAsync(AppServices.Http, url, CancellationToken.None);
                // The login page reads and clears this when it is created.
                LoginPanel.PendingExternalSite = server.ApiRoot;
                var widget = owner as WidgetWindow ?? AppServices.Widget;
                if (widget == null) return;
                // An open login page is closed first so the new one opens with this site filled in.
                if (PanelWindow.OpenPanels.TryGetValue("login", out var existing)) existing.Close();
                PanelWindow.ShowPanel("login", new Point(0, 0), false, widget);
            }
            catch (Exception ex)
            {
                Toast.ShowNearOrb("无法添加认证服务器：" + ex.Message);
            }
        }
    }
}
