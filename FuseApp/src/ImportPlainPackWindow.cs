/*
 * Collects a name and a base version for importing a zip that has no install manifest, then passes
 * the zip path, the typed name and the chosen version id to AppServices.ImportPlainPack. The
 * constructor builds the whole layout in code: a name box, a scrollable list with one button per
 * version, a collapsed error line, and cancel and import buttons. Clicking a row calls
 * SelectVersion, which stores that id and highlights the matching row. TryImport refuses to go on
 * until a version is chosen. On success it stores the returned id and sets DialogResult to true.
 * On failure it shows the service's message and the dialog stays open.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using Application = System.Windows.Application;
using Button = System.Windows.Controls.Button;
using CheckBox = System.Windows.Controls.CheckBox;
using ComboBox = System.Windows.Controls.ComboBox;
using ComboBoxItem = System.Windows.Controls.ComboBoxItem;
using Cursors = System.Windows.Input.Cursors;
using MessageBox = System.Windows.MessageBox;
using MessageBoxButton = System.Windows.MessageBoxButton;
using MessageBoxImage = System.Windows.MessageBoxImage;
using TextBox = System.Windows.Controls.TextBox;

namespace Fuse.App
{
    internal sealed class ImportPlainPackWindow : Window
    {
        /// <summary>
        /// The Text is read only when TryImport runs, so edits made after the dialog opens are what
        /// get imported.
        /// </summary>
        private readonly TextBox _name;
        /// <summary>
        /// One error line serves both the missing-selection message and the import failure message,
        /// and SelectVersion collapses it again.
        /// </summary>
        private readonly TextBlock _error;
        /// <summary>
        /// Holds one button per version, in the order of the versions list. SelectVersion recolours
        /// each one by comparing its Tag with the chosen id.
        /// </summary>
        private readonly List<Button> _rows = new List<Button>();
        /// <summary>
        /// Stays null until a row is clicked, and TryImport treats null or empty as nothing chosen.
        /// </summary>
        private string _selectedId;
        private readonly string _zipPath;

        // 导入成功后的 versionId(供主窗口刷新版本列表并选中它)
        public string ImportedVersionId { get; private set; }

        /// <summary>
        /// Each (Id, Label) pair becomes one row, with the label shown large and the id below it in
        /// Consolas. If the list is empty, no row exists, so TryImport can only ever report that no
        /// version is selected.
        /// </summary>
        public ImportPlainPackWindow(string zipPath, string defaultName, List<(string Id, string Label)> versions)
        {
            _zipPath = zipPath;

            DialogKit.ApplyWindow(this, 430);

            var root = new StackPanel();
            // The title is kept in a variable because it is also handed to WireDrag as the drag
            // handle.
            TextBlock title = DialogKit.Title("导入整合包（解压式）");
            root.Children.Add(title);
            root.Children.Add(DialogKit.Hint(
                "这个压缩包没有安装清单。请指定它对应的游戏版本（含加载器），整合包会解压到独立实例，不会动现有存档。"));

            root.Children.Add(Label("整合包名称"));
            _name = DialogKit.Input(defaultName);
            _name.Margin = new Thickness(0, 6, 0, 0);
            AutomationProperties.SetName(_name, "整合包名称");
            root.Children.Add(_name);

            root.Children.Add(Label("基础版本"));
            root.Children.Add(DialogKit.Hint("选择整合包对应的 Minecraft 版本。如果里面是 Forge/Fabric 模组，请选已装好对应加载器的版本（没有就先去下载页装）。"));
            var panel = new StackPanel();
            foreach ((string id, string label) in versions)
            {
                string captured = id;
                var rowContent = new StackPanel { Margin = new Thickness(10, 6, 10, 6) };
                rowContent.Children.Add(new TextBlock
                {
                    Text = label,
                    FontSize = 12.5,
                    Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextPrimaryBrush"],
                });
                rowContent.Children.Add(new TextBlock
                {
                    Text = id,
                    FontSize = 10.5,
                    FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                    Foreground = (System.Windows.Media.Brush)Application.Current.Resources["TextSecondaryBrush"],
                    Margin = new Thickness(0, 1, 0, 0),
                });
                // Tag carries the row's id so SelectVersion can find the row to highlight without
                // a separate lookup. The transparent background is swapped for the accent brush
                // only while the row is selected.
                var btn = new Button
                {
                    Style = (Style)Application.Current.Resources["FolderRowButton"],
                    Content = rowContent,
                    Padding = new Thickness(0),
                    HorizontalContentAlignment = System.Windows.HorizontalAlignment.Stretch,
                    Background = System.Windows.Media.Brushes.Transparent,
                    Tag = captured,
                };
                AutomationProperties.SetName(btn, "基础版本 " + id);
                // A click only records and highlights the choice; importing still needs the import
                // button or TryImport through the key wiring.
                btn.Click += (_, __) => SelectVersion(captured);
                _rows.Add(btn);
                panel.Children.Add(btn);
            }
            // MaxHeight 168 caps the list, and longer version lists scroll inside it.
            ScrollViewer scroll = new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 168,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                Content = panel,
            };
            var border = new Border
            {
                Background = (System.Windows.Media.Brush)Application.Current.Resources["RowBgBrush"],
                CornerRadius = new CornerRadius(10),
                Padding = new Thickness(4),
                Margin = new Thickness(0, 8, 0, 0),
                Child = scroll,
            };
            root.Children.Add(border);

            // The line starts collapsed, so it takes no space until TryImport fills and shows it.
            _error = DialogKit.Hint("", DialogKit.Res("DangerBrush"));
            _error.Visibility = Visibility.Collapsed;
            root.Children.Add(_error);

            // Cancel sets DialogResult false and leaves ImportedVersionId null, which tells the
            // caller nothing was imported.
            Button cancel = DialogKit.Secondary("取消", () => { DialogResult = false; });
            Button ok = DialogKit.Primary("导入", TryImport);
            AutomationProperties.SetName(ok, "导入");
            root.Children.Add(DialogKit.Buttons(cancel, ok));
            Content = DialogKit.Card(root);

            DialogKit.WireDrag(this, title);
            // TryImport goes to WireKeys as well as to the import button, so both paths pass the
            // same selection check.
            DialogKit.WireKeys(this, TryImport);
        }

        private static TextBlock Label(string text)
        {
            return new TextBlock
            {
                Text = text,
                FontSize = 11.5,
                Foreground = DialogKit.Res("TextSecondaryBrush"),
                Margin = new Thickness(0, 12, 0, 0),
            };
        }

        /// <summary>
        /// The comparison ignores case. If two rows had ids differing only in case, both would be
        /// highlighted, while _selectedId keeps the exact id that was clicked. Picking a row also
        /// hides any earlier error.
        /// </summary>
        private void SelectVersion(string id)
        {
            _selectedId = id;
            for (int i = 0; i < _rows.Count; i++)
            {
                string tag = _rows[i].Tag as string;
                _rows[i].Background = string.Equals(tag, id, StringComparison.OrdinalIgnoreCase)
                    ? (System.Windows.Media.Brush)Application.Current.Resources["AccentChipSoftBrush"]
                    : System.Windows.Media.Brushes.Transparent;
            }
            _error.Visibility = Visibility.Collapsed;
        }

        /// <summary>
        /// The service is only called once a version is chosen; a null return means failure, and
        /// its out message is shown as is.
        /// </summary>
        private void TryImport()
        {
            if (string.IsNullOrEmpty(_selectedId))
            {
                _error.Text = "请先选择一个基础版本";
                _error.Visibility = Visibility.Visible;
                return;
            }
            string instance = AppServices.ImportPlainPack(_zipPath, _name.Text, _selectedId, out string message);
            if (instance == null)
            {
                _error.Text = message;
                _error.Visibility = Visibility.Visible;
                return;
            }
            // ImportedVersionId is set before DialogResult, so the caller can read it as soon as
            // the dialog returns true.
            ImportedVersionId = instance;
            DialogResult = true;
        }
    }
}
