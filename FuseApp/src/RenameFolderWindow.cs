/*
 * Edits a display name in a modal and validates it with a caller-supplied function before closing.
 * The function receives the trimmed text and returns null to accept it or a message to show. The
 * caller reads Value after DialogResult is true.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Fuse.App
{
    /// <summary>
    /// 重命名文件夹在列表里显示的名称。
    /// </summary>
    internal sealed class RenameFolderWindow : Window
    {
        private readonly TextBox _box;
        private readonly TextBlock _error;
        private readonly Func<string, string?> _validate;

        public string Value => _box.Text.Trim();

        public RenameFolderWindow(string current, Func<string, string?> validate)
        {
            _validate = validate;
            DialogKit.ApplyWindow(this, 340);

            var stack = new StackPanel();

            var title = DialogKit.Title("重命名文件夹");
            stack.Children.Add(title);
            stack.Children.Add(DialogKit.Hint("只改列表里显示的名称,不会改动磁盘上的文件夹。"));

            _box = DialogKit.Input(current);
            AutomationProperties.SetName(_box, "文件夹名称");
            stack.Children.Add(_box);

            _error = DialogKit.Hint("", DialogKit.Res("DangerBrush"));
            _error.Visibility = Visibility.Collapsed;
            stack.Children.Add(_error);

            var cancel = DialogKit.Secondary("取消", () => { DialogResult = false; });
            var ok = DialogKit.Primary("保存", TryOk);
            stack.Children.Add(DialogKit.Buttons(cancel, ok));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, title);
            // Enter runs the same validation as the save button.
            DialogKit.WireKeys(this, TryOk);
            // Selecting all the text on load lets typing replace the current name at once.
            Loaded += (_, _) => { _box.Focus(); _box.SelectAll(); };
        }

        private void TryOk()
        {
            var error = _validate(Value);
            // A rejected name keeps the window open with the message shown, so Save or Enter can
            // be tried again.
            if (error != null) { _error.Text = error; _error.Visibility = Visibility.Visible; return; }
            DialogResult = true;
        }
    }
}
