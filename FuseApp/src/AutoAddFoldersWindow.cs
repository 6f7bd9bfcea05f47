using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fuse.Core.Launcher;

namespace Fuse.App
{
    /// <summary>一键添加本机目录的确认窗:找到的目录默认全勾,「添加」把勾选的加入文件夹列表。</summary>
    internal sealed class AutoAddFoldersWindow : Window
    {
        public AutoAddFoldersWindow(List<FoundGameFolder> found, Action<int> onAdded)
        {
            DialogKit.ApplyWindow(this, 400);

            var stack = new StackPanel();
            var title = DialogKit.Title($"找到 {found.Count} 个游戏目录");
            stack.Children.Add(title);
            stack.Children.Add(DialogKit.Hint("勾选要加入文件夹列表的目录。"));

            var boxes = new List<(CheckBox Box, FoundGameFolder Folder)>();
            var list = new StackPanel { Margin = new Thickness(0, 10, 0, 0) };
            foreach (var folder in found)
            {
                var text = new StackPanel();
                text.Children.Add(new TextBlock { Text = $"{folder.Label} · {folder.VersionCount} 个版本", FontSize = 12.5, Foreground = DialogKit.Res("TextPrimaryBrush") });
                text.Children.Add(new TextBlock { Text = folder.Path, FontSize = 11, Foreground = DialogKit.Res("TextSecondaryBrush"), TextTrimming = TextTrimming.CharacterEllipsis, ToolTip = folder.Path });
                var box = new CheckBox { IsChecked = true, Content = text, Margin = new Thickness(0, 0, 0, 8), VerticalContentAlignment = VerticalAlignment.Center };
                boxes.Add((box, folder));
                list.Children.Add(box);
            }
            stack.Children.Add(new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 320,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = list,
            });

            void Add()
            {
                var picked = boxes.Where(b => b.Box.IsChecked == true).Select(b => b.Folder).ToList();
                // Each folder is registered and named by its label, as a folder added by hand and
                // renamed would be; the last one added becomes the active folder.
                foreach (var folder in picked)
                {
                    AppServices.AddGameDirectory(folder.Path);
                    AppServices.RenameGameFolder(folder.Path, folder.Label);
                }
                DialogResult = true;
                if (picked.Count > 0) onAdded(picked.Count);
            }
            stack.Children.Add(DialogKit.Buttons(DialogKit.Secondary("取消", () => DialogResult = false), DialogKit.Primary("添加", Add)));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, title);
            DialogKit.WireKeys(this, Add);
        }
    }
}
