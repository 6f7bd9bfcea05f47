/*
 * Builds a generic modal prompt from DialogKit parts: a title, a wrapped message and a
 * cancel/confirm button pair inside its card. The caller reads DialogResult, which is true for
 * confirm and false for cancel or Escape, so the window must be opened with ShowDialog.
 */
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Fuse.App
{
    /// <summary>通用的说明+确认弹窗。</summary>
    internal sealed class ConfirmWindow : Window
    {
        public ConfirmWindow(string title, string message, string confirmText, bool danger = false)
        {
            DialogKit.ApplyWindow(this, 380);

            var stack = new StackPanel();

            var titleBlock = DialogKit.Title(title);
            stack.Children.Add(titleBlock);
            stack.Children.Add(new TextBlock
            {
                Text = message,
                FontSize = 12,
                Foreground = DialogKit.Res("TextSecondaryBrush"),
                TextWrapping = TextWrapping.Wrap,
                Margin = new Thickness(0, 8, 0, 0)
            });

            var cancel = DialogKit.Secondary("取消", () => { DialogResult = false; });
            // With danger set, the confirm button takes the danger brush instead of its style's
            // background.
            var ok = DialogKit.Primary(confirmText, () => { DialogResult = true; }, danger);
            stack.Children.Add(DialogKit.Buttons(cancel, ok));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, titleBlock);
            // No Enter action is passed, so only a click confirms, while Escape still cancels.
            DialogKit.WireKeys(this, null);
        }
    }
}
