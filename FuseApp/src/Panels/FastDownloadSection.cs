/*
 * Builds a WPF panel where the user pastes a direct link, picks a save location, can enter a
 * SHA-256 value, and queues a download. Each URL edit runs UpdateFileName, which uses
 * FileNameFromUrl and the remembered PreviousUrl to keep an auto-filled save path in step with the
 * link until the user renames the file. The start button goes through Start to the async Download.
 * Download probes the link with a HEAD request, resolves the final file path, and rejects HTML
 * responses, failed guard checks and sizes over 2 GiB before enqueuing a task record. Every result
 * or error is written to one hint line whose colour comes from theme resources.
 */
using System;
using System.Linq;
using System.IO;
using System.Collections.Generic;
using System.Net.Http;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;
using Newtonsoft.Json.Linq;
using Fuse.Core.Download;

namespace Fuse.App.Panels
{
    // "高速下载" 区：贴直链 → 选保存位置 → 开始下载。
    // - 文件名按 URL 即时派生填进保存路径，用户当场能看见、能改。
    // - 校验值放在「保存位置」下面，并说清楚它是可选的。
    // - 提示文字走 DynamicResource，换皮时一起走。
    public sealed class FastDownloadSection : UserControl
    {
        /// <summary>
        /// Start reads these boxes on each click; _hint is the single status line that Hint
        /// rewrites.
        /// </summary>
        private readonly TextBox _url;
        private readonly TextBox _path;
        private readonly TextBox _hash;
        private readonly TextBlock _hint;

        // 上一次派生文件名所用的下载地址。切换 URL 时用它判断用户是不是碰过路径：
        // 只有还停在派生值上，切换 URL 才跟着变；自己起过名就一律不动。
        private string PreviousUrl { get; set; } = "";

        public FastDownloadSection()
        {
            var body = new StackPanel();
            body.Children.Add(new TextBlock
            {
                Text = "粘贴直链，即刻获取", FontSize = 11.5,
                Foreground = (Brush)Application.Current.Resources["TextPrimaryBrush"],
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 0, 0, 10)
            });

            body.Children.Add(FieldLabel("下载地址"));
            _url = Input("下载地址");
            // Every text change, typed or pasted, re-derives the file name, so the save path
            // follows the link while it is still the auto-filled one.
            _url.TextChanged += (_, _) => UpdateFileName();
            body.Children.Add(_url);

            body.Children.Add(FieldLabel("保存到"));
            var pathRow = new Grid { Margin = new Thickness(0, 4, 0, 0) };
            pathRow.ColumnDefinitions.Add(new ColumnDefinition());
            pathRow.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Input's argument becomes only the automation name, and the next call replaces it.
            // The box text starts empty, so the first usable URL takes UpdateFileName's empty
            // branch and gets the default Downloads folder.
            _path = Input(DefaultDirectory());
            _path.Margin = new Thickness(0);
            AutomationProperties.SetName(_path, "保存位置");
            Grid.SetColumn(_path, 0);
            pathRow.Children.Add(_path);
            var browse = new Button
            {
                Content = "浏览", Style = (Style)Application.Current.Resources["ChipButton"],
                Margin = new Thickness(8, 0, 0, 0), Padding = new Thickness(12, 6, 12, 6)
            };
            AutomationProperties.SetName(browse, "选择保存位置");
            browse.Click += (_, _) => Browse();
            Grid.SetColumn(browse, 1);
            pathRow.Children.Add(browse);
            body.Children.Add(pathRow);

            var hashPanel = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            hashPanel.Children.Add(new TextBlock
            {
                Text = "SHA-256 校验值（可选）", FontSize = 11,
                Foreground = Secondary, Margin = new Thickness(0, 0, 0, 6)
            });
            hashPanel.Children.Add(new TextBlock
            {
                Text = "发布者提供了校验值就填上，下载完成会自动核对，防止文件被篡改或下坏。",
                FontSize = 10.5, Foreground = Secondary, Opacity = 0.75,
                TextWrapping = TextWrapping.Wrap, Margin = new Thickness(0, 2, 0, 0)
            });
            body.Children.Add(hashPanel);
            _hash = Input("校验值");
            _hash.Margin = new Thickness(0, 4, 0, 8);
            body.Children.Add(_hash);

