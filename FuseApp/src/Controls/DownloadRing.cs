using System;
using System.Linq;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;
using Fuse.Core.Download;

namespace Fuse.App.Controls
{
    /// <summary>板块下方的下载指示环：该板块发起的下载任务的合计进度,没有任务时隐藏。</summary>
    public sealed class DownloadRing : Grid
    {
        private const double RingSize = 26;
        private readonly string _panelKind;
        private readonly Path _arc;
        private readonly TextBlock _label;

        public DownloadRing(string panelKind)
        {
            _panelKind = panelKind;
            Visibility = Visibility.Collapsed;
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var ring = new Grid { Width = RingSize, Height = RingSize };
            ring.Children.Add(new Ellipse
            {
                Stroke = new SolidColorBrush(Color.FromArgb(0x30, 0xFF, 0xFF, 0xFF)),
                StrokeThickness = 3,
            });
            _arc = new Path { StrokeThickness = 3, StrokeStartLineCap = PenLineCap.Round, StrokeEndLineCap = PenLineCap.Round };
            _arc.SetResourceReference(Shape.StrokeProperty, "GreenBrush");
            ring.Children.Add(_arc);
            Children.Add(ring);

            _label = new TextBlock { FontSize = 11, MaxWidth = 260, TextTrimming = TextTrimming.CharacterEllipsis, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 0, 0) };
            _label.SetResourceReference(TextBlock.ForegroundProperty, "TextSecondaryBrush");
            Grid.SetColumn(_label, 1);
            Children.Add(_label);

            Loaded += (_, _) =>
            {
                AppServices.Queue.TaskChanged += OnTaskChanged;
                Refresh();
            };
            Unloaded += (_, _) => AppServices.Queue.TaskChanged -= OnTaskChanged;
        }

        // TaskChanged is raised on the queue's worker threads.
        private void OnTaskChanged(DownloadTaskRecord record) =>
            Dispatcher.BeginInvoke(new Action(Refresh));

        private void Refresh()
        {
            var tasks = AppServices.Queue.GetTasks();
            var active = tasks
                .Where(t => t.Status is DownloadTaskStatus.Queued or DownloadTaskStatus.Downloading or DownloadTaskStatus.Paused)
                .ToList();
            // A failed task keeps its owner, so after 重试 it shows on the ring that queued it.
            DownloadFocus.Sync(tasks.Where(t => t.Status == DownloadTaskStatus.Failed || active.Contains(t)).Select(t => t.TaskId));
            var mine = active.Where(t => DownloadFocus.OwnerOf(t.TaskId) == _panelKind).ToList();
            if (mine.Count == 0)
            {
                Visibility = Visibility.Collapsed;
                return;
            }
            Visibility = Visibility.Visible;
            // Each task counts equally; e.g. one task at 100% and one at 0% show half a ring.
            double progress = mine.Average(t => t.Progress);
            _arc.Data = Arc(progress);
            _label.Text = mine.Count == 1
                ? $"{mine[0].Name} · {progress:P0}"
                : $"{mine.Count} 个任务 · {progress:P0}";
        }

        /// <summary>A clockwise arc from the top covering the given share of the ring.</summary>
        private static Geometry Arc(double progress)
        {
            double p = Math.Max(0, Math.Min(0.9999, progress));
            double r = (RingSize - 3) / 2, c = RingSize / 2;
            double angle = p * 2 * Math.PI;
            var start = new Point(c, c - r);
            var end = new Point(c + r * Math.Sin(angle), c - r * Math.Cos(angle));
            var figure = new PathFigure { StartPoint = start, IsClosed = false };
            figure.Segments.Add(new ArcSegment(end, new Size(r, r), 0, p > 0.5, SweepDirection.Clockwise, true));
            return new PathGeometry(new[] { figure });
        }
    }
}
