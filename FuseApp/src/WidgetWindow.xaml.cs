/*
 * Drives a transparent floating launcher window built around a round start button that fans out
 * five petal buttons. A 50 ms hover timer measures the pointer against the button and a pentagon
 * around it, opening the petals on contact and closing them after a grace period. Each petal keeps
 * one TransformGroup, built collapsed in the constructor, animated along an arc, and given a float
 * offset once the window has loaded. A click on the button without dragging launches the last
 * version. Outside callers report launch start, progress, success or failure through Notify
 * methods that hop onto the UI thread, where a 16 ms timer animates the button's scale, glow and
 * flash until FinishFx restores the resting state; dragging moves the window and saves its
 * position to the shared config.
 */
using System;
using System.Linq;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Shapes;
using Fuse.App.Panels;
using Fuse.Core.Config;
using Fuse.Core;
using Fuse.Core.Versioning;
using Fuse.Core.Logging;
using Fuse.Core.Launching;

namespace Fuse.App;

/// <summary>
/// 浮动 Widget：透明窗口 + 两态（图标态 ⟷ 花瓣态）。
/// 鼠标滑入图标气泡 → 花瓣态；离开气泡区域一段时间后 → 收起回图标态；
/// 气泡可拖动，位置持久化。
/// </summary>
public partial class WidgetWindow : Window
{
    /// <summary>
    /// True from OpenPetals until ClosePetals actually collapses them; UpdateHover picks its open
    /// test or its close test from this flag.
    /// </summary>
    private bool _petalsOpen;
    /// <summary>
    /// Set only once the pointer has moved more than 6 px with the button pressed, so a short press
    /// still counts as a click that launches.
    /// </summary>
    private bool _dragging;
    /// <summary>
    /// Pointer position in window coordinates at mouse-down; each move shifts the window by the
    /// distance from this point.
    /// </summary>
    private Point _dragStart;
    /// <summary>
    /// Polls the pointer every 50 ms instead of relying on enter and leave events; it is started
    /// only in the Loaded handler.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _hoverTimer;

    // ── 启动按钮圆心在 SafeArea 内的坐标（偏移 98 + 半径 40）。 ──
    private const double OrbCenterInSafe = 138;
    // 展开后，鼠标在这个边心距的五边形之内就别关：半径 40 + 10px 缓冲。
    private const double KeepOpenApothem = 50;
    // 多久没回来就真关掉。
    private const double CloseGraceMs = 1500;
    /// <summary>
    /// Deadline after which the petals collapse; null means no countdown is running, and any return
    /// to the keep area or onto a petal clears it.
    /// </summary>
    private DateTime? _closeDueAt;

    /// <summary>启动成功/失败的呼吸反馈状态。</summary>
    private enum LaunchFxState
    {
        /// <summary>
        /// Resting state: the effect timer is stopped and the button sits at scale 1.
        /// </summary>
        Idle,
        /// <summary>
        /// Entered only through NotifyLaunchStarted; Success and Fail are reachable only from here,
        /// so late or repeated notifications are ignored.
        /// </summary>
        Breathing,
        Success,
        Fail
    }

    private LaunchFxState _fxState = LaunchFxState.Idle;
    /// <summary>
    /// Render pump for the launch feedback; it runs only between NotifyLaunchStarted and FinishFx.
    /// </summary>
    private readonly System.Windows.Threading.DispatcherTimer _fxTimer;
    /// <summary>
    /// Start time of the current phase; FxTick derives the Success and Fail timing from the time
    /// elapsed since it.
    /// </summary>
    private DateTime _fxPhaseStart;
    /// <summary>
    /// Accumulated sine phase of the breathing; reset to 0 on each launch so the breath starts from
    /// scale 1.
    /// </summary>
    private double _wobblePhase;
    private ScaleTransform? _orbScale;        // 启动按钮（Orb 根）上的缩放，动画驱动点
    private TranslateTransform? _orbShift;    // 同上的微小抖动平移
    /// <summary>
    /// Private copy of the OrbGlow shadow that the breathing and the pulse animate; null whenever
    /// no launch effect is running.
    /// </summary>
    private System.Windows.Media.Effects.DropShadowEffect? _glowClone;
    private Ellipse? _fxFlash;                // 成功白闪（挂 FxLayer 画布上）

    private double _fxProgress = 0.05;        // 0..1，游戏启动进度驱动呼吸
    private double _currentScale = 1.0;       // 当前 Orb 缩放系数（给 hover 用）
    private double _pulseFromScale = 1.0;     // 脉冲起点：不硬切
    // 5 朵花瓣的目标角度（度）。
    private static readonly double[] TargetAngles = [162, 18, 234, 306, 90];
    private const double ArcRadius = 100;   // 花朵轨迹半径
    private const double PetalCenter = 37;  // 花瓣缩放/旋转中心
    private const double SweepDeg = 72;     // =360/5，收起时多转的角度
    private const double OvershootDeg = 5;  // 展开时越过目标再回弹的角度
    private const double FlashPeak = 0.82;  // 成功白闪峰值不透明度
    private const double FxTotalMs = 620;   // 成功脉冲总时长
    /// <summary>
    /// With hiding on, the widget disappears at 360 ms, before the 620 ms total, so FinishFx is
    /// then reached through HideAfterLaunchFx instead.
    /// </summary>
    private const double HideAfterLaunchMs = 360; // 脉冲开始后多久隐藏
    // 窗口 / SafeArea / 启动按钮的尺寸。
    private const double WindowW = 460, WindowH = 380;
    private const double SafeAreaSide = 240;
    private const double OrbSide = 80;
    private const double OrbInSafe = 98;

    /// <summary>供脉冲闪光 Ellipse（子 Canvas）连到 <see cref="Orb"/> 的坐标系。</summary>
    public static Point OrbCenterInWindow => new Point(248, 208); // SafeArea 偏移 (110,70) + 98 + 半径 40

    /// <summary>启动按钮圆心的屏幕坐标。</summary>
    public Point OrbCenterOnScreen =>
        Orb.PointToScreen(new Point(Orb.ActualWidth / 2.0, Orb.ActualHeight / 2.0));

    /// <summary>重新渲染启动按钮上的白色图标；已加载时重新启动闪烁动画。</summary>
    public void RefreshOrbGlyph()
    {
        try
        {
            // The rendered face replaces the carved image; if rendering throws, the catch leaves
            // the image's previous source in place.
            OrbCarved.Source = OrbGlyph.RenderWhiteFace();
        }
        catch
        {
            // 渲染失败时保留原图标
        }

        // Before Loaded, the Loaded handler starts the twinkle instead; calling StartTwinkle again
        // after load restarts the opacity animations, since BeginAnimation replaces running ones.
        if (IsLoaded)
            StartTwinkle();
    }

