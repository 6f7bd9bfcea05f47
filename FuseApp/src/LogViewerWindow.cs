using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;

namespace Fuse.App
{
    /// <summary>只读查看一份日志 / 崩溃报告的尾部。</summary>
    internal sealed class LogViewerWindow : Window
    {
        public LogViewerWindow(string title, string path, string text)
        {
            DialogKit.ApplyWindow(this, 560);

            var stack = new StackPanel();
            var titleBlock = DialogKit.Title(title);
            stack.Children.Add(titleBlock);
            stack.Children.Add(DialogKit.Hint(path));

            // The text box is read-only but still selectable, so lines can be copied out.
            var box = new TextBox
            {
                Text = text,
                IsReadOnly = true,
                Style = (Style)Application.Current.Resources["DarkInput"],
                FontFamily = new System.Windows.Media.FontFamily("Consolas"),
                FontSize = 11,
                Height = 380,
                Margin = new Thickness(0, 10, 0, 0),
                TextWrapping = TextWrapping.NoWrap,
                VerticalContentAlignment = VerticalAlignment.Top,
                VerticalScrollBarVisibility = ScrollBarVisibility.Auto,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Auto
            };
            AutomationProperties.SetName(box, title);
            stack.Children.Add(box);
            // The newest lines sit at the end, so the view opens scrolled to the bottom.
            box.Loaded += (_, _) => box.ScrollToEnd();

            stack.Children.Add(DialogKit.Buttons(DialogKit.Primary("关闭", () => { DialogResult = true; })));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, titleBlock);
            DialogKit.WireKeys(this, null);
        }
    }
}
