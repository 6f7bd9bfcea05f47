/*
 * Collects a parent directory and a name, asks AppServices.CreateGameFolder to create the folder,
 * and exposes the result as CreatedPath. The parent can be typed or picked with a WinForms folder
 * browser owned by this window. Both text boxes feed UpdatePreview, which shows the path that will
 * be built as <parent>\<name>\.minecraft. The create button and Enter both run TryCreate, which
 * shows the service's error inline or closes the window with DialogResult true.
 */
using System;
using System.IO;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Fuse.App
{
    /// <summary>
    /// 在指定位置新建一个游戏资料文件夹。用户选位置 + 输备注名,
    /// 实际建出来的目录是 &lt;位置&gt;\&lt;备注名&gt;\.minecraft —— 文件夹本身带好 .minecraft 命名,
    /// 一眼就能看出来这是个游戏资料目录,而不是一个随手建的普通文件夹。
    /// </summary>
    internal sealed class NewFolderWindow : Window
    {
        private readonly TextBox _parent;
        private readonly TextBox _name;
        private readonly TextBlock _preview;
        private readonly TextBlock _error;

        /// <summary>创建成功后是新文件夹的路径;null 表示取消。</summary>
        public string? CreatedPath { get; private set; }

        public NewFolderWindow(string defaultParent)
        {
            DialogKit.ApplyWindow(this, 400);

            var stack = new StackPanel();

            var title = DialogKit.Title("新建 .minecraft 文件夹");
            stack.Children.Add(title);
            stack.Children.Add(DialogKit.Hint("会在所选位置下创建 <名称>\\.minecraft,并建好 versions / libraries / assets 等子目录。"));

            stack.Children.Add(new TextBlock
            {
                Text = "位置",
                FontSize = 11.5,
                Foreground = DialogKit.Res("TextSecondaryBrush"),
                Margin = new Thickness(0, 12, 0, 0)
            });

            var parentRow = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            parentRow.ColumnDefinitions.Add(new ColumnDefinition());
            // Column 0 takes the remaining width for the path box, and column 1 sizes itself to
            // the browse button.
            parentRow.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            _parent = DialogKit.Input(defaultParent);
            // The default top margin from Input is cleared because the grid row already supplies
            // the spacing.
            _parent.Margin = new Thickness(0);
            AutomationProperties.SetName(_parent, "文件夹位置");
            Grid.SetColumn(_parent, 0);
            parentRow.Children.Add(_parent);

            var browse = new Button
            {
                Content = "浏览",
                Style = (Style)Application.Current.Resources["ChipButton"],
                Margin = new Thickness(8, 0, 0, 0),
                Padding = new Thickness(12, 6, 12, 6)
            };
            AutomationProperties.SetName(browse, "选择位置");
            browse.Click += (_, _) => BrowseParent();
            Grid.SetColumn(browse, 1);
            parentRow.Children.Add(browse);
            stack.Children.Add(parentRow);

            stack.Children.Add(new TextBlock
            {
                Text = "名称",
                FontSize = 11.5,
                Foreground = DialogKit.Res("TextSecondaryBrush"),
                Margin = new Thickness(0, 12, 0, 0)
            });
            _name = DialogKit.Input("");
            _name.Margin = new Thickness(0, 6, 0, 0);
            AutomationProperties.SetName(_name, "文件夹名称");
            stack.Children.Add(_name);

            _preview = DialogKit.Hint("");
            stack.Children.Add(_preview);

            _error = DialogKit.Hint("", DialogKit.Res("DangerBrush"));
            _error.Visibility = Visibility.Collapsed;
            stack.Children.Add(_error);

            var cancel = DialogKit.Secondary("取消", () => { DialogResult = false; });
            var create = DialogKit.Primary("创建", TryCreate);
            AutomationProperties.SetName(create, "创建");
            stack.Children.Add(DialogKit.Buttons(cancel, create));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, title);
            DialogKit.WireKeys(this, TryCreate);

            _parent.TextChanged += (_, _) => UpdatePreview();
            _name.TextChanged += (_, _) => UpdatePreview();
            // Runs once so the preview's visibility is correct before any typing; with an empty
            // name the preview starts hidden.
            UpdatePreview();

            Loaded += (_, _) => _name.Focus();
        }

        private string TargetPath()
        {
            var parent = _parent.Text.Trim();
            var name = _name.Text.Trim();
            // A blank part means there is nothing to preview, and an empty string signals this.
            if (parent.Length == 0 || name.Length == 0) return "";
            // For example, parent D:\Games and name Survival give D:\Games\Survival\.minecraft. A
            // rooted name makes Path.Combine drop the parent, and if Path.Combine throws, the
            // preview is hidden instead.
            try { return Path.Combine(parent, name, ".minecraft"); }
            catch (Exception) { return ""; }
        }

        private void UpdatePreview()
        {
            var target = TargetPath();
            _preview.Text = target.Length == 0 ? "" : "将创建:" + target;
            _preview.Visibility = target.Length == 0 ? Visibility.Collapsed : Visibility.Visible;
        }

        private void BrowseParent()
        {
            using var dialog = new System.Windows.Forms.FolderBrowserDialog
            {
                Description = "选择新 .minecraft 文件夹要放在哪个目录下",
                ShowNewFolderButton = true
            };
            // The WPF window's handle is wrapped so the folder browser is owned by this dialog. A
            // cancelled pick leaves the path unchanged.
            if (dialog.ShowDialog(new DialogKit.OwnerHandle(DialogKit.HandleOf(this))) == System.Windows.Forms.DialogResult.OK)
            {
                // Setting the text fires TextChanged, which refreshes the preview.
                _parent.Text = dialog.SelectedPath;
            }
        }

        private void TryCreate()
        {
            // The raw text box contents are passed here, not TargetPath. A null return means
            // failure, and the message comes back in error.
            var created = AppServices.CreateGameFolder(_parent.Text, _name.Text, out var error);
            if (created == null)
            {
                _error.Text = error;
                _error.Visibility = Visibility.Visible;
                return;
            }

            // This is set before DialogResult closes the window, so the caller can read it once
            // ShowDialog returns.
            CreatedPath = created;
            DialogResult = true;
        }
    }
}
