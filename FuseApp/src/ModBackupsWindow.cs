using System;
using System.IO;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using Fuse.Core.ModConflict;

namespace Fuse.App
{
    /// <summary>模组备份列表:冲突修复前留在 mods 旁边的 mods-backup-* 文件夹,可恢复或删除。</summary>
    internal sealed class ModBackupsWindow : Window
    {
        private readonly string _modsDir;
        private readonly StackPanel _list = new StackPanel();

        public ModBackupsWindow(string modsDir)
        {
            _modsDir = modsDir;
            DialogKit.ApplyWindow(this, 400);

            var stack = new StackPanel();
            var title = DialogKit.Title("模组备份");
            stack.Children.Add(title);
            stack.Children.Add(DialogKit.Hint("自动修复前会把 mods 整个备份一份。恢复时当前 mods 会先改名保留。"));
            stack.Children.Add(new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 360,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Margin = new Thickness(0, 10, 0, 0),
                Content = _list,
            });
            stack.Children.Add(DialogKit.Buttons(DialogKit.Secondary("关闭", () => DialogResult = false)));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, title);
            DialogKit.WireKeys(this, null);
            Reload();
        }

        private void Reload()
        {
            _list.Children.Clear();
            string? parent = Path.GetDirectoryName(_modsDir);
            // The stamp (yyyyMMdd-HHmmss) sorts in time order, so a descending name sort puts the
            // newest first, as ModConflictFixer.LatestBackup does.
            var dirs = string.IsNullOrEmpty(parent) || !Directory.Exists(parent)
                ? Array.Empty<string>()
                : Directory.GetDirectories(parent, "mods-backup-*").OrderByDescending(d => d, StringComparer.Ordinal).ToArray();
            if (dirs.Length == 0)
            {
                _list.Children.Add(DialogKit.Hint("还没有备份。"));
                return;
            }
            foreach (var dir in dirs) _list.Children.Add(Row(dir));
        }

        private Border Row(string dir)
        {
            string name = Path.GetFileName(dir);
            string stamp = name.Substring("mods-backup-".Length);
            string when = DateTime.TryParseExact(stamp, "yyyyMMdd-HHmmss", null, System.Globalization.DateTimeStyles.None, out var t)
                ? t.ToString("yyyy-MM-dd HH:mm:ss") : stamp;
            int count = Directory.GetFiles(dir).Length;

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var text = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            text.Children.Add(new TextBlock { Text = when, FontSize = 12.5, Foreground = DialogKit.Res("TextPrimaryBrush") });
            text.Children.Add(new TextBlock { Text = count + " 个文件", FontSize = 11, Foreground = DialogKit.Res("TextSecondaryBrush") });
            g.Children.Add(text);

            var restore = new Button { Content = "恢复", Style = (Style)Application.Current.Resources["ChipButton"], Margin = new Thickness(8, 0, 0, 0) };
            restore.Click += (_, _) => Restore(dir, when);
            Grid.SetColumn(restore, 1);
            g.Children.Add(restore);
            var delete = new Button { Content = "删除", Style = (Style)Application.Current.Resources["ChipButton"], Margin = new Thickness(6, 0, 0, 0) };
            delete.Click += (_, _) => Delete(dir);
            Grid.SetColumn(delete, 2);
            g.Children.Add(delete);

            return new Border { Style = (Style)Application.Current.Resources["GlassRowBorder"], Margin = new Thickness(0, 0, 0, 6), Child = g };
        }

        private void Restore(string dir, string when)
        {
            var confirm = new ConfirmWindow("恢复模组备份", $"把 mods 恢复为 {when} 的备份?当前的 mods 会改名保留在旁边。", "恢复") { Owner = this };
            if (confirm.ShowDialog() != true) return;
            if (ModConflictFixer.RestoreBackup(_modsDir, dir, out string error))
            {
                Toast.ShowNearOrb("已恢复模组备份:" + when);
                DialogResult = true;
            }
            else
                new InfoWindow("恢复失败", error) { Owner = this }.ShowDialog();
        }

        private void Delete(string dir)
        {
            var confirm = new ConfirmWindow("删除模组备份", "删除这份备份?删除后无法恢复。", "删除", danger: true) { Owner = this };
            if (confirm.ShowDialog() != true) return;
            try { Directory.Delete(dir, true); }
            catch (Exception ex) { new InfoWindow("删除失败", ex.Message) { Owner = this }.ShowDialog(); }
            Reload();
        }
    }
}