    public WidgetWindow()
    {
        // Must run first, because every named element used below (Orb, DropHint, the petals) is
        // created by it.
        InitializeComponent();
        Icon = AppIcon.Image;
        // The position is applied before the window is first shown, so it does not appear at a
        // default spot and then jump.
        ApplySavedPosition();
        RefreshOrbGlyph();
        // 拖入认证服务器地址 → 添加认证源
        AllowDrop = true;
        // Decides on each drag-over whether the payload is an auth-server address: if so the
        // cursor shows Copy and the hint appears, otherwise the drop is refused and the hint
        // hidden.
        PreviewDragOver += (_, e) =>
        {
            if (!AuthServerDrop.TryGetUrl(e.Data))
            {
                e.Effects = System.Windows.DragDropEffects.None;
                DropHint.Visibility = Visibility.Collapsed;
                e.Handled = true;
                return;
            }
            e.Effects = System.Windows.DragDropEffects.Copy;
            DropHint.Visibility = Visibility.Visible;
            e.Handled = true;
        };
        PreviewDragLeave += (_, _) => DropHint.Visibility = Visibility.Collapsed;
        // The hint is hidden first on every drop; only a payload that yields a URL is marked
        // handled and passed to AddAsync together with this window.
        Drop += async (_, e) =>
        {
            DropHint.Visibility = Visibility.Collapsed;
            if (!AuthServerDrop.TryGetUrl(e.Data, out var url)) return;
            e.Handled = true;
            await AuthServerDrop.AddAsync(url, this);
        };
        // Each petal starts at scale 0 and opacity 0 with the collapsed transform; AnimatePetals
        // later reuses this same TransformGroup, so its child order must stay as built here.
        foreach (var petal in Petals())
        {
            petal.RenderTransform = BuildPetalTransform(Array.IndexOf(Petals(), petal), collapsed: true);
            petal.Opacity = 0;
        }
        _hoverTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(50)
        };
        _hoverTimer.Tick += (_, _) => UpdateHover();

        // 启动按钮（Orb）持久变换：缩放 + 抖动平移。
        _orbScale = new ScaleTransform(1, 1)
        {
            CenterX = OrbSide / 2.0,
            CenterY = OrbSide / 2.0
        };
        // The scale is centred on (40,40), the middle of the 80 px button, and the translate comes
        // after it in the group, so the jitter offset is in unscaled pixels.
        _orbShift = new TranslateTransform();
        var orbGroup = new TransformGroup();
        orbGroup.Children.Add(_orbScale);
        orbGroup.Children.Add(_orbShift);
        Orb.RenderTransform = orbGroup;

        // 脉冲反馈渲染泵：约 60fps 驱动 Orb scale / glow / flash
        _fxTimer = new System.Windows.Threading.DispatcherTimer
        {
            Interval = TimeSpan.FromMilliseconds(16)
        };
        _fxTimer.Tick += (_, _) => FxTick();

