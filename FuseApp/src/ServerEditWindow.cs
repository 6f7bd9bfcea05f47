/*
 * Modal editor for one server entry. After DialogResult true it returns a name, an address and an
 * auto-join flag through read-only properties, the first two trimmed. The title switches to edit
 * mode whenever an address is passed in. Saving by button or Enter goes through TrySave, which
 * checks only the address and shows failures in the inline error line.
 */
using System;
using System.Linq;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Fuse.App
{
    /// <summary>服务器列表的添加/编辑。</summary>
    internal sealed class ServerEditWindow : Window
    {
        private readonly TextBox _name;
        private readonly TextBox _ip;
        private readonly TextBlock _error;
        private readonly System.Windows.Controls.CheckBox _autoJoin;

        public string ServerName => _name.Text.Trim();
        // 用户写什么就存什么（含端口）
        public string ServerIp => _ip.Text.Trim();
        /// <summary>
        /// An indeterminate (null) checkbox state counts as off.
        /// </summary>
        public bool AutoJoin => _autoJoin.IsChecked == true;

        public ServerEditWindow(string name, string ip, bool autoJoin = false)
        {
            DialogKit.ApplyWindow(this, 400);

            var stack = new StackPanel();

            // An existing entry is recognised by a non-empty address; the name alone does not
            // decide it.
            var title = DialogKit.Title(string.IsNullOrEmpty(ip) ? "添加服务器" : "编辑服务器");
            stack.Children.Add(title);
            stack.Children.Add(DialogKit.Hint("地址填 example.com 或 example.com:25565（不写端口默认 25565）。"));

            stack.Children.Add(Label("名称"));
            _name = DialogKit.Input(name ?? "");
            AutomationProperties.SetName(_name, "服务器名称");
            stack.Children.Add(_name);

            stack.Children.Add(Label("地址"));
            _ip = DialogKit.Input(ip ?? "");
            AutomationProperties.SetName(_ip, "服务器地址");
            stack.Children.Add(_ip);

            _error = DialogKit.Hint("", DialogKit.Res("DangerBrush"));
            _error.Visibility = Visibility.Collapsed;
            stack.Children.Add(_error);

            var cancel = DialogKit.Secondary("取消", () => { DialogResult = false; });
            var save = DialogKit.Primary("保存", TrySave);
            AutomationProperties.SetName(save, "保存服务器");

            // 自动加入开关放在左侧,保存/取消仍靠右
            var buttons = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = System.Windows.HorizontalAlignment.Right };
            buttons.Children.Add(cancel);
            buttons.Children.Add(save);

            var row = new Grid { Margin = new Thickness(0, 16, 0, 0) };
            // The star column absorbs the free width, which pushes the auto-sized button column to
            // the right edge.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new System.Windows.GridLength(1, System.Windows.GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = System.Windows.GridLength.Auto });

            var autoPanel = new StackPanel { Orientation = Orientation.Horizontal, VerticalAlignment = VerticalAlignment.Center };
            autoPanel.Children.Add(new TextBlock
            {
                Text = "自动加入",
                FontSize = 11.5,
                Foreground = DialogKit.Res("TextSecondaryBrush"),
                VerticalAlignment = VerticalAlignment.Center,
                Margin = new Thickness(0, 0, 8, 0)
            });
            _autoJoin = new System.Windows.Controls.CheckBox
            {
                Style = (Style)Application.Current.Resources["GlassToggle"],
                IsChecked = autoJoin,
                VerticalAlignment = VerticalAlignment.Center
            };
            AutomationProperties.SetName(_autoJoin, "自动加入");
            autoPanel.Children.Add(_autoJoin);

            // With no column set, the toggle panel stays in column 0 on the left.
            row.Children.Add(autoPanel);
            Grid.SetColumn(buttons, 1);
            row.Children.Add(buttons);
            stack.Children.Add(row);

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, title);
            DialogKit.WireKeys(this, TrySave);
            // Focus goes to the address because it is the only field that is checked.
            Loaded += (_, _) => _ip.Focus();
        }

        private static TextBlock Label(string text) => new()
        {
            Text = text,
            FontSize = 11.5,
            Foreground = DialogKit.Res("TextSecondaryBrush"),
            Margin = new Thickness(0, 12, 0, 0)
        };

        private void TrySave()
        {
            var ip = ServerIp;
            // The name is never checked, so an empty name can be saved.
            if (ip.Length == 0) { Fail("请输入服务器地址"); return; }
            // Leading and trailing spaces are already trimmed, so this rejects inner whitespace
            // such as "a b.com". The port and host format are not parsed.
            if (ip.Any(char.IsWhiteSpace)) { Fail("地址不能包含空格"); return; }
            DialogResult = true;
        }

        /// <summary>
        /// The window stays open, and the error line stays visible until the next failed save
        /// replaces its text.
        /// </summary>
        private void Fail(string message)
        {
            _error.Text = message;
            _error.Visibility = Visibility.Visible;
        }
    }
}
