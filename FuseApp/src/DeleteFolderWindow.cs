/*
 * Shows a modal that deletes a given folder from disk only after the user types the confirmation
 * word. The delete button starts disabled, and a TextChanged handler enables it whenever the
 * trimmed text matches. Clicking it calls AppServices.DeleteGameDirectory. On failure the returned
 * error is shown inline; on success the window closes with DialogResult true.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Fuse.App
{
    /// <summary>
    /// 删除游戏资料文件夹。这是不会回头的破坏性操作,
    /// 要用户手动输入 "yes" 才放行 —— 不然一次误点就把游戏环境全删了。
    /// </summary>
    internal sealed class DeleteFolderWindow : Window
    {
        private readonly string _path;
        private readonly TextBox _confirm;
        private readonly TextBlock _error;
        private readonly Button _delete;

        public DeleteFolderWindow(string path)
        {
            _path = path;
            DialogKit.ApplyWindow(this, 380);

            var stack = new StackPanel();

            var title = DialogKit.Title("删除文件夹");
            stack.Children.Add(title);
            stack.Children.Add(DialogKit.Hint("将永久删除磁盘上的这个文件夹及其全部内容,无法恢复。",
                DialogKit.Res("DangerBrush")));
            stack.Children.Add(new TextBlock
            {
                Text = path,
                FontSize = 11,
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                Foreground = DialogKit.Res("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });

            stack.Children.Add(DialogKit.Hint("确认请输入 yes:"));
            _confirm = DialogKit.Input("");
            AutomationProperties.SetName(_confirm, "确认文本");
            stack.Children.Add(_confirm);

            _error = DialogKit.Hint("", DialogKit.Res("DangerBrush"));
            _error.Visibility = Visibility.Collapsed;
            stack.Children.Add(_error);

            var cancel = DialogKit.Secondary("取消", () => { DialogResult = false; });
            _delete = DialogKit.Primary("删除", DoDelete, danger: true);
            // The button stays disabled until the text handler below finds a match, so a stray
            // click does nothing.
            _delete.IsEnabled = false;
            AutomationProperties.SetName(_delete, "删除");
            stack.Children.Add(DialogKit.Buttons(cancel, _delete));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, title);
            // No Enter action is passed, so the deletion can only be started by clicking the
            // button.
            DialogKit.WireKeys(this, null);

            // Matching trims the text and ignores case, so " YES " enables the button and "yess"
            // does not.
            _confirm.TextChanged += (_, _) =>
                _delete.IsEnabled = string.Equals(_confirm.Text.Trim(), "yes",
                    System.StringComparison.OrdinalIgnoreCase);

            Loaded += (_, _) => _confirm.Focus();
        }

        private void DoDelete()
        {
            // Re-checks the gate so the deletion runs only while the confirmation text still
            // matches.
            if (!_delete.IsEnabled) return;
            if (!AppServices.DeleteGameDirectory(_path, out var error))
            {
                // On failure the window stays open with the error shown, so the user can retry or
                // cancel.
                _error.Text = error;
                _error.Visibility = Visibility.Visible;
                return;
            }

            DialogResult = true;
        }
    }
}
