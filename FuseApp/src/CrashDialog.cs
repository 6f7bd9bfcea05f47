/*
 * Shows a modal, borderless, always-on-top crash notice with a fixed heading, a hint and two
 * buttons, and blocks until the window closes. One button only closes the window. The other closes
 * it and then calls the export callback, discarding any exception export throws. Brushes and
 * button styles are looked up by key in the application's resources, so a running Application is
 * expected.
 */
using System;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using System.Windows.Media;

namespace Fuse.App;

public static class CrashDialog
{
    public static void Show(string title, Action export)
    {
        // AllowsTransparency requires WindowStyle.None. Together with the transparent background,
        // only the rounded border below is drawn.
        var w = new Window
        {
            WindowStyle = WindowStyle.None,
            AllowsTransparency = true,
            Background = Brushes.Transparent,
            ShowInTaskbar = false,
            ResizeMode = ResizeMode.NoResize,
            SizeToContent = SizeToContent.WidthAndHeight,
            WindowStartupLocation = WindowStartupLocation.CenterScreen,
            Topmost = true,
            Title = "Fuse Launcher"
        };
        AutomationProperties.SetName(w, "错误提示");

        var border = new Border
        {
            CornerRadius = new CornerRadius(20),
            BorderThickness = new Thickness(1),
            Padding = new Thickness(26, 22, 26, 18),
            Width = 320
        };
        // SetResourceReference works like DynamicResource, so the panel follows later changes to
        // PanelBgBrush.
        border.SetResourceReference(Border.BackgroundProperty, "PanelBgBrush");
        // White at alpha 56 of 255 gives a faint outline over the panel background.
        border.BorderBrush = new SolidColorBrush(Color.FromArgb(56, 255, 255, 255));

        var panel = new StackPanel { HorizontalAlignment = HorizontalAlignment.Stretch };
        var heading = new TextBlock
        {
            Text = "坏菜了！",
            FontSize = 26,
            FontWeight = FontWeights.Bold,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Center
        };
        heading.SetResourceReference(TextBlock.ForegroundProperty, "TextPrimaryBrush");
        panel.Children.Add(heading);
        var hint = new TextBlock
        {
            Text = "游戏发生崩溃，有问题请" + Environment.NewLine + "导出日志而不是拍这个页面",
            FontSize = 12,
            HorizontalAlignment = HorizontalAlignment.Stretch,
            TextAlignment = TextAlignment.Center,
            TextWrapping = TextWrapping.Wrap,
            Margin = new Thickness(0, 10, 0, 18)
        };
        hint.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
        panel.Children.Add(hint);

        var grid = new Grid { Margin = new Thickness(0, 2, 0, 0) };
        // Two equal star columns around a fixed 10-pixel gap give both buttons the same width.
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
        grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

        // A missing style key becomes null through the as cast, which leaves the button with its
        // default style. Application.Current must not be null here.
        var okBtn = new Button
        {
            Content = "确定",
            Height = 40,
            Style = Application.Current.Resources["GlassSecondaryButton"] as Style,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(okBtn, "确定");
        okBtn.Click += (_, _) => w.Close();
        Grid.SetColumn(okBtn, 0);
        grid.Children.Add(okBtn);

        var exportBtn = new Button
        {
            Content = "导出",
            Height = 40,
            Style = Application.Current.Resources["GreenBigButton"] as Style,
            HorizontalAlignment = HorizontalAlignment.Stretch
        };
        AutomationProperties.SetName(exportBtn, "导出");
        exportBtn.Click += (_, _) =>
        {
            // The topmost dialog is closed before export runs, so anything export shows is not
            // covered by it.
            w.Close();
            try { export(); } catch { }
        };
        Grid.SetColumn(exportBtn, 2);
        grid.Children.Add(exportBtn);

        panel.Children.Add(grid);
        border.Child = panel;
        w.Content = border;
        w.ShowDialog();
    }
}
