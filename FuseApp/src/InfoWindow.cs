using System.Windows;
using System.Windows.Controls;

namespace Fuse.App
{
    /// <summary>只有一个「确定」按钮的说明弹窗。</summary>
    internal sealed class InfoWindow : Window
    {
        public InfoWindow(string title, string message)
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

            var ok = DialogKit.Primary("确定", () => { DialogResult = true; });
            stack.Children.Add(DialogKit.Buttons(ok));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, titleBlock);
            DialogKit.WireKeys(this, () => { DialogResult = true; });
        }
    }
}