            var start = new Button
            {
                Content = "开始下载", Style = (Style)Application.Current.Resources["PillPrimary"],
                Height = 38, HorizontalAlignment = HorizontalAlignment.Left,
                Padding = new Thickness(28, 0, 28, 0)
            };
            AutomationProperties.SetName(start, "开始下载");
            start.Click += (_, _) => Start();
            body.Children.Add(start);

            _hint = new TextBlock
            {
                FontSize = 11, Foreground = Secondary, TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            };
            body.Children.Add(_hint);

            // 地址框为空时右键：剪贴板里是 http(s) 链接就直接填进来。
            _url.PreviewMouseRightButtonUp += (_, _) =>
            {
                // Filling from the clipboard only when the box is empty means a right-click never
                // overwrites a link already typed. Text without an http or https prefix is
                // ignored.
                if (_url.Text.Length != 0 || !Clipboard.ContainsText()) return;
                var text = Clipboard.GetText().Trim();
                if (text.StartsWith("http://", StringComparison.OrdinalIgnoreCase) ||
                    text.StartsWith("https://", StringComparison.OrdinalIgnoreCase))
                {
                    _url.Text = text;
                    UpdateFileName();
                }
            };

            var title = new TextBlock
            {
                Text = "高速下载", FontSize = 12.5, FontWeight = FontWeights.SemiBold,
                HorizontalAlignment = HorizontalAlignment.Center, Margin = new Thickness(0, 0, 0, 8),
            };
            title.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
            var inner = new StackPanel();
            inner.Children.Add(title);
            inner.Children.Add(new Border { Style = (Style)Application.Current.Resources["OptRow"], Child = body });
            Content = inner;
        }

        private static Brush Secondary => (Brush)Application.Current.Resources["TextSecondaryBrush"];

        private static TextBlock FieldLabel(string text) => new()
        {
            Text = text, FontSize = 11,
            Foreground = Secondary,
            Margin = new Thickness(0, 10, 0, 6)
        };

        private static TextBox Input(string name)
        {
            var box = new TextBox { Style = (Style)Application.Current.Resources["DarkInput"] };
            AutomationProperties.SetName(box, name);
            return box;
        }

        /// <summary>
        /// Resolves to the Downloads folder under the user profile, for example
        /// C:\Users\name\Downloads. The folder is not checked for existence here.
        /// </summary>
        private static string DefaultDirectory() =>
            System.IO.Path.Combine(System.Environment.GetFolderPath(
                System.Environment.SpecialFolder.UserProfile), "Downloads");

        private void Browse()
        {
            // The dialog opens in the folder part of the current path only if that folder exists,
            // otherwise in the default folder. For example, "D:\Dl\a.zip" opens in "D:\Dl", while
            // a bare "D:\Dl" yields "D:\". Cancelling leaves the path untouched.
            using var dialog = new System.Windows.Forms.SaveFileDialog
            {
                FileName = SuggestFileName(),
                InitialDirectory = string.IsNullOrWhiteSpace(System.IO.Path.GetDirectoryName(_path.Text))
                    ? DefaultDirectory()
                    : Directory.Exists(System.IO.Path.GetDirectoryName(_path.Text))
                        ? System.IO.Path.GetDirectoryName(_path.Text)!
                        : DefaultDirectory(),
                Filter = "所有文件 (*.*)|*.*"
            };
            if (dialog.ShowDialog(new DialogKit.OwnerHandle(DialogKit.HandleOf(Window.GetWindow(this))))
                != System.Windows.Forms.DialogResult.OK) return;
            // A name picked here usually differs from the derived one, so later URL changes stop
            // rewriting the path.
            _path.Text = dialog.FileName;
        }