        // 图标动画等视觉树稳定后以 Background 优先级再启动，不拖慢窗口显示。
        Loaded += (_, _) => Dispatcher.BeginInvoke(new Action(() =>
        {
            // Each flag guards its setup against a second Loaded event; the twinkle flag is set
            // only inside StartTwinkle after it succeeds, so a failed twinkle is retried on the
            // next Loaded.
            if (!_twinkleStarted)
                StartTwinkle();
            if (!_iconStarted)
            {
                _iconStarted = true;
                SetupPetalIcons();
            }
            if (!_floatStarted)
            {
                _floatStarted = true;
                SetupPetalFloat();
            }
            // Hover polling begins only here, once the visual tree has settled.
            _hoverTimer.Start();
        }), System.Windows.Threading.DispatcherPriority.Background);
    }

    private void UpdateHover()
    {
        // A hidden window leaves the petal state unchanged.
        if (!IsVisible) return;
        // Measured relative to SafeArea, so dx and dy below are offsets from the button centre at
        // (138,138).
        var p = Mouse.GetPosition(SafeArea);
        if (double.IsNaN(p.X) || double.IsNaN(p.Y)) return;
        var dx = p.X - OrbCenterInSafe;
        var dy = p.Y - OrbCenterInSafe;
        if (!_petalsOpen)
        {
            _closeDueAt = null;
            // 跟随脉冲动画的当前气泡大小，而不是写死的半径 40。
            var r = OrbSide / 2.0 * _currentScale;
            // Example: while breathing at scale 1.05 the hit radius is 42, so a pointer 41 px from
            // the centre opens the petals; at rest the radius is 40.
            if (dx * dx + dy * dy <= r * r) OpenPetals();
            return;
        }
        // 已展开：鼠标在保持区域内或悬停在花瓣上就一直不关。
        if (InsideKeepArea(dx, dy) ||
            Petals().Any(b => b.IsMouseOver))
        {
            _closeDueAt = null;
            return;
        }
        // 鼠标离开气泡区域 → 再宽限 CloseGraceMs 才真收起，别一触即走。
        if (_closeDueAt == null)
        {
            // The first tick outside only arms the deadline; with 50 ms ticks the petals collapse
            // on the first tick at least 1500 ms later, unless the pointer came back in between.
            _closeDueAt = DateTime.Now.AddMilliseconds(CloseGraceMs);
            return;
        }
        if (DateTime.Now < _closeDueAt.Value) return;
        _closeDueAt = null;
        // ClosePetals may still keep the petals open while a panel is showing; the deadline is
        // cleared either way, so a new countdown starts on the next tick outside.
        ClosePetals();
    }

    /// <summary>以启动按钮圆心为中心、边心距 KeepOpenApothem 的正五边形内视为仍在气泡附近。</summary>
    private static bool InsideKeepArea(double dx, double dy)
    {
        const int petalCount = 5;
        // Edge normals point at 126°, 198°, 270°, 342° and 54° (counter-clockwise, y up), giving a
        // flat bottom edge and a vertex straight up.
        var startDeg = 126d;
        for (int i = 0; i < petalCount; i++)
        {
            var angle = (startDeg + i * 72.0) * Math.PI / 180.0; // UI 坐标 y 向下，故取负 sin
            var cosv = Math.Cos(angle);
            var sinv = -Math.Sin(angle);
            // A point is inside only if its projection on every edge normal is at most 50.
            // Example: straight below, dy = 50 lies on the bottom edge and dy = 51 is out;
            // straight up the limit is the vertex at about 61.8 px (50 / cos 36°).
            if (dx * cosv + dy * sinv > KeepOpenApothem) return false;
        }
        return true;
    }

    /// <summary>开始启动：进入呼吸态。可在任意线程调用。</summary>
    public void NotifyLaunchStarted() => Dispatcher.BeginInvoke(new Action(() =>
    {
        // Progress and phase are reset even if a previous pulse is still running; the glow clone
        // is made before the timer starts, so the first tick already has a glow to drive.
        _fxProgress = 0.05;
        _wobblePhase = 0;
        _fxState = LaunchFxState.Breathing;
        _fxPhaseStart = DateTime.Now;
        EnsureGlowClone();
        if (!_fxTimer.IsEnabled) _fxTimer.Start();
        Boot("[fx] breathing");
    }));

    /// <summary>启动器报告新进度，让呼吸跟上（0..1）。</summary>
    public void NotifyLaunchProgress(double progress) => Dispatcher.BeginInvoke(new Action(() =>
    {
        // 只在呼吸态吸收进度；成功/失败锁后不回抖。
        if (_fxState != LaunchFxState.Breathing) return;
        // Progress only grows and is capped at 0.95: after 0.4, a report of 0.3 leaves 0.4, and a
        // report of 1.0 becomes 0.95.
        _fxProgress = Math.Max(_fxProgress, Math.Min(0.95, progress));
    }));

    /// <summary>游戏窗口出现（可能随后隐藏启动器）后触发短脉冲，让两条隐藏路径看起来不是生硬消失。</summary>
    public void NotifyLaunchSucceeded() => Dispatcher.BeginInvoke(new Action(() =>
    {
        if (_fxState != LaunchFxState.Breathing) return;
        // Capturing the current breathing scale lets the pulse start wherever the breath was, for
        // example 1.03, rather than snapping to 1.
        _pulseFromScale = _currentScale;
        _fxState = LaunchFxState.Success;
        _fxPhaseStart = DateTime.Now;
        // The ring is spawned once here; FxTick then grows and fades it.
        SpawnSuccessFx();
        Boot("[fx] success pulse");
    }));

    /// <summary>启动失败：收缩、变暗再回弹。</summary>
    public void NotifyLaunchFailed() => Dispatcher.BeginInvoke(new Action(() =>
    {
        // Fail adds no extra element; FxTick animates only the button's scale and opacity.
        if (_fxState != LaunchFxState.Breathing) return;
        _pulseFromScale = _currentScale;
        _fxState = LaunchFxState.Fail;
        _fxPhaseStart = DateTime.Now;
        Boot("[fx] fail pulse");
    }));

    // ──────────── 脉冲反馈实现 ────────────

    /// <summary>DropShadowEffect 克隆一份：静止值来自资源，动态呼吸、脉冲改克隆，不碰全局资源。</summary>
    private void EnsureGlowClone()
    {
        // The clone is made once per launch; FinishFx nulls it, so the next launch clones afresh
        // from the resource.
        if (_glowClone != null) return;
        if (TryFindResource("OrbGlow") is System.Windows.Media.Effects.DropShadowEffect src)
            _glowClone = src.Clone();
        // If no OrbGlow shadow is found, the clone stays null and the disc's effect is set to null
        // until FinishFx restores the resource reference.
        OrbDisc.Effect = _glowClone;
    }

    /// <summary>渲染泵：按当前状态把 Orb.scale / Flash.opacity 写上去。</summary>
    private void FxTick()
    {
        // 各阶段都按已过时间计算，帧率不稳时动画进度也不漂移。
        var elapsed = (DateTime.Now - _fxPhaseStart).TotalMilliseconds;
        switch (_fxState)
        {
            case LaunchFxState.Breathing:
                {
                    // A floor of 0.05 keeps a minimum breath even before any progress arrives.
                    var p = Math.Max(0.05, _fxProgress);
                    // 频率 / 幅度 / 光晕都随进度爬升，越接近启动越紧张。
                    var speed = 0.8 + 1.7 * p;      // Hz
                    // Example: at p = 0.05 the breath runs at about 0.885 Hz with amplitude
                    // 0.0151; at the 0.95 cap it runs at about 2.415 Hz with amplitude about
                    // 0.0556.
                    var amp = 0.015 + 0.045 * p * p;
                    // The breathing phase advances by a fixed 16 ms step per tick, the timer
                    // interval, rather than by measured elapsed time.
                    _wobblePhase += 2 * Math.PI * speed * 0.016;
                    var scale = 1.0 + amp * Math.Sin(_wobblePhase);
                    // 最后 25% 才抖动，没这道阈值所有中间进度都会产生视觉噪音。
                    var jitter = p > 0.75 ? (p - 0.75) / 0.25 : 0;
                    ApplyOrb(scale, jitter);
                    // glowBoost reaches at most 2.5 (p = 1 at a sine peak); at that value opacity
                    // clamps to 1 and the blur grows to 120 × 1.3 = 156.
                    var glowBoost = 2.0 * p * p + 0.5 * Math.Max(0, Math.Sin(_wobblePhase)) * p;
                    if (_glowClone != null)
                    {
                        _glowClone.Opacity = Math.Min(1.0, 0.9 + 0.1 * glowBoost);
                        _glowClone.BlurRadius = 120 * (1.0 + 0.12 * glowBoost);
                    }
                    break;
                }
            case LaunchFxState.Success:
                {
                    double scale;
                    if (elapsed < 120)
                    {
                        // 脉冲开头 120ms：从当前缩放 EaseOutQuad 拉到 1.2
                        var t = elapsed / 120.0;
                        // Example: at 60 ms, t = 0.5 eases to 0.75, so from a start scale of 1.0
                        // the button is at 1.15.
                        t = 1 - (1 - t) * (1 - t);  // EaseOutQuad
                        scale = _pulseFromScale + (1.2 - _pulseFromScale) * t;
                        ApplyOrb(scale, 0);
                    }
                    else
                    {
                        var t = Math.Min(1.0, (elapsed - 120) / 380.0);
                        // EaseOutBack briefly passes 1, so the scale dips slightly below 1.0
                        // (about 0.98 at t = 0.5) before settling exactly on 1.0 at 500 ms.
                        scale = 1.2 - 0.2 * EaseOutBack(t);
                        ApplyOrb(scale, 0);
                    }

                    // Read from config on every tick, so the hide decision follows the current
                    // setting.
                    var hide = !AppServices.Config.KeepVisibleOnLaunch;
                    // 闪光强度（0..1）；要隐藏时 140ms 后保持满亮直到隐藏
                    var flashy = FlashCurve(elapsed) / FlashPeak;
                    // When hiding, the flash is held at full from 140 ms until the window hides at
                    // 360 ms instead of decaying.
                    if (hide && elapsed >= 140) flashy = 1;
                     OrbFlash.Opacity = FlashPeak * flashy;
                    if (_fxFlash != null)
                    {
                        // The ring grows and fades over the first 300 ms only; after that ft stays
                        // 1 and the ring is transparent.
                        var ft = Math.Min(1.0, elapsed / 300);
                        _fxFlash.Opacity = 0.46 * (1 - ft);
                        var expand = 1.0 + 1.4 * ft;
                        var ds = OrbSide * expand;          // +140%
                        // Width is twice ds so the ellipse stays centred: at ft = 0 it is 160 px
                        // wide, the size it was spawned at, and at ft = 1 it is 80 × 2.4 × 2 = 384
                        // px.
                        _fxFlash.Width = _fxFlash.Height = ds * 2;
                         // Left and top shift by ds as the ring grows, keeping it centred on
                         // OrbCenterInWindow.
                         Canvas.SetLeft(_fxFlash, OrbCenterInWindow.X - ds);
                        Canvas.SetTop(_fxFlash, OrbCenterInWindow.Y - ds);
                    }
                    if (_glowClone != null)
                    {
                        // flashy 1 gives full opacity and a blur of 210; at 0 the glow returns to
                        // 0.9 and 120.
                        _glowClone.Opacity = 0.9 + 0.1 * flashy;
                        _glowClone.BlurRadius = 120 + 90 * flashy;
                    }

                    // The hide check comes before the FxTotalMs check, so with hiding on the pulse
                    // ends at 360 ms through HideAfterLaunchFx; with it off the pulse runs until
                    // just past 620 ms.
                    if (hide && elapsed >= HideAfterLaunchMs)
                    {
                        HideAfterLaunchFx();
                        return;
                    }

                    if (elapsed > FxTotalMs) FinishFx();
                    break;
                }
            case LaunchFxState.Fail:
                {
                    // The phases run back to back: the shrink ends at 160 ms, the hold at 400 ms
                    // and the grow at 760 ms.
                    const double shrinkMs = 160, holdMs = 240, growMs = 360;
                    if (elapsed < shrinkMs)
                    {
                        // EaseOutQuad from the captured scale to 0.88; opacity is held at 1 while
                        // shrinking.
                        var t = 1 - (1 - elapsed / shrinkMs) * (1 - elapsed / shrinkMs);
                        ApplyOrb(_pulseFromScale + (0.88 - _pulseFromScale) * t, 0);
                        Orb.Opacity = 1.0;
                    }
                    else if (elapsed < shrinkMs + holdMs)
                    {
                        ApplyOrb(0.88, 0);
                        // Opacity falls linearly over the hold, e.g. to 1 - 0.45 × 0.5 = 0.775 at
                        // 280 ms, reaching 0.55 at its end.
                        Orb.Opacity = 1.0 - 0.45 * ((elapsed - shrinkMs) / holdMs);
                    }
                    else
                    {
                        var t = Math.Min(1.0, (elapsed - shrinkMs - holdMs) / growMs);
                        // Smoothstep (3t² - 2t³) eases the scale back from 0.88 to 1 and the
                        // opacity from 0.55 to 1 together.
                        var eased = t * t * (3 - 2 * t);
                        ApplyOrb(0.88 + 0.12 * eased, 0);
                        Orb.Opacity = 0.55 + 0.45 * eased;
                        if (t >= 1.0) { FinishFx(); return; }
                    }
                    // Backstop at 1200 ms; the grow branch normally ends the phase at 760 ms.
                    if (elapsed > 1200) FinishFx();
                    break;
                }
        }
    }

    /// <summary>把 scale / 轻微 jitter 写到 Orb 上。</summary>
    private void ApplyOrb(double scale, double jitter)
    {
        // UpdateHover uses this value as the hit-radius factor, so the clickable circle follows
        // the visible size.
        _currentScale = scale;
        if (_orbScale != null)
        {
            _orbScale.ScaleX = scale;
            _orbScale.ScaleY = scale;
        }
        // jitter 是 0..1，对应 2.5 px 幅度；拖拽时清零。
        if (_orbShift != null)
        {
            // With no jitter, or while dragging, the offset is zeroed so the button holds still
            // under the pointer.
            if (jitter <= 0 || _dragging)
            {
                _orbShift.X = 0;
                _orbShift.Y = 0;
            }
            else
            {
                var amp = 2.5 * jitter;
                // A fresh random offset in [-amp, amp] on each axis every tick; it shares the
                // random source with the petal float.
                _orbShift.X = (_floatRnd.NextDouble() * 2 - 1) * amp;
                _orbShift.Y = (_floatRnd.NextDouble() * 2 - 1) * amp;
            }
        }
    }

    /// <summary>成功时在 FxLayer 上生成一圈向外扩散的白色径向光环。</summary>
    private void SpawnSuccessFx()
    {
        // Starts 160 px wide, twice the button's size, at opacity 0.5; the first tick resets
        // opacity to the 0.46 start of the fade.
        _fxFlash = new Ellipse
        {
            Width = OrbSide * 2,
            Height = OrbSide * 2,
            Opacity = 0.50
        };
        // The gradient is opaque white at the centre, partly transparent at 45 % and fully
        // transparent at the rim, so the ring fades out at its edge.
        _fxFlash.Fill = new RadialGradientBrush
        {
            GradientOrigin = new Point(0.5, 0.5),
            GradientStops =
            {
                new GradientStop(Color.FromArgb(0xFF, 0xFF, 0xFF, 0xFF), 0.0),
                new GradientStop(Color.FromArgb(0x66, 0xFF, 0xFF, 0xFF), 0.45),
                new GradientStop(Color.FromArgb(0x00, 0xFF, 0xFF, 0xFF), 1.0)
            }
        };
         Canvas.SetLeft(_fxFlash, OrbCenterInWindow.X - OrbSide);
        Canvas.SetTop(_fxFlash, OrbCenterInWindow.Y - OrbSide);
        // FinishFx clears all of FxLayer's children, which removes this ring.
        FxLayer.Children.Add(_fxFlash);
    }

    private void HideAfterLaunchFx()
    {
        // 游戏可见后，Widget 隐藏但不退出；先关掉开着的面板再隐藏。
        try { Fuse.App.Panels.PanelWindow.CloseAll(); } catch (System.Exception) { }
        // FinishFx runs before Hide, so the button is back at rest the next time the window is
        // shown.
        FinishFx();
        Hide();
        Boot("[fx] hidden after launch");
    }

    /// <summary>恢复静止。同时恢复 DropShadowEffect 和 scale，等待下一次呼吸。</summary>
    private void FinishFx()
    {
        // Stopping the timer first means no later tick can overwrite the reset values below.
        _fxTimer.Stop();
        _fxState = LaunchFxState.Idle;
        ApplyOrb(1.0, 0);
        Orb.Opacity = 1.0;
        OrbFlash.Opacity = 0;
        // 恢复对 OrbGlow 资源的动态引用。
        OrbDisc.SetResourceReference(UIElement.EffectProperty, "OrbGlow");
        _glowClone = null;
        FxLayer.Children.Clear();
        _fxFlash = null;
        Boot("[fx] idle");
    }

    // ── 曲线 ──

    /// <summary>成功闪光的不透明度曲线：60ms 升到峰值，保持到 140ms，再按三次方衰减到 520ms。</summary>
    private static double FlashCurve(double ms)
    {
        // Example: at 30 ms, t = 0.5 gives 0.82 × 0.75 = 0.615; at 330 ms, t = 0.5 gives 0.82 ×
        // 0.125 ≈ 0.1025.
        if (ms <= 0) return 0;
        if (ms < 60)
        {
            var t = ms / 60.0;
            return FlashPeak * (1 - (1 - t) * (1 - t));
        }
        if (ms < 140) return FlashPeak;
        if (ms < 520)
        {
            var t = (ms - 140) / (520.0 - 140.0);
            return FlashPeak * (1 - t) * (1 - t) * (1 - t);
        }
        return 0;
    }

    /// <summary>标准 EaseOutBack 曲线（c1 = 1.70158）。</summary>
    private static double EaseOutBack(double x)
    {
        const double c1 = 1.70158;
        const double c3 = c1 + 1.0;
        // Returns 0 at x = 0 and 1 at x = 1, rising above 1 in between, e.g. about 1.088 at x =
        // 0.5.
        return 1 + c3 * Math.Pow(x - 1, 3) + c1 * Math.Pow(x - 1, 2);
    }

    /// <summary>
    /// The order matches TargetAngles index by index: PetalLogin at 162°, PetalDownload at 18°,
    /// PetalSettings at 234°, PetalVersions at 306° and PetalMore at 90°. Each call builds a new
    /// array, so callers locate petals by reference.
    /// </summary>
    private Button[] Petals() => [PetalLogin, PetalDownload, PetalSettings, PetalVersions, PetalMore];

    /// <summary>
    /// 每一朵花瓣的变换组：
    /// 缩放 → 旋转 → 沿半径平移 → 反向旋转（保持图标朝向）。
    /// collapsed 时缩放为 0，角度多转 SweepDeg。
    /// </summary>
    private static TransformGroup BuildPetalTransform(int index, bool collapsed)
    {
        var start = TargetAngles[index];
        // Collapsed petals sit 72° further round, one petal slot, so opening sweeps each into
        // place from its neighbour's position.
        var overshootStart = start + SweepDeg;
        // Rotating by θ, moving 100 px along x and rotating back by θ about the same centre
        // cancels the rotation and leaves a pure offset of 100 px at angle θ counter-clockwise
        // from the right: 90° lands straight above, 18° up-right, 234° down-left. Animating both
        // angles thus moves the petal along the circle while it stays upright.
        return new TransformGroup
        {
            Children =
            {
                new ScaleTransform(collapsed ? 0 : 1, collapsed ? 0 : 1, PetalCenter, PetalCenter),
                new RotateTransform(collapsed ? overshootStart : start, PetalCenter, PetalCenter),
                new TranslateTransform(ArcRadius, 0),
                new RotateTransform(collapsed ? -overshootStart : -start, PetalCenter, PetalCenter)
            }
        };
    }

    /// <summary>展开：沿弧线扫入（0.46s，每朵错开 60ms）；收起：0.22s CubicEaseIn 扫回。</summary>
    private void AnimatePetals(bool open)
    {
        for (var i = 0; i < Petals().Length; i++)
        {
            var petal = Petals()[i];
            var start = TargetAngles[i];
            var overshootStart = start + SweepDeg;

            // The casts at indices 0, 1 and 3 rely on BuildPetalTransform's order; the float
            // offset that SetupPetalFloat appends sits at index 4 and is left alone.
            var group = petal.RenderTransform as TransformGroup
                        ?? BuildPetalTransform(i, collapsed: true);
            petal.RenderTransform = group;
            var scale = (ScaleTransform)group.Children[0];
            var rotate = (RotateTransform)group.Children[1];
            var counter = (RotateTransform)group.Children[3];

            if (open)
            {
                // 先越过目标 OvershootDeg（78% 处，CubicEase），再回到 start；
                // counter 同步反向旋转，保持图标朝向。
                var sweep = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromMilliseconds(460),
                    BeginTime = Stagger(i)
                };
                // The first key frame pins the angle to θ + 72, so an open that interrupts a close
                // still starts from the collapsed angle. Example for the top petal: 162° → 85° at
                // 78 % → 90°.
                sweep.KeyFrames.Add(new LinearDoubleKeyFrame(overshootStart, KeyTime.FromPercent(0)));
                sweep.KeyFrames.Add(new EasingDoubleKeyFrame(
                    start - OvershootDeg,
                    KeyTime.FromPercent(0.78),
                    new CubicEase { EasingMode = EasingMode.EaseOut }));
                sweep.KeyFrames.Add(new EasingDoubleKeyFrame(
                    start,
                    KeyTime.FromPercent(1),
                    new QuadraticEase { EasingMode = EasingMode.EaseInOut }));
                var counterSweep = new DoubleAnimationUsingKeyFrames
                {
                    Duration = TimeSpan.FromMilliseconds(460),
                    BeginTime = Stagger(i)
                };
                // The counter rotation mirrors the sweep with negated angles, keeping the icon
                // upright over the whole arc.
                counterSweep.KeyFrames.Add(new LinearDoubleKeyFrame(-overshootStart, KeyTime.FromPercent(0)));
                counterSweep.KeyFrames.Add(new EasingDoubleKeyFrame(
                    -(start - OvershootDeg),
                    KeyTime.FromPercent(0.78),
                    new CubicEase { EasingMode = EasingMode.EaseOut }));
                counterSweep.KeyFrames.Add(new EasingDoubleKeyFrame(
                    -start,
                    KeyTime.FromPercent(1),
                    new QuadraticEase { EasingMode = EasingMode.EaseInOut }));
                rotate.BeginAnimation(RotateTransform.AngleProperty, sweep);
                counter.BeginAnimation(RotateTransform.AngleProperty, counterSweep);

                // 缩放用 BackEase 回弹进场
                var zoom = new DoubleAnimation(
                    1, TimeSpan.FromMilliseconds(460))
                {
                    EasingFunction = new BackEase
                    {
                        Amplitude = 1.56,
                        EasingMode = EasingMode.EaseOut
                    },
                    BeginTime = Stagger(i)
                };
                // BackEase with amplitude 1.56 makes each petal grow past full size and settle
                // back to 1.
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
                // With the 60 ms stagger the fifth petal starts at 240 ms and ends its sweep at
                // 700 ms; its fade-in fills only the first 160 ms of that.
                petal.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(1, TimeSpan.FromMilliseconds(160))
                    {
                        BeginTime = Stagger(i)
                    });
            }
            else
            {
                // Closing has no stagger: all petals sweep back to the collapsed angle together in
                // 220 ms, starting from wherever they currently are.
                var sweep = new DoubleAnimation(overshootStart,
                    TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                var counterSweep = new DoubleAnimation(-overshootStart,
                    TimeSpan.FromMilliseconds(220))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                rotate.BeginAnimation(RotateTransform.AngleProperty, sweep);
                counter.BeginAnimation(RotateTransform.AngleProperty, counterSweep);

                // Scale reaches 0 at 200 ms and opacity at 150 ms, so each petal vanishes before
                // its sweep ends.
                var zoom = new DoubleAnimation(0, TimeSpan.FromMilliseconds(200))
                {
                    EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn }
                };
                scale.BeginAnimation(ScaleTransform.ScaleXProperty, zoom);
                scale.BeginAnimation(ScaleTransform.ScaleYProperty, zoom);
                petal.BeginAnimation(UIElement.OpacityProperty,
                    new DoubleAnimation(0, TimeSpan.FromMilliseconds(150)));
            }
        }
    }

    /// <summary>每朵花瓣错开 index * 60ms。</summary>
    private static TimeSpan Stagger(int index) =>
        TimeSpan.FromMilliseconds(index * 60);

    private void Petal_Click(object sender, RoutedEventArgs e)
    {
        // 按花瓣 Tag 打开对应面板；登录和设置面板居中显示
        if (sender is not Button { Tag: string kind }) return;
        // The petal is looked up again by Tag with an ordinal comparison; First throws if no petal
        // carries that Tag.
        var petal = Petals().First(p => string.Equals(p.Tag as string, kind, StringComparison.Ordinal));
        // The anchor is the petal's right edge at half its height, converted to screen coordinates
        // for PanelWindow.
        var anchor = petal.PointToScreen(new Point(petal.ActualWidth, petal.ActualHeight / 2)
                     );
        // Only login and settings pass center = true; every other kind passes false.
        var center = kind is "login" or "settings";
        PanelWindow.ShowPanel(kind, anchor, center, this);
    }

    private void Orb_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // Each press starts as a potential click; capturing keeps move and up events coming to the
        // button even after the pointer leaves it.
        _dragging = false;
        _dragStart = e.GetPosition(this);
        Orb.CaptureMouse();
    }

    private void Orb_MouseMove(object sender, MouseEventArgs e)
    {
        if (!Orb.IsMouseCaptured || e.LeftButton != MouseButtonState.Pressed) return;
        var pos = e.GetPosition(this);
        // The threshold uses |dx| + |dy|: moving 4 px right and 3 px down (7) starts a drag, 3 and
        // 2 (5) does not.
        if (Math.Abs(pos.X - _dragStart.X) + Math.Abs(pos.Y - _dragStart.Y) > 6)
            _dragging = true;
        if (_dragging)
        {
            // Because the window moves with the pointer, the pointer stays near _dragStart in
            // window coordinates, so each move adds only the latest step.
            Left += pos.X - _dragStart.X;
            Top += pos.Y - _dragStart.Y;
        }
    }

    private void Orb_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        Orb.ReleaseMouseCapture();
        // A drag saves the new position and returns, so releasing after a drag does not launch.
        if (_dragging)
        {
            AppServices.Config.WidgetLeft = Left;
            AppServices.Config.WidgetTop = Top;
            AppServices.SaveConfig();
            _dragging = false;
            return;
        }

        // The launch is not awaited, so the mouse-up handler returns right away; a failure it
        // throws (the version scan, the launcher) is still logged and shown.
        _ = LaunchLastVersionAsync().ContinueWith(t => ErrorReporter.Report("启动失败", t.Exception!.GetBaseException()),
            TaskContinuationOptions.OnlyOnFaulted);
    }

    private void Orb_MouseLeave(object sender, MouseEventArgs e)
    {
        // 收起由 UpdateHover 定时处理，这里只释放捕获
        if (Orb.IsMouseCaptured && !_dragging)
        {
            Orb.ReleaseMouseCapture();
        }
    }

    internal static void Boot(string message)
    {
        // Writes to boot.log in the config file's folder, creating the folder if needed on each
        // call; each entry carries a millisecond timestamp and a [widget] tag.
        var dir = System.IO.Path.GetDirectoryName(AppServices.ConfigPath)!;
        System.IO.Directory.CreateDirectory(dir);
        LogSink.Append(System.IO.Path.Combine(dir, "boot.log"), $"[{DateTime.Now:HH:mm:ss.fff}] [widget] {message}\n");
    }

    public void SetVisible(bool visible)
    {
        if (visible) Show();
        else Hide();
    }

    // ──────────── 启动按钮气泡：图标 + 渐闪出场 ────────────
    private bool _twinkleStarted;
    /// <summary>
    /// Maximum float offset in pixels in each direction; each key frame picks a target in [-7, 7].
    /// </summary>
    private const double FloatRange = 7;
    private const double HoverScale = 1.25;
    private bool _floatStarted;
    private bool _iconStarted;
    /// <summary>
    /// One float offset per petal by index; entries stay null until SetupPetalFloat fills them, and
    /// the float helpers return early on null.
    /// </summary>
    private readonly TranslateTransform?[] _floatOffsets = new TranslateTransform?[5];
    /// <summary>
    /// A fixed seed makes the float paths and the jitter follow the same sequence on every run.
    /// </summary>
    private readonly Random _floatRnd = new Random(20261101);

    /// <summary>给花瓣设置无障碍名称和图标。</summary>
    private void SetupPetalIcons()
    {
        try
        {
            foreach (var petal in Petals())
            {
                // Petals without a non-empty string Tag keep their content and get no accessible
                // name.
                if (petal.Tag is not string kind || string.IsNullOrEmpty(kind)) continue;
                // Any kind other than the four listed gets the versions label.
                var tip = kind switch
                {
                    "login" => "登录",
                    "download" => "下载",
                    "settings" => "设置",
                    "more" => "更多",
                    _ => "版本"
                };
                System.Windows.Automation.AutomationProperties.SetName(petal, tip);

                // 花瓣图标由 IconGlyph 绘制
                var bmp = IconGlyph.Get(kind);
                // If IconGlyph returns null the petal keeps its existing content.
                if (bmp != null)
                {
                    // Hit testing is off so clicks and hover land on the petal button rather than
                    // the image.
                    var img = new Image
                    {
                        Source = bmp,
                        Width = 40,
                        Height = 40,
                        Stretch = System.Windows.Media.Stretch.Uniform,
                        IsHitTestVisible = false
                    };
                    System.Windows.Media.RenderOptions.SetBitmapScalingMode(img, System.Windows.Media.BitmapScalingMode.HighQuality);
                    petal.Content = img;
                }
            }
            Boot("petal icons ready");
        }
        catch (Exception ex)
        {
            // An exception stops the remaining petals and is only logged.
            Boot("petal icons failed: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    // ──────────── 花瓣轻微浮动 ────────────

    /// <summary>
    /// 每朵花瓣加一层缓慢随机浮动的 TranslateTransform；
    /// 悬停时冻结浮动并放大，离开或点击后恢复。
    /// </summary>
    private void SetupPetalFloat()
    {
        try
        {
            var petals = Petals();
            for (int i = 0; i < petals.Length; i++)
            {
                var petal = petals[i];
                // Petals whose transform is not a TransformGroup get no float, and their slot in
                // _floatOffsets stays null.
                if (petal.RenderTransform is not TransformGroup group) continue;
                var offset = new TranslateTransform(0, 0);
                // Appended after the counter rotation, so the float moves the petal in plain
                // screen pixels without disturbing the arc animation.
                group.Children.Add(offset);
                _floatOffsets[i] = offset;
                StartPetalFloat(i, 0, 0);

                // 悬停：冻结浮动并放大
                petal.MouseEnter += (_, _) =>
                {
                    // Entering a petal cancels any pending close; UpdateHover also keeps the
                    // petals open while any petal reports IsMouseOver.
                    _closeDueAt = null;
                    OnPetalHover(petal, entering: true);
                };
                petal.MouseLeave += (_, _) => OnPetalHover(petal, entering: false);
                // A click resets the hover state, so the float resumes and the hover scale
                // returns, and also cancels the countdown.
                petal.Click += (_, _) =>
                {
                    _closeDueAt = null;
                    OnPetalHover(petal, entering: false);
                };
            }
            Boot($"petal float ready ({petals.Length})");
        }
        catch (Exception ex)
        {
            Boot("petal float failed: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    private void StartPetalFloat(int index, double fromX, double fromY)
    {
        var offset = _floatOffsets[index];
        if (offset == null) return;

        // A random period between 3.2 and 5.6 s per start; X and Y share it but draw separate
        // random targets.
        var duration = TimeSpan.FromSeconds(3.2 + _floatRnd.NextDouble() * 2.4);
        offset.BeginAnimation(TranslateTransform.XProperty, FloatKeys(fromX, duration));
        offset.BeginAnimation(TranslateTransform.YProperty, FloatKeys(fromY, duration));
    }

    /// <summary>从起点出发，经三个随机偏移后回到起点，无限循环。</summary>
    private DoubleAnimationUsingKeyFrames FloatKeys(double from, TimeSpan duration)
    {
        var anim = new DoubleAnimationUsingKeyFrames
        {
            Duration = duration,
            RepeatBehavior = RepeatBehavior.Forever
        };
        var total = duration.TotalSeconds;
        // Key frames sit at 0 %, 25 %, 50 %, 75 % and 100 %; the first and last are the start
        // value, so each loop ends where it began and repeats without a jump.
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(from, TimeSpan.Zero));
        for (int k = 1; k <= 3; k++)
        {
            var target = (_floatRnd.NextDouble() * 2 - 1) * FloatRange;
            anim.KeyFrames.Add(new EasingDoubleKeyFrame(
                target,
                TimeSpan.FromSeconds(total * k / 4.0),
                new SineEase { EasingMode = EasingMode.EaseInOut }));
        }
        anim.KeyFrames.Add(new LinearDoubleKeyFrame(from, TimeSpan.FromSeconds(total)));
        return anim;
    }

    /// <summary>把浮动停在当前位置。</summary>
    private void FreezePetalFloat(int index)
    {
        var offset = _floatOffsets[index];
        if (offset == null) return;
        // Reading X and Y gives the current animated values; a 1 ms animation from and to that
        // value replaces the float and holds it, so the petal stays put instead of snapping back
        // to 0.
        var cx = offset.X;
        var cy = offset.Y;
        var instant = TimeSpan.FromMilliseconds(1);
        offset.BeginAnimation(TranslateTransform.XProperty, new DoubleAnimation(cx, cx, instant));
        offset.BeginAnimation(TranslateTransform.YProperty, new DoubleAnimation(cy, cy, instant));
    }

    /// <summary>悬停时冻结浮动并放大花瓣，离开时恢复浮动和原大小。</summary>
    private void OnPetalHover(Button petal, bool entering)
    {
        try
        {
            var petals = Petals();
            var index = Array.IndexOf(petals, petal);
            if (index < 0) return;

            if (entering)
                FreezePetalFloat(index);
            else
            {
                var offset = _floatOffsets[index];
                // Resuming from the frozen offset lets the new loop start where the petal stopped.
                StartPetalFloat(index, offset?.X ?? 0, offset?.Y ?? 0);
            }

            // Petals whose template has no ScaleTransform named petalHoverScale only freeze and
            // resume their float, without scaling.
            if (petal.Template?.FindName("petalHoverScale", petal) is not ScaleTransform hover)
                return;

            // Grows to 1.25 in 140 ms on entry and returns to 1 in 180 ms on leave.
            var scale = new DoubleAnimation(entering ? HoverScale : 1.0,
                TimeSpan.FromMilliseconds(entering ? 140 : 180))
            {
                EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut }
            };
            hover.BeginAnimation(ScaleTransform.ScaleXProperty, scale);
            hover.BeginAnimation(ScaleTransform.ScaleYProperty, scale);
        }
        catch (Exception) { }
    }

    /// <summary>启动按钮和花瓣的明暗闪烁动画。</summary>
    private void StartTwinkle()
    {
        try
        {
            // 启动按钮：Orb 里第一个 Ellipse 缓慢明暗闪烁
            Orb.Children.OfType<Ellipse>().FirstOrDefault()
                ?.BeginAnimation(UIElement.OpacityProperty, Twinkle(0.8, 1.0, TimeSpan.Zero));

            // The button's first direct Ellipse child pulses between 0.8 and 1; each petal's first
            // Ellipse pulses between 0.28 and 1, petal i starting i × 470 ms later so they do not
            // blink together.
            var petals = Petals();
            var found = 0;
            for (var i = 0; i < petals.Length; i++)
            {
                // 先套用模板，否则模板里的 Ellipse 可能还不存在
                petals[i].ApplyTemplate();
                var ellipse = FindFirstEllipse(petals[i]);
                if (ellipse == null) continue;
                found++;
                ellipse.BeginAnimation(UIElement.OpacityProperty, Twinkle(0.28, 1.0, TimeSpan.FromMilliseconds(i * 470)));
            }
            Boot($"twinkle started (petals {found}/{petals.Length})");
            // Set only after success, so the Loaded handler retries after a failure.
            _twinkleStarted = true;
        }
        catch (Exception ex)
        {
            Boot("twinkle failed: " + ex.GetType().Name + " " + ex.Message);
        }
    }

    private static DoubleAnimation Twinkle(double from, double to, TimeSpan begin)
    {
        // One way takes 1.9 s and AutoReverse brings it back, so a full cycle lasts 3.8 s and
        // repeats forever.
        var a = new DoubleAnimation(from, to, TimeSpan.FromSeconds(1.9));
        a.AutoReverse = true;
        a.RepeatBehavior = RepeatBehavior.Forever;
        a.BeginTime = begin;
        a.EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut };
        return a;
    }

    /// <summary>在可视树中深度优先查找第一个 Ellipse。</summary>
    private static Ellipse? FindFirstEllipse(DependencyObject root)
    {
        // Children are searched in order, each subtree fully before the next sibling, so the first
        // Ellipse in that order wins; null if there is none.
        var count = VisualTreeHelper.GetChildrenCount(root);
        for (var i = 0; i < count; i++)
        {
            var c = VisualTreeHelper.GetChild(root, i);
            if (c is Ellipse e) return e;
            var deep = FindFirstEllipse(c);
            if (deep != null) return deep;
        }
        return null;
    }

    private void ApplySavedPosition()
    {
        var cfg = AppServices.Config;
        // -1, the config's default, means no position is saved. Other negative values are real
        // positions, such as on a monitor left of or above the primary one.
        if (cfg.WidgetLeft == -1 || cfg.WidgetTop == -1)
        {
            // 默认放在右下角
            var work = SystemParameters.WorkArea;
            // The default spot is 40 px in from the bottom-right corner of the work area, which
            // excludes the taskbar.
            Left = work.Right - Width - 40;
            Top = work.Bottom - Height - 40;
        }
        else
        {
            Left = cfg.WidgetLeft;
            Top = cfg.WidgetTop;
        }
    }

    private void OpenPetals()
    {
        if (_petalsOpen) return; // 已经开着
        _petalsOpen = true;
        Boot("OpenPetals");
        AnimatePetals(open: true);
    }

    /// <summary>收起花瓣；若有面板开着就保持展开。</summary>
    private void ClosePetals()
    {
        if (!_petalsOpen) return;
        _closeDueAt = null;
        // While any panel is open the petals stay out and _petalsOpen stays true, so UpdateHover
        // re-arms the countdown and retries the close after each grace period.
        if (PanelWindow.AnyPanelOpen) return; // 有子面板则保持气泡展开
        Boot("ClosePetals");
        _petalsOpen = false;
        AnimatePetals(open: false);
    }

    /// <summary>启动上次启动的版本；没有记录时启动第一个已安装版本。</summary>
    public async Task LaunchLastVersionAsync()
    {
        var versionId = AppServices.Config.LastLaunchedVersion;
        if (string.IsNullOrEmpty(versionId))
        {
            // With no recorded version, the first entry the scanner returns is used, in the
            // scanner's own order.
            var installed = InstalledVersionScanner.Scan(AppServices.VersionsRoot,
                AppServices.InstancesRoot, AppServices.LibrariesRoot);
            versionId = installed.FirstOrDefault()?.Id;
        }
        if (string.IsNullOrEmpty(versionId))
        {
            Boot("launch skipped: no installed version");
            return;
        }

        // Messages are logged only when their first space-separated word changes, so a run of
        // messages sharing that word writes one log line; the latest message is kept for the
        // toast.
        string lastStage = "";
        string lastMessage = "";
        var outcome = await AppLauncher.LaunchAsync(versionId, msg =>
        {
            lastMessage = msg;
            var stage = msg.Split(' ')[0];
            if (stage == lastStage) return;
            lastStage = stage;
            Boot("launch " + msg);
        });
        // Only AlreadyBusy leads anywhere; every other outcome ends here.
        if (outcome != LaunchOutcome.AlreadyBusy) return;

        // 该版本已在运行：把它的窗口切到前台并提示。
        FocusRunningGame(versionId, lastMessage);
    }

    private static void FocusRunningGame(string versionId, string message)
    {
        try
        {
            var process = LaunchState.GetRunning(versionId);
            if (process != null)
            {
                // Refresh rereads the process information so MainWindowHandle reflects the current
                // window rather than a cached value.
                process.Refresh();
                var hWnd = process.MainWindowHandle;
                // A zero handle means no main window; nothing is focused then, but the toast still
                // shows.
                if (hWnd != IntPtr.Zero)
                {
                    NativeMethods.ShowWindow(hWnd, 9); // SW_RESTORE
                    NativeMethods.SetForegroundWindow(hWnd);
                }
            }
        }
        catch (Exception) { /* 进程或窗口已经没了，仍然给出提示 */ }
        // Falls back to a fixed message when the launcher reported nothing.
        Toast.ShowNearOrb(string.IsNullOrEmpty(message) ? "该版本已经在运行了" : message);
    }
}
