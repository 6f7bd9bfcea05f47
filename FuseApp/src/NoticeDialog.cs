/*
 * Shows a modal, borderless, always-on-top message window with the given title and wrapped
 * message, and blocks until it closes. An OK button closes it. A second button appears only when
 * both actionLabel and action are given; it closes the window before calling action and discards
 * any exception.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fuse.App;

public static class NoticeDialog
{
    public static void Show(string title, string message, string? actionLabel = null, Action? action = null)
    {
        var w = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true
        };
        // The title also becomes the window's automation name, so assistive tools announce it.
        AutomationProperties.SetName(w, title);

        var border = new Border
        {
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            BorderBrush = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255)),
            Padding = new Thickness(26, 22, 26, 18),
            Width = 340
        };
        border.SetResourceReference(Border.BackgroundProperty, "PanelBgBrush");

        var panel = new StackPanel();
        var titleText = new TextBlock
        {
            Text = title,
            FontSize = 16,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Center,
            TextAlignment = TextAlignment.Center
        };
        titleText.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        panel.Children.Add(titleText);
        // The message wraps within about 286 pixels: the 340-pixel border minus its 1-pixel edges
        // and 26 pixels of padding on each side.
        var messageText = new TextBlock
        {
            Text = message,
            FontSize = 12,
            Margin = new Thickness(0, 10, 0, 16),
            TextWrapping = TextWrapping.Wrap
        };
        messageText.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        panel.Children.Add(messageText);

        var btnRow = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
        // The right margin spaces the OK button from the action button. When there is no action,
        // the margin shifts the lone button slightly left of centre.
        var okBtn = new Button
        {
            Content = "确定",
            Height = 40,
            Width = 120,
            Style = Application.Current.Resources["GlassSecondaryButton"] as Style,
            Margin = new Thickness(0, 0, 8, 0)
        };
        okBtn.Click += (_, _) => w.Close();
        btnRow.Children.Add(okBtn);

        // A label without an action, or an action without a label, leaves only the OK button.
        if (actionLabel != null && action != null)
        {
            var actionBtn = new Button
            {
                Content = actionLabel,
                Height = 40,
                Width = 160,
                Style = Application.Current.Resources["GreenBigButton"] as Style
            };
            actionBtn.Click += (_, _) =>
            {
                // The window is closed before action runs, so anything action opens is not hidden
                // behind this topmost window.
                w.Close();
                try { action(); } catch { }
            };
            btnRow.Children.Add(actionBtn);
        }

        panel.Children.Add(btnRow);
        border.Child = panel;
        w.Content = border;
        w.ShowDialog();
    }
}