        private string SuggestFileName()
        {
            var derived = FileNameFromUrl(_url.Text);
            // Only the dialog suggestion falls back to "download.bin"; the path box itself is
            // never filled with that name.
            return derived.Length == 0 ? "download.bin" : derived;
        }

        /// <summary>
        /// 下载地址的最后一段路径。拿不出来就返回 ""，不编文件名。
        /// </summary>
        internal static string FileNameFromUrl(string? url)
        {
            if (string.IsNullOrWhiteSpace(url)) return "";
            // Relative or malformed input yields "" rather than a guessed name.
            if (!Uri.TryCreate(url.Trim(), UriKind.Absolute, out var uri) || uri is null) return "";

            // 取最后一段路径；查询串、#片段本来就留不进路径段。
            var lastSegment = uri.AbsolutePath
                .TrimEnd('/').Split('/').LastOrDefault() ?? "";
            // An empty segment (a root URL such as "/") or one longer than 200 characters gives
            // up. Example: AbsolutePath "/files/my%20app.zip/" trims to "my%20app.zip".
            if (lastSegment.Length == 0 || lastSegment.Length > 200) return "";

            // Percent-decoding turns "my%20app.zip" into "my app.zip". If decoding throws, the
            // still-encoded text is kept.
            try { lastSegment = Uri.UnescapeDataString(lastSegment); } catch (UriFormatException) { /* 收原值 */ }

            // 有非法字符就放弃派生，让用户自己起名。
            if (lastSegment.IndexOfAny(Path.GetInvalidFileNameChars()) >= 0) return "";
            return lastSegment;
        }

        private void UpdateFileName()
        {
            // When the new URL yields no name, the method returns before PreviousUrl is updated.
            // The next comparison then still uses the last URL that did produce a name.
            var derived = FileNameFromUrl(_url.Text);
            if (derived.Length == 0) return;

            var current = _path.Text.Trim();
            if (current.Length == 0)
            {
                // 保存位置为空：拼默认目录 + 新文件名。
                _path.Text = System.IO.Path.Combine(DefaultDirectory(), derived);
                PreviousUrl = _url.Text;
                return;
            }

            // Example: the path is "D:\Dl\a.zip", the previous URL gave "a.zip" and the new one
            // gives "b.zip", so the path becomes "D:\Dl\b.zip". If the user had renamed the file
            // to "mine.zip", nothing changes.
            var currentName = System.IO.Path.GetFileName(current);
            var previousDerived = FileNameFromUrl(PreviousUrl);

            // 与上一个派生值只在大小写上不同时仍算「没碰过」。
            if (previousDerived is not null && previousDerived.Length > 0 &&
                currentName.Equals(previousDerived, StringComparison.OrdinalIgnoreCase))
            {
                // 只认同名：目录仍是上一次的，换个 URL 不代表用户换了目录。
                _path.Text = System.IO.Path.Combine(System.IO.Path.GetDirectoryName(current) ?? DefaultDirectory(), derived);
            }

            // PreviousUrl advances even when the path was left alone, so the next comparison is
            // against this URL's name.
            PreviousUrl = _url.Text;
        }

        private void Start()
        {
            var url = _url.Text.Trim();
            var dest = _path.Text.Trim();
            var expectedHash = _hash.Text.Trim();

            // 先把提示色恢复成中性。
            _hint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");

            // Only emptiness is checked here; the URL and path rules are enforced later in
            // Download through UserDownloadGuard.
            if (url.Length == 0 || dest.Length == 0)
            {
                Hint("请填写下载地址和保存位置", true);
                return;
            }

            // Download is async void and returns at its first await, so Start does not wait for
            // the probe or the enqueue.
            Download(url, dest, expectedHash);
        }

