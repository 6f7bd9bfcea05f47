/*
 * Shows a modal report of mod conflicts with one check box per suggested fix action; only actions
 * that can be fixed automatically are enabled and ticked at the start. The constructor builds the
 * whole layout from the report and pairs each box with its action in _rows. Confirm then copies
 * the ticked actions into Selected and closes with true. A second button, added only when the
 * caller allows switching and the report names a suggested game version, also closes with true but
 * sets SwitchGameVersion instead of filling Selected, so callers should check that flag first.
 */
using System.Collections.Generic;
using System.Windows;
using System.Windows.Automation;
using System.Windows.Controls;
using Fuse.Core.ModConflict;

namespace Fuse.App
{
    /// <summary>
    /// 模组冲突报告：每条处理建议一个勾选框(能自动修的默认勾上)，
    /// 「修复所选」确认；报告建议换游戏版本、且调用方能切换(版本页)时多一个切换按钮。
    /// </summary>
    internal sealed class ModConflictWindow : Window
    {
        /// <summary>
        /// Pairs each check box with its action in report order, so Confirm reads the boxes after
        /// the user has ticked them and collects Selected in that same order.
        /// </summary>
        private readonly List<(CheckBox Box, ModFixAction Action)> _rows = new();

        /// <summary>The ticked actions, read after the dialog closes with true.</summary>
        public List<ModFixAction> Selected { get; } = new();

        /// <summary>True when the user chose to switch to the suggested game version instead.</summary>
        public bool SwitchGameVersion { get; private set; }

        public ModConflictWindow(ModConflictReport report, string? loader, bool offerSwitch = false)
        {
            DialogKit.ApplyWindow(this, 440);

            var stack = new StackPanel();
            var titleBlock = DialogKit.Title("模组冲突");
            stack.Children.Add(titleBlock);
            // A null or empty loader argument falls back to the loader named in the report.
            var loaderName = string.IsNullOrEmpty(loader) ? report.Loader : loader;
            stack.Children.Add(DialogKit.Hint($"{loaderName} · {report.GameVersion} · {report.ModCount} 个模组，发现 {report.Actions.Count} 个问题"));

            var list = new StackPanel { Margin = new Thickness(0, 6, 0, 0) };
            foreach (var action in report.Actions)
            {
                // An action that can't be fixed automatically is shown unticked and disabled, so
                // the user can read it but never select it: CanAutoFix false gives IsChecked false
                // and IsEnabled false.
                var box = new CheckBox
                {
                    IsChecked = action.CanAutoFix,
                    IsEnabled = action.CanAutoFix,
                    Margin = new Thickness(0, 6, 0, 0),
                    Foreground = DialogKit.Res("TextPrimaryBrush"),
                    Content = new TextBlock { Text = action.Reason, TextWrapping = TextWrapping.Wrap, FontSize = 12 }
                };
                // The box's content is a TextBlock, so the reason is also set as the automation
                // name for screen readers.
                AutomationProperties.SetName(box, action.Reason);
                _rows.Add((box, action));
                list.Children.Add(box);
            }
            stack.Children.Add(new ScrollViewer
            {
                Style = (Style)Application.Current.Resources["ModernScrollViewer"],
                MaxHeight = 320,
                Content = list
            });

            // Cancel closes with false, since setting DialogResult on a window shown with
            // ShowDialog closes it.
            var buttons = new List<UIElement> { DialogKit.Secondary("取消", () => { DialogResult = false; }) };
            if (offerSwitch && !string.IsNullOrEmpty(report.SuggestedGameVersion))
                buttons.Add(DialogKit.Secondary("改用 " + report.SuggestedGameVersion, () =>
                {
                    // The flag is set before DialogResult because setting DialogResult closes the
                    // window, and the caller reads the flag once ShowDialog returns true.
                    SwitchGameVersion = true;
                    DialogResult = true;
                }));
            buttons.Add(DialogKit.Primary("修复所选", Confirm));
            stack.Children.Add(DialogKit.Buttons(buttons.ToArray()));

            Content = DialogKit.Card(stack);
            DialogKit.WireDrag(this, titleBlock);
            DialogKit.WireKeys(this, null);
        }

        /// <summary>
        /// With SwitchGameVersion false, a true result with an empty Selected means the user ticked
        /// nothing.
        /// </summary>
        private void Confirm()
        {
            foreach (var (box, action) in _rows)
                if (box.IsChecked == true) Selected.Add(action);
            DialogResult = true;
        }
    }
}
