/*
 * Builds a circular connect control whose look and animations follow the VPN state, and reports
 * taps through an optional callback. The constructor creates every layer once and stacks them in
 * one Grid. Configure only toggles those layers' visibility, swaps brushes and center content, and
 * restarts animations; SetVpnState calls it again after each state change. The first Configure
 * runs from the constructor with the field's default value. Rotation turns the ring layer, which
 * carries the scan arc and the dot. Breathing scales and fades the glow layer.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Effects;
using System.Windows.Shapes;
using TeldaLio.I18nNs;
using TeldaLio.Vpn;

namespace TeldaLio.Ui.Controls
{
    /// <summary>
    /// 圆盘 + 外圈光环 + 内圈旋转 + 脉冲辉光 + 中心图标
    /// 状态：实心渐变(已连接) / 白盘+绿色弧(连接中) / 白盘+渐变环(未连接)
    /// </summary>
    public class ConnectButton : Grid
    {
        /// <summary>
        /// Outer size in pixels of the whole control, the filled disc and the rotating ring layer.
        /// The 228, 208 and 6 literals further down are sized to sit inside it.
        /// </summary>
        private const double D = 236;
        /// <summary>
        /// Invoked on every left-button release over the control, not only on state changes. It may
        /// stay null.
        /// </summary>
        public Action? OnTap;

        private readonly Ellipse _filled;
        private readonly Ellipse _innerWhite;
        private readonly Grid _ringRot;
        private readonly Ellipse _scan;
        private readonly Ellipse _dot;
        private readonly Ellipse _glow;
        private readonly Grid _center;

        /// <summary>
        /// Shared by _ringRot; StartRotation animates its Angle and StopAnimations clears it.
        /// </summary>
        private readonly RotateTransform _rot = new(0);
        /// <summary>
        /// Shared by _glow; StartBreathing animates both axes from one set of values so the glow
        /// stays round.
        /// </summary>
        private readonly ScaleTransform _glowScale = new(1, 1);

        private VpnState _state;

        public ConnectButton()
        {
            Width = D;
            Height = D;
            Cursor = Cursors.Hand;
            // A transparent brush, unlike a null background, lets the Grid be hit-tested over its
            // whole square, so clicks between the rings still reach MouseLeftButtonUp.
            Background = Brushes.Transparent;
            HorizontalAlignment = HorizontalAlignment.Center;

            // 脉冲辉光
            _glow = new Ellipse
            {
                Width = D * 0.62,
                Height = D * 0.62,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _glowScale
            };
            // Default glow fill. Configure's Connected branch replaces it, so the Disconnected
            // branch rebuilds the same stops to restore it.
            var glowBrush = new RadialGradientBrush();
            glowBrush.GradientStops.Add(new GradientStop(Theme.C(0x66_3D7BFF), 0.0));
            glowBrush.GradientStops.Add(new GradientStop(Theme.C(0x00_3D7BFF), 1.0));
            _glow.Fill = glowBrush;

            _filled = new Ellipse
            {
                Width = D,
                Height = D,
                Fill = Theme.Grad(),
                Visibility = Visibility.Collapsed,
                Effect = Widgets.Shadow(28, Theme.Glow, 0.7, 0)
            };
            // Children are drawn in the order added: filled disc, track ring, rotating ring, white
            // disc, glow, then center content on top.
            Children.Add(_filled);

            var trackRing = new Ellipse
            {
                Width = 228,
                Height = 228,
                Stroke = Theme.Solid(Theme.C(0x22_3D7BFF)),
                StrokeThickness = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Children.Add(trackRing);

            _ringRot = new Grid
            {
                Width = D,
                Height = D,
                RenderTransformOrigin = new Point(0.5, 0.5),
                RenderTransform = _rot
            };
            // The 6-thickness stroke stays inside the 228 bounds, so its centerline radius is 111.
            // SetScanArc relies on that radius.
            _scan = new Ellipse
            {
                Width = 228,
                Height = 228,
                StrokeThickness = 6,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                StrokeDashCap = PenLineCap.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            _ringRot.Children.Add(_scan);
            // Aligned to the top of the 236 ring layer with a -1 margin. It rides around the
            // circle as _rot turns the layer.
            _dot = new Ellipse
            {
                Width = 10,
                Height = 10,
                Fill = Theme.G1Brush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Top,
                Margin = new Thickness(0, -1, 0, 0)
            };
            _ringRot.Children.Add(_dot);
            Children.Add(_ringRot);

            _innerWhite = new Ellipse
            {
                Width = 208,
                Height = 208,
                Fill = Theme.WhiteBrush,
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center,
                Effect = Widgets.Shadow(16, Theme.C(0x14_2A3A55), 0.8, 4)
            };
            Children.Add(_innerWhite);

            // 辉光必须画在白色圆盘之上
            Children.Add(_glow);

            _center = new Grid
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            Children.Add(_center);

            MouseLeftButtonUp += (_, _) => OnTap?.Invoke();

            // Renders the initial look from _state's default value before any SetVpnState call.
            Configure();
        }

        /// <summary>
        /// Rebuilds even when st equals the current state, which restarts all animations from their
        /// start values.
        /// </summary>
        public void SetVpnState(VpnState st)
        {
            _state = st;
            Configure();
        }

        // ---- 渲染 ----
        private void Configure()
        {
            // Each state starts only some animations. For example, Connected starts no rotation.
            // Without this reset, Forever animations from the previous state would keep running.
            StopAnimations();
            // Clears the previous state's icon and label. Without this, BuildCenter would stack a
            // second column on top.
            _center.Children.Clear();
            var i18n = I18n.Instance;

            switch (_state)
            {
                case VpnState.Connected:
                {
                    _filled.Visibility = Visibility.Visible;
                    _innerWhite.Visibility = Visibility.Collapsed;
                    _ringRot.Visibility = Visibility.Collapsed;
                    _glow.Visibility = Visibility.Visible;
                    // Swaps the glow fill for this state. The Disconnected branch rebuilds the
                    // default fill because this assignment outlasts the state.
                    var glowBrush = new RadialGradientBrush();
                    glowBrush.GradientStops.Add(new GradientStop(Theme.C(0x5C_FFFFFF), 0.0));
                    glowBrush.GradientStops.Add(new GradientStop(Theme.C(0x00_FFFFFF), 1.0));
                    _glow.Fill = glowBrush;
                    _center.Children.Add(BuildCenter(
                        "M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm-2 16l-4-4 1.41-1.41L10 14.17l6.59-6.59L18 9l-8 8z",
                        46, Theme.WhiteBrush,
                        i18n.T("connected"), 16, FontWeights.ExtraBold, Theme.WhiteBrush, false));
                    // Connected breathes from scale 0.82 to 1.10 and opacity 0.10 to 0.36. This is
                    // a wider, fainter pulse than the Disconnected one.
                    StartBreathing(0.82, 1.10, 0.10, 0.36);
                    break;
                }
                case VpnState.Connecting:
                {
                    _filled.Visibility = Visibility.Collapsed;
                    _innerWhite.Visibility = Visibility.Visible;
                    _ringRot.Visibility = Visibility.Visible;
                    // No breathing is started in this state, and the glow is hidden outright.
                    _glow.Visibility = Visibility.Collapsed;

                    // 绿色渐变弧
                    var g = new LinearGradientBrush(Theme.C(0x00000000u), Theme.G1, 45);
                    _scan.Stroke = g;
                    // A 42% arc turning once per 1000 ms gives the fast spinner.
                    SetScanArc(0.42);
                    _dot.Fill = Theme.G1Brush;
                    _center.Children.Add(BuildCenter(
                        "M12 2.4 L20 5.4 V11 C20 16.1 16.4 20.4 12 22 C7.6 20.4 4 16.1 4 11 V5.4 Z", 40, Theme.G1Brush,
                        i18n.T("home_btn_connecting"), 15, FontWeights.Bold, Theme.MutedBrush, true));
                    StartRotation(1000);
                    break;
                }
                // Every value other than Connected and Connecting lands here.
                default: // Disconnected
                {
                    _filled.Visibility = Visibility.Collapsed;
                    _innerWhite.Visibility = Visibility.Visible;
                    _ringRot.Visibility = Visibility.Visible;
                    _glow.Visibility = Visibility.Visible;

                    var glowBrush = new RadialGradientBrush();
                    glowBrush.GradientStops.Add(new GradientStop(Theme.C(0x66_3D7BFF), 0.0));
                    glowBrush.GradientStops.Add(new GradientStop(Theme.C(0x00_3D7BFF), 1.0));
                    _glow.Fill = glowBrush;

                    var ang = new LinearGradientBrush();
                    ang.StartPoint = new Point(0, 0);
                    ang.EndPoint = new Point(1, 1);
                    ang.GradientStops.Add(new GradientStop(Theme.C(0x003D7BFF), 0.0));
                    ang.GradientStops.Add(new GradientStop(Theme.C(0x4027C4E8), 0.5));
                    ang.GradientStops.Add(new GradientStop(Theme.C(0x803D7BFF), 1.0));
                    _scan.Stroke = ang;
                    // A half-circle arc, then a slow 5200 ms turn and a gentler glow pulse.
                    SetScanArc(0.5);
                    _dot.Fill = Theme.G1Brush;

                    _center.Children.Add(BuildCenter(
                        "M13 3h-2v10h2V3zm4.83 2.17l-1.42 1.42C17.99 7.86 19 9.81 19 12c0 3.87-3.13 7-7 7s-7-3.13-7-7c0-2.19 1.01-4.14 2.58-5.42L6.17 5.17C4.23 6.82 3 9.26 3 12c0 4.97 4.03 9 9 9s9-4.03 9-9c0-2.74-1.23-5.18-3.17-6.83z",
                        42, Theme.G1Brush,
                        i18n.T("home_btn_tap_connect"), 13, FontWeights.Bold, Theme.MutedBrush, false));
                    StartRotation(5200);
                    StartBreathing(0.88, 1.04, 0.40, 1.00);
                    break;
                }
            }
        }

        /// <summary>
        /// Stacks an icon over a label, 8 px apart. When stroke is true, Icons.Stroke draws the
        /// path as an outline of width 1.9; otherwise Icons.Make is used.
        /// </summary>
        private FrameworkElement BuildCenter(string icon, double iconSize, Brush iconColor,
                                             string text, double fontSize, FontWeight weight, Brush textColor,
                                             bool stroke = false)
        {
            var col = new StackPanel
            {
                HorizontalAlignment = HorizontalAlignment.Center,
                VerticalAlignment = VerticalAlignment.Center
            };
            var ic = stroke
                ? Icons.Stroke(icon, iconSize, iconColor, 1.9)
                : Icons.Make(icon, iconSize, iconColor);
            ic.HorizontalAlignment = HorizontalAlignment.Center;
            col.Children.Add(ic);
            var t = Fonts.Text(text, fontSize, weight, textColor);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 8, 0, 0);
            col.Children.Add(t);
            return col;
        }

        /// <summary>
        /// Sets _scan's dash pattern so one dash covers the given fraction of the ring and the gap
        /// covers the rest. One dash-gap pair spans exactly one circumference.
        /// </summary>
        private void SetScanArc(double fraction)
        {
            // WPF Ellipse StrokeDashArray: pairs of (dash, gap) relative to stroke
            double r = 228 / 2.0 - 3.0; // 约 111
            var circumference = 2 * Math.PI * r;
            // Ellipse 手动 dash array 以占比计算
            double strokeLen = circumference / _scan.StrokeThickness;
            double dash = strokeLen * fraction;
            double gap = strokeLen * (1 - fraction);
            _scan.StrokeDashArray = new DoubleCollection(new[] { dash, gap });
        }

        /// <summary>
        /// ms is the time for one full 360° turn of the ring layer. The turn repeats forever until
        /// StopAnimations clears it.
        /// </summary>
        private void StartRotation(double ms)
        {
            var anim = new DoubleAnimation(0, 360, new Duration(TimeSpan.FromMilliseconds(ms)))
            {
                RepeatBehavior = RepeatBehavior.Forever
            };
            _rot.BeginAnimation(RotateTransform.AngleProperty, anim);
        }

        /// <summary>
        /// s0/s1 are scale bounds and o0/o1 are opacity bounds for the glow. Each half-cycle takes
        /// 1700 ms, so with AutoReverse a full pulse takes 3400 ms.
        /// </summary>
        private void StartBreathing(double s0, double s1, double o0, double o1)
        {
            var scaleAnim = new DoubleAnimation(s0, s1, new Duration(TimeSpan.FromMilliseconds(1700)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            _glowScale.BeginAnimation(ScaleTransform.ScaleXProperty, scaleAnim);
            // Each property gets its own clone rather than sharing one animation instance between
            // the two axes.
            _glowScale.BeginAnimation(ScaleTransform.ScaleYProperty, scaleAnim.Clone());

            var opAnim = new DoubleAnimation(o0, o1, new Duration(TimeSpan.FromMilliseconds(1700)))
            {
                AutoReverse = true,
                RepeatBehavior = RepeatBehavior.Forever,
                EasingFunction = new SineEase { EasingMode = EasingMode.EaseInOut }
            };
            _glow.BeginAnimation(UIElement.OpacityProperty, opAnim);
        }

        /// <summary>
        /// Passing null to BeginAnimation removes the animation. The property then falls back to
        /// its base value: angle 0, scale 1 and opacity 1.
        /// </summary>
        private void StopAnimations()
        {
            _rot.BeginAnimation(RotateTransform.AngleProperty, null);
            _glowScale.BeginAnimation(ScaleTransform.ScaleXProperty, null);
            _glowScale.BeginAnimation(ScaleTransform.ScaleYProperty, null);
            _glow.BeginAnimation(UIElement.OpacityProperty, null);
        }
    }
}
