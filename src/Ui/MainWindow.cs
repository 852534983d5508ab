/*
 * Hosts the whole app in a borderless, transparent window drawn as a rounded, shadowed 400×780
 * phone-style stage with a draggable title bar, a page area switched by a four-tab bar, a sliding
 * overlay layer for secondary panels, a toast, and a modal sheet layer on top. Every page and
 * overlay view is created once in the constructor and reused; ShowTab and ShowOverlay only swap
 * those instances into their hosts and refresh them. Network work goes through Run on background
 * tasks, and results are handed to Dispatch.OnUi and stored in the shared AppCtx before RefreshAll
 * repaints the four pages. Startup runs through Bootstrap, the minimize button hides the window to
 * a tray icon, and the close button and tray Exit disconnect the VPN before shutting the
 * application down.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Animation;
using System.Windows.Media.Imaging;
using System.Windows.Shapes;
using System.Windows.Threading;
using TeldaLio.App;
using TeldaLio.I18nNs;
using TeldaLio.Model;
using TeldaLio.Net;
using TeldaLio.Ui.Views;
using Line = TeldaLio.Model.Line;

namespace TeldaLio.Ui
{
    public class MainWindow : Window
    {
        /// <summary>
        /// Size of the visible stage; the window, clip rectangle and overlay/sheet slide distances
        /// are all derived from these two values.
        /// </summary>
        public const double ContentW = 400;
        public const double ContentH = 780;

        /// <summary>
        /// Tabs and overlays are independent: one tab page is always shown, and at most one overlay
        /// covers it.
        /// </summary>
        public enum Tab { Home, Invite, Plans, Account }
        public enum Overlay { None, Servers, Login, Settings, Payment, Support }

        // ---- 结构 ----
        readonly Grid _clip = new Grid();
        /// <summary>
        /// Holds exactly one tab page at a time; ShowTab clears it before adding the next page.
        /// </summary>
        readonly Grid _pageHost = new Grid();
        /// <summary>
        /// Spans the page row and the tab-bar row, so an overlay covers the tab bar but never the
        /// title bar, which stays draggable.
        /// </summary>
        readonly Grid _overlayHost = new Grid();
        /// <summary>
        /// Added to the clip grid after the root and the toast, so sheets and dialogs draw above
        /// everything, including the title bar.
        /// </summary>
        readonly Grid _sheetHost = new Grid();
        readonly Border _toast = new Border();
        readonly TextBlock _toastText;
        /// <summary>
        /// Identity of the sheet currently shown; close animations compare against it so a newer
        /// sheet is not removed by an older animation.
        /// </summary>
        FrameworkElement _sheetContent;

        readonly HomeView _home;
        readonly InviteView _invite;
        readonly PlansView _plans;
        readonly AccountView _account;
        readonly LoginView _login;
        readonly ServersView _servers;
        readonly SettingsView _settings;
        readonly PaymentView _payment;
        readonly SupportView _support;

        Tab _tab = Tab.Home;
        Overlay _overlay = Overlay.None;
        /// <summary>
        /// Kept separately from _overlay because the hide animation needs the view instance, and
        /// its Completed handler checks it by reference.
        /// </summary>
        FrameworkElement _overlayView;
        /// <summary>
        /// Filled by AddTab and read by StyleTabs, which rebuilds each tab's icon and label from
        /// the panel's Tag.
        /// </summary>
        readonly Dictionary<Tab, StackPanel> _tabItems = new Dictionary<Tab, StackPanel>();

        /// <summary>
        /// Set by OpenPayment and handed to the payment view each time the payment overlay opens.
        /// </summary>
        public OrderResult PendingOrder { get { return _pendingOrder; } }
        private OrderResult _pendingOrder;

        System.Windows.Forms.NotifyIcon _tray;

        /// <summary>Window and tray icon, shipped beside the program.</summary>
        static readonly string IconFile = System.IO.Path.Combine(Paths.InstallDir(), "app.ico");

        public MainWindow()
        {
            // 无系统标题栏；允许透明以显示圆角阴影
            WindowStyle = WindowStyle.None;
            AllowsTransparency = true;
            ResizeMode = ResizeMode.NoResize;
            Background = Brushes.Transparent;
            Width = ContentW + 32;   // 外带 16 阴影边距
            Height = ContentH + 32;
            Title = AppVersion.Name;
            WindowStartupLocation = WindowStartupLocation.CenterScreen;
            // A missing or unreadable icon file leaves the default window icon instead of failing
            // construction.
            try { if (System.IO.File.Exists(IconFile)) Icon = BitmapFrame.Create(new Uri(IconFile)); } catch { }

            // Must exist before BuildShell, which places it inside the toast border.
            _toastText = Fonts.Regular("", 14, Theme.WhiteBrush);
            // All views are built up front and receive this window so they can call back into
            // ShowTab, ShowOverlay, the sheet methods and the business methods.
            _home = new HomeView(this);
            _invite = new InviteView(this);
            _plans = new PlansView(this);
            _account = new AccountView(this);
            _login = new LoginView(this);
            _servers = new ServersView(this);
            _settings = new SettingsView(this);
            _payment = new PaymentView(this);
            _support = new SupportView(this);

            BuildShell();
            // Handlers are hooked before ShowTab and Bootstrap so that an expired session or a VPN
            // error raised during startup already reaches this window.
            AppCtx.Api.OnUnauthorized = OnUnauthorized;
            AppCtx.Vpn.ErrorRaised += OnVpnError;
            I18n.Instance.LangChanged += OnLangChanged;

            ShowTab(Tab.Home);
            SetupTray();
            // Hides and disposes the tray icon on close so it does not stay in the notification
            // area after the window is gone.
            Closed += (s, e) => { if (_tray != null) { _tray.Visible = false; _tray.Dispose(); } };
            Bootstrap();
        }

        void SetupTray()
        {
            // All tray setup is wrapped so a failure only costs the tray; the Closed handler and
            // Exit item both check _tray for null.
            try
            {
                _tray = new System.Windows.Forms.NotifyIcon();
                try { if (System.IO.File.Exists(IconFile)) _tray.Icon = new System.Drawing.Icon(IconFile); } catch { }
                _tray.Text = AppVersion.Name;
                _tray.Visible = true;
                var menu = new System.Windows.Forms.ContextMenuStrip();
                menu.Items.Add(I18n.Instance.T("tray_show"), null, delegate(object s, EventArgs e) { RestoreFromTray(); });
                // Exit disconnects first, with errors ignored so shutdown still happens, and hides
                // the icon before shutting down.
                menu.Items.Add(I18n.Instance.T("tray_exit"), null, delegate(object s, EventArgs e) {
                    try { AppCtx.Vpn.DisconnectQuietly(); } catch { }
                    if (_tray != null) _tray.Visible = false;
                    Application.Current.Shutdown();
                });
                _tray.ContextMenuStrip = menu;
                // Only a left click restores; a right click is left to the context menu.
                _tray.MouseClick += delegate(object s, System.Windows.Forms.MouseEventArgs e) {
                    if (e.Button == System.Windows.Forms.MouseButtons.Left) RestoreFromTray();
                };
            }
            catch { }
        }

        public void HideToTray()
        {
            // Taken off the taskbar first, so the only way back is the tray icon's menu or a left
            // click on it.
            ShowInTaskbar = false;
            Hide();
        }

        void RestoreFromTray()
        {
            Dispatch.OnUi(delegate
            {
                ShowInTaskbar = true;
                Show();
                WindowState = WindowState.Normal;
                Activate();
                // Setting and clearing Topmost brings the restored window to the front without
                // leaving it pinned above other windows.
                Topmost = true; Topmost = false;
            });
        }

        // =================== 壳：手机舞台 ===================
        void BuildShell()
        {
            // The 16-pixel margin on each side leaves room for the drop shadow inside the
            // transparent window: 400 + 2×16 = 432 wide and 780 + 2×16 = 812 high.
            Border physShadow = new Border
            {
                Width = ContentW, Height = ContentH,
                Margin = new Thickness(16),
                CornerRadius = new CornerRadius(22),
                Background = Theme.BgBrush,
                BorderBrush = Theme.Solid(Theme.Line), BorderThickness = new Thickness(1),
                Effect = Widgets.Shadow(26, Theme.C(0x33203050), 0.5, 6)
            };
            // Same 22 radius as the border's corners, so page content, toasts and sheets are cut
            // to the rounded outline.
            _clip.Clip = new RectangleGeometry(new Rect(0, 0, ContentW, ContentH), 22, 22);

            Grid root = new Grid();
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });   // 标题栏
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });

            // 标题栏（可拖动 + 最小化/关闭）
            FrameworkElement titleBar = BuildTitleBar();
            Grid.SetRow(titleBar, 0); root.Children.Add(titleBar);

            Grid.SetRow(_pageHost, 1); root.Children.Add(_pageHost);
            FrameworkElement tab = BuildTabBar();
            Grid.SetRow(tab, 2); root.Children.Add(tab);

            // The overlay host starts ignoring the mouse so clicks reach the page underneath;
            // ShowOverlay turns hit testing on while a panel is shown.
            _overlayHost.IsHitTestVisible = false;
            Grid.SetRow(_overlayHost, 1); Grid.SetRowSpan(_overlayHost, 2);
            root.Children.Add(_overlayHost);

            _clip.Children.Add(root);

            // Toast
            _toast.Background = Theme.Solid(Theme.C(0xEB1B2330));
            _toast.CornerRadius = new CornerRadius(14);
            _toast.Padding = new Thickness(18, 12, 18, 12);
            _toast.Child = _toastText;
            _toast.HorizontalAlignment = HorizontalAlignment.Center;
            _toast.VerticalAlignment = VerticalAlignment.Bottom;
            // The 84-pixel bottom margin lifts the toast above the tab bar.
            _toast.Margin = new Thickness(0, 0, 0, 84);
            _toast.Visibility = Visibility.Collapsed;
            _toast.Effect = Widgets.Shadow(16, Theme.C(0x33000000), 0.6, 4);
            _clip.Children.Add(_toast);

            // Sheet host
            _sheetHost.Visibility = Visibility.Collapsed;
            // Hidden and not hit-testable until ShowSheet, so it does not block the page when no
            // sheet is open.
            _sheetHost.IsHitTestVisible = false;
            _clip.Children.Add(_sheetHost);

            physShadow.Child = _clip;
            Grid outer = new Grid();
            outer.Children.Add(physShadow);
            Content = outer;

            // 字体渲染：锐利清晰（Display + ClearType）
            UseLayoutRounding = true;
            SnapsToDevicePixels = true;
            TextOptions.SetTextFormattingMode(this, TextFormattingMode.Display);
            TextOptions.SetTextRenderingMode(this, TextRenderingMode.ClearType);
            RenderOptions.SetClearTypeHint(this, ClearTypeHint.Enabled);

            KeyDown += delegate(object s, KeyEventArgs e)
            {
                // Escape only closes overlays; sheets and dialogs are not affected by it.
                if (e.Key == Key.Escape && _overlay != Overlay.None) HideOverlay();
            };
        }

        FrameworkElement BuildTitleBar()
        {
            Border bar = new Border { Height = 34, Background = Brushes.Transparent };
            // DragMove can throw when the mouse button is no longer down, so its errors are
            // swallowed.
            bar.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { try { DragMove(); } catch { } };
            StackPanel right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right, VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(0, 0, 8, 0) };
            // The first button (a minus glyph) hides to the tray; the second (a cross) disconnects
            // the VPN and quits.
            right.Children.Add(MakeWinButton("M19 13H5v-2h14v2z", false, delegate { HideToTray(); }));
            right.Children.Add(new Border { Width = 2 });
            right.Children.Add(MakeWinButton("M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z", true, delegate {
                try { AppCtx.Vpn.DisconnectQuietly(); } catch { }
                Application.Current.Shutdown();
            }));
            bar.Child = right;
            return bar;
        }

        Border MakeWinButton(string iconData, bool isClose, Action onClick)
        {
            Path p = new Path { Data = Geometry.Parse(iconData), Fill = Theme.FaintBrush, Stretch = Stretch.Uniform };
            double icon = isClose ? 12 : 13;
            Viewbox vb = new Viewbox { Width = icon, Height = icon, Child = p, HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            Border b = new Border { Width = 30, Height = 26, CornerRadius = new CornerRadius(8), Background = Brushes.Transparent, Child = vb, Cursor = Cursors.Hand };
            // Marking the press as handled stops it from bubbling to the title bar, which would
            // otherwise start a window drag; the action fires on release instead.
            b.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
            b.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; onClick(); };
            // The close button turns red with a white glyph on hover; the other button gets a
            // faint grey background with a muted glyph.
            Brush hoverBg = isClose ? Theme.Solid(Theme.Bad) : Theme.Solid(Theme.C(0x14000000));
            b.MouseEnter += delegate { b.Background = hoverBg; p.Fill = isClose ? Theme.WhiteBrush : Theme.MutedBrush; };
            b.MouseLeave += delegate { b.Background = Brushes.Transparent; p.Fill = Theme.FaintBrush; };
            return b;
        }

        FrameworkElement BuildTabBar()
        {
            Border bar = new Border { Background = Theme.WhiteBrush, BorderBrush = Theme.Solid(Theme.Line), BorderThickness = new Thickness(0, 1, 0, 0), Padding = new Thickness(8, 8, 8, 10) };
            Grid g = new Grid();
            // Four equal star columns give each tab a quarter of the bar's width.
            for (int i = 0; i < 4; i++) g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            string iconHome = "M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z";
            string iconDiamond = "M5.5 3 H18.5 L22 9 L12 21.5 L2 9 Z M2 9 H22 M8.5 3 L11 9 M15.5 3 L13 9 M12 9 L12 21.5";
            string iconGroup = "M16 11c1.66 0 2.99-1.34 2.99-3S17.66 5 16 5c-1.66 0-3 1.34-3 3s1.34 3 3 3zm-8 0c1.66 0 2.99-1.34 2.99-3S9.66 5 8 5C6.34 5 5 6.34 5 8s1.34 3 3 3zm0 2c-2.33 0-7 1.17-7 3.5V19h14v-2.5c0-2.33-4.67-3.5-7-3.5zm8 0c-.29 0-.62.02-.97.05 1.16.84 1.97 1.97 1.97 3.45V19h6v-2.5c0-2.33-4.67-3.5-7-3.5z";
            string iconUser = "M12 12c2.21 0 4-1.79 4-4s-1.79-4-4-4-4 1.79-4 4 1.79 4 4 4zm0-6c1.1 0 2 .9 2 2s-.9 2-2 2-2-.9-2-2 .9-2 2-2zm0 8c-2.67 0-8 1.34-8 4v2h16v-2c0-2.66-5.33-4-8-4zm-6 4c.22-.72 3.31-2 6-2 2.7 0 5.8 1.29 6 2H6z";

            // Column order here sets the on-screen order Home, Invite, Plans, Account, which
            // differs from the declaration order of the Tab enum.
            AddTab(g, 0, Tab.Home, iconHome, "tab_connect");
            AddTab(g, 1, Tab.Invite, iconGroup, "tab_invite");
            AddTab(g, 2, Tab.Plans, iconDiamond, "tab_plans");
            AddTab(g, 3, Tab.Account, iconUser, "tab_account");

            bar.Child = g;
            return bar;
        }

        void AddTab(Grid g, int col, Tab t, string iconData, string labelKey)
        {
            StackPanel sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center, VerticalAlignment = VerticalAlignment.Center };
            // StyleTabs depends on this layout: index 1 is the icon path and index 2 is the label
            // key; index 0 is not read there.
            sp.Tag = new object[] { t, iconData, labelKey };
            // The transparent background makes the whole padded cell clickable, not only the icon
            // and label glyphs.
            Border wrap = new Border { Background = Brushes.Transparent, Cursor = Cursors.Hand, Padding = new Thickness(0, 4, 0, 2), Child = sp };
            Grid.SetColumn(wrap, col);
            wrap.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };
            // The tab switches on button release, even when the tab is already the current one,
            // which refreshes all pages again.
            wrap.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e) { ShowTab(t); };
            g.Children.Add(wrap);
            _tabItems[t] = sp;
        }

        void StyleTabs()
        {
            // Rebuilt from scratch on every call, so both the selection colour and the translated
            // labels follow ShowTab and language changes.
            foreach (KeyValuePair<Tab, StackPanel> kv in _tabItems)
            {
                Tab t = kv.Key;
                StackPanel sp = kv.Value;
                object[] tag = (object[])sp.Tag;
                string iconData = (string)tag[1];
                string labelKey = (string)tag[2];
                // The current tab is drawn in the good brush and the others in the faint brush.
                bool a = t == _tab;
                Brush col = a ? Theme.GoodBrush : Theme.FaintBrush;
                sp.Children.Clear();
                FrameworkElement icon;
                // Home ignores its stored icon path and draws its own outlined shield, at size 22
                // with stroke width 1.9.
                if (t == Tab.Home)
                {
                    // 首页盾牌：细线描边
                    icon = Icons.Stroke("M12 2.4 L20 5.4 V11 C20 16.1 16.4 20.4 12 22 C7.6 20.4 4 16.1 4 11 V5.4 Z", 22, col, 1.9);
                }
                else if (t == Tab.Plans)
                {
                    // 方案：细线风格（描边型）
                    icon = Icons.Stroke(iconData, 23, col, 1.7);
                }
                else
                {
                    // Invite and Account use the stored path as a filled icon rather than an
                    // outline.
                    icon = Icons.Make(iconData, 23, col);
                }
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                sp.Children.Add(icon);
                TextBlock lab = Fonts.Bold(I18n.Instance.T(labelKey), 11, col);
                lab.HorizontalAlignment = HorizontalAlignment.Center;
                lab.Margin = new Thickness(0, 5, 0, 0);
                sp.Children.Add(lab);
            }
        }

        // =================== 切换 Tab / 浮层 ===================
        public void ShowTab(Tab t)
        {
            // Stored before StyleTabs runs so the new tab is highlighted; any value outside the
            // switch shows the home page.
            _tab = t;
            ViewBase page;
            switch (t)
            {
                case Tab.Invite: page = _invite; break;
                case Tab.Plans: page = _plans; break;
                case Tab.Account: page = _account; break;
                default: page = _home; break;
            }
            _pageHost.Children.Clear();
            _pageHost.Children.Add(page);
            StyleTabs();
            // Refreshes all four pages, not only the one being shown.
            RefreshAll();
        }

        public void ShowOverlay(Overlay o)
        {
            // Passing None routes to the animated hide rather than clearing at once.
            if (o == Overlay.None) { HideOverlayAnimated(); return; }
            ViewBase v;
            switch (o)
            {
                case Overlay.Login: v = _login; break;
                case Overlay.Servers: v = _servers; break;
                case Overlay.Settings: v = _settings; break;
                case Overlay.Payment: v = _payment; break;
                case Overlay.Support: v = _support; break;
                // An unknown value returns before any state changes, so the current overlay stays.
                default: return;
            }
            _overlay = o;
            _overlayView = v;
            _overlayHost.Children.Clear();
            _overlayHost.Children.Add(v);
            _overlayHost.IsHitTestVisible = true;
            // A fresh transform each time also breaks the identity check in a pending hide
            // animation, so reopening the same view mid-slide keeps it on screen.
            TranslateTransform tr = new TranslateTransform(ContentW, 0);
            v.RenderTransform = tr;
            // Slides in from the right edge (x = 400) to 0 in 240 ms.
            DoubleAnimation a = new DoubleAnimation(ContentW, 0, new Duration(TimeSpan.FromMilliseconds(240)));
            a.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
            tr.BeginAnimation(TranslateTransform.XProperty, a);

            // The per-overlay refresh runs after the view is attached; the payment view is bound
            // to whatever OpenPayment last stored, which can be null.
            if (o == Overlay.Servers) _servers.Reload();
            if (o == Overlay.Login) _login.Reset();
            if (o == Overlay.Payment) _payment.Bind(_pendingOrder);
            if (o == Overlay.Support) _support.Refresh();
            if (o == Overlay.Settings) _settings.Refresh();
        }

        public void HideOverlay()
        {
            ShowOverlay(Overlay.None);
        }

        void HideOverlayAnimated()
        {
            // With nothing shown, the state is reset at once without an animation.
            if (_overlayView == null || _overlay == Overlay.None)
            {
                _overlay = Overlay.None;
                _overlayHost.IsHitTestVisible = false;
                _overlayHost.Children.Clear();
                return;
            }
            FrameworkElement v = _overlayView;
            TranslateTransform tr = v.RenderTransform as TranslateTransform;
            // Covers a view whose transform was replaced elsewhere, so the slide still starts from
            // x = 0.
            if (tr == null) { tr = new TranslateTransform(0, 0); v.RenderTransform = tr; }
            DoubleAnimation a = new DoubleAnimation(0, ContentW, new Duration(TimeSpan.FromMilliseconds(210)));
            a.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn };
            // The state is cleared only when the animation ends, so _overlay still reports the old
            // panel during the 210 ms slide; an overlay opened meanwhile is left in place.
            a.Completed += delegate(object s, EventArgs e)
            {
                // Both the view and its transform must still match; ShowOverlay always installs a
                // new transform, so any reopen during the slide fails this check.
                if (_overlayView != v || v.RenderTransform != tr) return;
                _overlay = Overlay.None;
                _overlayView = null;
                _overlayHost.IsHitTestVisible = false;
                _overlayHost.Children.Clear();
            };
            tr.BeginAnimation(TranslateTransform.XProperty, a);
        }

        public void ShowToast(string text)
        {
            Dispatch.OnUi(delegate
            {
                // Null becomes an empty string; the box is still shown.
                _toastText.Text = text ?? "";
                _toast.Visibility = Visibility.Visible;
                _toast.Opacity = 0;
                DoubleAnimation a = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(160)));
                _toast.BeginAnimation(UIElement.OpacityProperty, a);
                // Each call starts its own timer: the toast fades in over 160 ms, stays until 2200
                // ms after the call, then fades out over 220 ms and collapses.
                DispatcherTimer t = new DispatcherTimer { Interval = TimeSpan.FromMilliseconds(2200) };
                t.Tick += delegate(object s, EventArgs e)
                {
                    t.Stop();
                    DoubleAnimation f = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(220)));
                    f.Completed += delegate { _toast.Visibility = Visibility.Collapsed; };
                    _toast.BeginAnimation(UIElement.OpacityProperty, f);
                };
                t.Start();
            });
        }

        // ---- Sheet ----
        public void ShowBottomSheet(FrameworkElement content)
        {
            // Bottom sheets and centre dialogs both close by clicking the scrim; forced dialogs do
            // not.
            ShowSheet(content, true, true);
        }

        public void ShowCenterDialog(FrameworkElement content)
        {
            ShowSheet(content, false, true);
        }

        public void ShowForcedDialog(FrameworkElement content)
        {
            ShowSheet(content, false, false);
        }

        void ShowSheet(FrameworkElement content, bool bottom, bool dismissable)
        {
            // Any sheet already open is removed without animation, so only one sheet exists at a
            // time.
            CloseSheetImmediate();
            _sheetContent = content;
            _sheetHost.Children.Clear();
            _sheetHost.Visibility = Visibility.Visible;
            _sheetHost.IsHitTestVisible = true;

            Border scrim = new Border { Background = Theme.Solid(Theme.Scrim) };
            // A forced dialog's scrim gets no click handler, so it can only leave through its own
            // content's actions.
            if (dismissable) scrim.MouseLeftButtonUp += delegate { CloseSheet(); };
            _sheetHost.Children.Add(scrim);

            // 浮层（弹窗/面板）自身吞掉鼠标按下事件，避免冒泡到底下的遮罩
            content.MouseLeftButtonDown += delegate(object s, MouseButtonEventArgs e) { e.Handled = true; };

            if (bottom)
            {
                content.HorizontalAlignment = HorizontalAlignment.Stretch;
                content.VerticalAlignment = VerticalAlignment.Bottom;
                // Starts one full stage height (780) below its final place and slides up in 260
                // ms.
                TranslateTransform tr = new TranslateTransform(0, ContentH);
                content.RenderTransform = tr;
                _sheetHost.Children.Add(content);
                DoubleAnimation a = new DoubleAnimation(ContentH, 0, new Duration(TimeSpan.FromMilliseconds(260)));
                a.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
                tr.BeginAnimation(TranslateTransform.YProperty, a);
            }
            else
            {
                content.HorizontalAlignment = HorizontalAlignment.Center;
                content.VerticalAlignment = VerticalAlignment.Center;
                content.Opacity = 0;
                // Centre dialogs fade in while growing from 92 % to full size around their centre
                // over 180 ms.
                ScaleTransform sc = new ScaleTransform(0.92, 0.92);
                content.RenderTransformOrigin = new Point(0.5, 0.5);
                content.RenderTransform = sc;
                _sheetHost.Children.Add(content);
                DoubleAnimation fade = new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(180)));
                content.BeginAnimation(UIElement.OpacityProperty, fade);
                DoubleAnimation scA = new DoubleAnimation(0.92, 1, new Duration(TimeSpan.FromMilliseconds(180)));
                scA.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseOut };
                sc.BeginAnimation(ScaleTransform.ScaleXProperty, scA);
                // Scale X and scale Y each get their own animation instance, the second a clone of
                // the first.
                sc.BeginAnimation(ScaleTransform.ScaleYProperty, scA.Clone());
            }
            scrim.Opacity = 0;
            scrim.BeginAnimation(UIElement.OpacityProperty, new DoubleAnimation(0, 1, new Duration(TimeSpan.FromMilliseconds(180))));
        }

        public void CloseSheet()
        {
            // Without a recorded sheet the host is simply reset.
            if (_sheetContent == null) { CloseSheetImmediate(); return; }
            FrameworkElement content = _sheetContent;
            // The transform type tells the two kinds apart: bottom sheets carry a
            // TranslateTransform and slide down, centre dialogs carry a ScaleTransform and fall to
            // the fade branch.
            TranslateTransform tr = content.RenderTransform as TranslateTransform;
            if (tr != null)
            {
                DoubleAnimation a = new DoubleAnimation(0, ContentH, new Duration(TimeSpan.FromMilliseconds(200)));
                a.EasingFunction = new CubicEase { EasingMode = EasingMode.EaseIn };
                // Only cleared if this sheet is still current, so a sheet opened during the 200 ms
                // slide is not removed.
                a.Completed += delegate { if (_sheetContent == content) CloseSheetImmediate(); };
                tr.BeginAnimation(TranslateTransform.YProperty, a);
            }
            else
            {
                DoubleAnimation a = new DoubleAnimation(1, 0, new Duration(TimeSpan.FromMilliseconds(160)));
                a.Completed += delegate { if (_sheetContent == content) CloseSheetImmediate(); };
                content.BeginAnimation(UIElement.OpacityProperty, a);
            }
        }

        void CloseSheetImmediate()
        {
            _sheetContent = null;
            _sheetHost.Children.Clear();
            _sheetHost.Visibility = Visibility.Collapsed;
            _sheetHost.IsHitTestVisible = false;
        }

        // ---------- 业务 ----------
        public void Run(Action a)
        {
            // The returned Task is not kept, so callers can neither await the work nor see its
            // outcome.
            Task.Run(a);
        }

        // 主按钮：连接/断开
        public void OnConnectClick()
        {
            // Three cases in order: signed out opens login; signed in with a loaded non-VIP
            // account goes to Plans; otherwise, including while the account is still null, the VPN
            // is toggled.
            if (!AppCtx.Session.IsLoggedIn())
            {
                ShowOverlay(Overlay.Login);
                return;
            }
            Account acc = AppCtx.Account;
            if (acc != null && !acc.IsVip)
            {
                // 未开通：跳转方案页
                ShowTab(Tab.Plans);
                return;
            }
            AppCtx.Vpn.Toggle();
        }

        public void RefreshAll()
        {
            _home.Refresh();
            _invite.Refresh();
            _plans.Refresh();
            _account.Refresh();
        }

        public void AfterLogin(AuthResult auth)
        {
            // A missing result or empty token leaves the session and the login overlay untouched.
            if (auth == null || string.IsNullOrEmpty(auth.Token)) return;
            // Token and account are stored before LoadAccountAndLines starts, and RefreshAll
            // repaints at once with the account from the login result, before the background
            // reload finishes.
            AppCtx.Session.SetToken(auth.Token);
            AppCtx.Account = auth.Account;
            HideOverlay();
            ShowToast(I18n.Instance.T("login_ok"));
            LoadAccountAndLines();
            RefreshAll();
        }

        public void Logout()
        {
            Run(delegate
            {
                // A failing server logout is ignored, so the local sign-out below still happens.
                try { AppCtx.Api.Logout(); } catch { }
                Dispatch.OnUi(delegate
                {
                    AppCtx.Vpn.DisconnectQuietly();
                    AppCtx.Session.Clear();
                    AppCtx.Account = null;
                    ShowToast(I18n.Instance.T("logout_ok"));
                });
                // After sign-out the signed-out line list is fetched, replacing the account's
                // lines when it succeeds.
                ApiResult<LinesData> r = AppCtx.Api.GetPublicLines();
                if (r.Ok && r.Data != null) ApplyLines(r.Data);
                Dispatch.OnUi(RefreshAll);
            });
        }

        public void OpenPayment(OrderResult order)
        {
            // Stored even for a settled order, so PendingOrder always reflects the last order
            // passed in.
            _pendingOrder = order;
            // A settled order skips the payment panel: a success toast and an account/lines reload
            // take its place.
            if (order != null && order.Settled)
            {
                ShowToast(I18n.Instance.T("pay_success"));
                LoadAccountAndLines();
                return;
            }
            ShowOverlay(Overlay.Payment);
        }

        void Bootstrap()
        {
            Run(delegate
            {
                // If this fails, startup stops here with only a toast: no config, update check or
                // line list is loaded.
                bool ok = AppCtx.Api.FetchCdnUrl();
                if (!ok)
                {
                    ShowToast(I18n.Instance.T("vm_no_server"));
                    return;
                }
                // 上报上次残留的待上传崩溃
                try { CrashReporter.UploadPending(); } catch { }
                AppConfigData cfg = AppCtx.Api.GetAppConfig();
                // The config is assigned through Dispatch.OnUi; a null config leaves the existing
                // value.
                if (cfg != null) Dispatch.OnUi(delegate { AppCtx.AppConfig = cfg; });
                // 强制更新：如有新版本则弹出更新页
                try
                {
                    UpdateInfo up = AppCtx.Api.CheckUpdate();
                    // The update dialog is queued but startup carries on, so lines and account
                    // still load behind the forced dialog.
                    if (up != null && up.NeedUpdate) { Dispatch.OnUi(delegate { ShowUpdateDialog(up); }); }
                }
                catch { }
                // A signed-in user gets account and lines through a separate nested Run; a
                // signed-out user gets the signed-out line list.
                if (AppCtx.Session.IsLoggedIn())
                {
                    LoadAccountAndLines();
                    AppCtx.Api.ReportDevice();
                }
                else
                {
                    ApiResult<LinesData> r = AppCtx.Api.GetPublicLines();
                    if (r.Ok && r.Data != null) ApplyLines(r.Data);
                }
                // In the signed-in branch this can run before the nested load finishes; that load
                // calls RefreshAll again when done.
                Dispatch.OnUi(RefreshAll);
            });
        }

        public void LoadAccountAndLines()
        {
            Run(delegate
            {
                // Each call's failure is independent: a failed account fetch still lets the line
                // fetch run, and a failed line fetch keeps the current list.
                ApiResult<Account> me = AppCtx.Api.GetMe();
                if (me.Ok && me.Data != null)
                    Dispatch.OnUi(delegate { AppCtx.Account = me.Data; });
                // The last known nodes version from AppCtx is passed along with the request.
                ApiResult<LinesData> lines = AppCtx.Api.GetLines(AppCtx.NodesVersion);
                if (lines.Ok && lines.Data != null)
                    ApplyLines(lines.Data);
                Dispatch.OnUi(RefreshAll);
            });
        }

        void ApplyLines(LinesData data)
        {
            // 切到 UI 线程再赋值
            List<Line> lines = data.Lines;
            Dispatch.OnUi(delegate
            {
                // Version and list are stored even when the list is null.
                AppCtx.NodesVersion = data.NodesVersion;
                AppCtx.Lines = lines;
                string saved = AppCtx.SavedLineId();
                // Choice order: the line whose Id equals the saved id, else the first line, else
                // the selection is left as it was. With lines [A, B] and saved id "B" the result
                // is B; with saved id "Z" it is A; with an empty or null list nothing changes.
                Line sel = null;
                if (lines != null)
                {
                    foreach (Line l in lines) { if (l.Id == saved) { sel = l; break; } }
                    if (sel == null && lines.Count > 0) sel = lines[0];
                }
                if (sel != null) AppCtx.SelectedLine = sel;
            });
        }

        /// <summary>
        /// Installed as the API's unauthorized callback in the constructor; it clears the account
        /// and prompts a new login, but does not clear the session token here.
        /// </summary>
        void OnUnauthorized()
        {
            Dispatch.OnUi(delegate
            {
                try { AppCtx.Vpn.DisconnectQuietly(); } catch { }
                AppCtx.Account = null;
                ShowToast(I18n.Instance.T("session_expired"));
                ShowOverlay(Overlay.Login);
                RefreshAll();
            });
        }

        void OnVpnError(string msg)
        {
            // An empty or null message is ignored entirely, including the VIP check below.
            if (!string.IsNullOrEmpty(msg))
            {
                ShowToast(msg);
                // Jumps to Plans only when ConsumeNeedVip returns true after the toast.
                if (AppCtx.Vpn.ConsumeNeedVip()) ShowTab(Tab.Plans);
            }
        }

        void OnLangChanged()
        {
            // The tab labels are rebuilt because StyleTabs reads translated text; the tray menu
            // texts set in SetupTray are not rebuilt.
            StyleTabs();
            RefreshAll();
        }

        void ShowUpdateDialog(UpdateInfo up)
        {
            I18n i = I18n.Instance;
            Border panel = new Border { Width = 320, CornerRadius = new CornerRadius(22), Background = Theme.WhiteBrush, Padding = new Thickness(24, 24, 24, 22) };
            // 强制更新，不允许关闭
            StackPanel sp = new StackPanel { HorizontalAlignment = HorizontalAlignment.Center };

            Border disk = new Border { Width = 60, Height = 60, CornerRadius = new CornerRadius(30), Background = Theme.SoftBrush, Child = Icons.Make("M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z", 30, Theme.G1Brush), HorizontalAlignment = HorizontalAlignment.Center };
            sp.Children.Add(disk);

            // The title is the translated heading followed by a space and the version from the
            // update info.
            TextBlock title = Fonts.Heavy(i.T("update_title") + " " + up.LatestVersion, 18, Theme.InkBrush);
            title.HorizontalAlignment = HorizontalAlignment.Center; title.Margin = new Thickness(0, 14, 0, 0); title.TextAlignment = TextAlignment.Center; title.TextWrapping = TextWrapping.Wrap;
            sp.Children.Add(title);

            // The message line is only added when the server sent text.
            if (!string.IsNullOrEmpty(up.UpdateMessage))
            {
                TextBlock info = Fonts.Regular(up.UpdateMessage, 13, Theme.MutedBrush);
                info.HorizontalAlignment = HorizontalAlignment.Center; info.TextAlignment = TextAlignment.Center; info.TextWrapping = TextWrapping.Wrap; info.Margin = new Thickness(0, 10, 0, 0);
                sp.Children.Add(info);
            }

            Border btn = Widgets.GradButton(i.T("update_now"), delegate
            {
                // Launch errors are swallowed so the disconnect and shutdown still happen even if
                // the download link cannot be opened.
                try { Process.Start(new ProcessStartInfo(up.DownloadUrl) { UseShellExecute = true }); } catch { }
                try { AppCtx.Vpn.DisconnectQuietly(); } catch { }   // 强制更新：新版装上前先断开
                Application.Current.Shutdown();
            }, true);
            btn.Margin = new Thickness(0, 18, 0, 0);
            sp.Children.Add(btn);

            panel.Child = sp;
            // Shown as a forced dialog: its scrim ignores clicks and Escape only closes overlays,
            // so the button is the only way out.
            ShowForcedDialog(panel);
        }
    }
}