        /// <summary>保存位置是个目录（没有文件名）时返回 true。</summary>
        private static bool IsDirectoryPath(string dest) =>
            dest.EndsWith(System.IO.Path.DirectorySeparatorChar.ToString(), StringComparison.Ordinal) ||
            dest.EndsWith("/", StringComparison.Ordinal) || Directory.Exists(dest);

        private void Hint(string text, bool danger = false)
        {
            _hint.Text = text;
            // A resource reference, unlike a fixed brush, re-resolves when the theme swaps
            // brushes.
            _hint.SetResourceReference(TextBlock.ForegroundProperty,
                danger ? "DangerBrush" : "TextSecondaryBrush");
        }

        private void RefreshHintSafe(string text) => Dispatcher.BeginInvoke(new Action(() => Hint(text)));

        private async void Download(string probeUrl, string typedDest, string expectedHash)
        {
            string finalUrl = probeUrl;
            long? size = null;
            string? contentType = null;

            // 探测只是为提前预告；任何一步失败都照样往下走。
            try
            {
                // HEAD 用完即释放。
                using var request = new HttpRequestMessage(HttpMethod.Head, probeUrl);
                using var head = await AppServices.Http.SendAsync(request, HttpCompletionOption.ResponseHeadersRead);
                // The request URI on the response reflects any redirect the client followed, so
                // the name and queue record use the final address. If the probe fails, the typed
                // URL is used unchanged.
                finalUrl = head.RequestMessage?.RequestUri?.ToString() ?? probeUrl;
                size = head.Content.Headers.ContentLength;
                contentType = head.Content.Headers.ContentType?.MediaType;
            }
            catch (Exception)
            {
                // 探测失败不提示。
            }

            var derivedName = FileNameFromUrl(finalUrl);
            var fileName = derivedName.Length == 0 ? "download.bin" : derivedName;
            // The name comes from the post-redirect URL, so a typed folder receives the real file
            // name instead of one taken from a redirect link.
            var dest = IsDirectoryPath(typedDest) ? System.IO.Path.Combine(typedDest, fileName) : typedDest;

            // 填进来时若已是完整路径，就原样用，不另起名。
            if (System.IO.Path.GetFileName(dest).Length == 0)
            {
                dest = System.IO.Path.Combine(dest, fileName);
            }

            // 下到的是网页：多半是 302 跳转链接。宁可不下，也不落一份假文件。
            if (contentType is "text/html" or "application/xhtml+xml")
            {
                Hint("这个链接返回的是网页而不是文件——确认它是不是资源的真实直链（302 跳转链接常会下到网页）", true);
                return;
            }

            try
            {
                UserDownloadGuard.Validate(finalUrl, dest);
            }
            catch (Exception ex)
            {
                Hint(ex.Message, true);
                return;
            }

            // 2,147,483,648 bytes is 2 GiB. A file of exactly that size passes, and an unknown
            // size (null) is never blocked.
            if (size is > 2_147_483_648L)
            {
                Hint("文件超过 2GB，请确认磁盘空间足够", true);
                return;
            }

            try
            {
                // 把跳转后的最终地址记进 Meta。
                var meta = new JObject { ["finalUrl"] = finalUrl };
                var taskId = AppServices.Queue.Enqueue(new DownloadTaskRecord
                {
                    Name = fileName,
                    Kind = "user-file",
                    SourceUrl = finalUrl,
                    DestPath = dest,
                    ExpectedHash = expectedHash.Length == 0 ? null : expectedHash,
                    Algo = HashAlgo.Sha256,
                    Meta = meta.ToString()
                }).TaskId;
                DownloadFocus.Register(taskId, "more");
                Hint("已加入下载队列：" + fileName + "（可在下载页「任务」查看进度）");
            }
            catch (Exception ex)
            {
                // An enqueue failure is only reported in the hint; nothing else is retried or
                // rolled back.
                Hint("加入队列失败:" + ex.Message, true);
            }
        }
    }
}
