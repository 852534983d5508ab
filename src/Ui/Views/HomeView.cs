/*
 * Builds the home screen and keeps it in step with shared app state. The constructor creates empty
 * text blocks, lays them out in one vertical column inside a scroller, and subscribes Refresh to
 * VPN state, selected-line, account and language changes. Refresh is the only place that fills
 * texts, colours, the account chip and the flag tile. While the VPN is connected, it also makes
 * the protection panel visible and rebuilds its rows. Taps on the chip, the support button and the
 * node card hand navigation back to the owning MainWindow.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using TeldaLio.App;
using TeldaLio.I18nNs;
using TeldaLio.Model;
using TeldaLio.Ui.Controls;
using TeldaLio.Vpn;
using Line = TeldaLio.Model.Line;

namespace TeldaLio.Ui.Views
{
    /// <summary>Home tab: status line, the Connect button, the protection
    /// panel (visible only while connected), and the current-node card.</summary>
    public class HomeView : ViewBase
    {
        /// <summary>
        /// Fields hold the controls that Refresh rewrites later; containers that never change after
        /// construction stay local to the Build methods.
        /// </summary>
        private readonly ConnectButton _connect = new ConnectButton();
        private readonly TextBlock _statusLabel;
        private readonly Ellipse _statusDot = new Ellipse { Width = 8, Height = 8 };
        private readonly Border _chip = new Border();
        private readonly TextBlock _chipText;
        private readonly TextBlock _nodeName;
        private readonly TextBlock _nodeLabel;
        private readonly TextBlock _switchHint;
        /// <summary>
        /// Fixed 48x48 rounded tile whose Child is replaced on every Refresh with either a flag
        /// image or a text fallback.
        /// </summary>
        private readonly Border _flagTile = new Border { Width = 48, Height = 48,
            CornerRadius = new CornerRadius(14), Background = Theme.SoftBrush };
        /// <summary>
        /// Outer card of the protection panel; its rows live in _protList so they can be cleared
        /// and rebuilt without touching the card styling.
        /// </summary>
        private readonly Border _protection = new Border();
        private readonly StackPanel _protList = new StackPanel();

        public HomeView(MainWindow main) : base(main)
        {
            // The labels start with empty text because Refresh, run at the end of the constructor,
            // sets every one of them.
            _statusLabel = Fonts.Semi("", 14, Theme.MutedBrush);
            _chipText = Fonts.Bold("", 12.5, Theme.GoodBrush);
            _nodeName = Fonts.Bold("", 15.5, Theme.InkBrush);
            _nodeLabel = Fonts.Regular("", 12, Theme.FaintBrush);
            _switchHint = Fonts.Semi("", 11.5, Theme.FaintBrush);

            var col = new StackPanel { Margin = new Thickness(24, 10, 24, 16) };
            col.Children.Add(BuildHeader());
            col.Children.Add(Spacer(24));
            // The tap handler is wired before the button joins the tree, so the connect logic
            // stays entirely in MainWindow.
            _connect.OnTap = Main.OnConnectClick;
            col.Children.Add(_connect);
            col.Children.Add(Spacer(20));
            col.Children.Add(BuildStatusRow());
            col.Children.Add(Spacer(18));
            col.Children.Add(BuildProtection());
            col.Children.Add(Spacer(12));
            col.Children.Add(BuildNodeCard());

            var scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = col,
                Background = Theme.BgBrush,
            };
            Children.Add(scroll);

            // Every source that can change what this view shows triggers a full Refresh; the VPN
            // event's argument is ignored because Refresh reads AppCtx.Vpn.State itself.
            AppCtx.Vpn.StateChanged += _ => Refresh();
            AppCtx.SelectedLineChanged += Refresh;
            AppCtx.AccountChanged += Refresh;
            I18n.Instance.LangChanged += Refresh;
            // Initial fill, so the view is correct before any event fires.
            Refresh();
        }

        private static FrameworkElement Spacer(double h)
        {
            return new Border { Height = h };
        }

        /// <summary>
        /// Header row of five columns: icon and title take their natural width on the left, and the
        /// empty star column 2 absorbs the spare width, pushing the support button and the account
        /// chip to the right edge.
        /// </summary>
        private FrameworkElement BuildHeader()
        {
            var g = new Grid { Height = 48 };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var shield = Icons.Stroke("M12 2.4 L20 5.4 V11 C20 16.1 16.4 20.4 12 22 C7.6 20.4 4 16.1 4 11 V5.4 Z", 20, Theme.InkBrush, 1.9);
            shield.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(shield, 0);
            g.Children.Add(shield);

            var title = Fonts.Heavy(AppVersion.Name, 16, Theme.InkBrush);
            title.VerticalAlignment = VerticalAlignment.Center;
            title.Margin = new Thickness(9, 0, 0, 0);
            Grid.SetColumn(title, 1);
            g.Children.Add(title);

            var support = Widgets.CircleButton(
                Icons.Make("M12 3c-4.97 0-9 4.03-9 9v7c0 1.1.9 2 2 2h2c1.1 0 2-.9 2-2v-4c0-1.1-.9-2-2-2H5v-1c0-3.87 3.13-7 7-7s7 3.13 7 7v1h-2c-1.1 0-2 .9-2 2v4c0 1.1.9 2 2 2h2c1.1 0 2-.9 2-2v-7c0-4.97-4.03-9-9-9z",
                    16, Theme.GoodBrush), 34, Theme.SoftBrush, () => Main.ShowOverlay(MainWindow.Overlay.Support));
            support.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(support, 3);
            g.Children.Add(support);

            // A corner radius far larger than the chip's height turns it into a pill shape
            // whatever width its text gives it.
            _chip.CornerRadius = new CornerRadius(999);
            _chip.Background = Theme.SoftBrush;
            _chip.Padding = new Thickness(14, 7, 14, 7);
            _chip.Margin = new Thickness(8, 0, 0, 0);
            _chip.VerticalAlignment = VerticalAlignment.Center;
            _chip.Cursor = Cursors.Hand;
            _chip.Child = _chipText;
            // The target is decided at click time, not at build time, so the chip follows login
            // changes without being rebuilt.
            _chip.MouseLeftButtonUp += (_, __) =>
            {
                if (AppCtx.Session.IsLoggedIn()) Main.ShowTab(MainWindow.Tab.Account);
                else Main.ShowOverlay(MainWindow.Overlay.Login);
            };
            Grid.SetColumn(_chip, 4);
            g.Children.Add(_chip);
            return g;
        }

        private FrameworkElement BuildStatusRow()
        {
            var sp = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Center };
            _statusDot.VerticalAlignment = VerticalAlignment.Center;
            _statusDot.Margin = new Thickness(0, 0, 8, 0);
            sp.Children.Add(_statusDot);
            _statusLabel.VerticalAlignment = VerticalAlignment.Center;
            sp.Children.Add(_statusLabel);
            return sp;
        }

        /// <summary>
        /// The panel starts collapsed; only Refresh in the Connected state makes it visible, so it
        /// never shows empty.
        /// </summary>
        private FrameworkElement BuildProtection()
        {
            _protection.Background = Theme.CardBrush;
            _protection.CornerRadius = new CornerRadius(22);
            _protection.Effect = Widgets.SoftCard();
            _protection.Child = _protList;
            _protection.Visibility = Visibility.Collapsed;
            return _protection;
        }

        /// <summary>
        /// Whole card is clickable and opens the server list; the flag tile, the label and name
        /// stack, and the switch hint sit in auto, star and auto columns.
        /// </summary>
        private FrameworkElement BuildNodeCard()
        {
            var card = new Border
            {
                Background = Theme.CardBrush,
                CornerRadius = new CornerRadius(22),
                Padding = new Thickness(16, 14, 16, 14),
                Effect = Widgets.SoftCard(),
                Cursor = Cursors.Hand,
            };
            card.MouseLeftButtonUp += (_, __) => Main.ShowOverlay(MainWindow.Overlay.Servers);

            var g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Grid.SetColumn(_flagTile, 0);
            g.Children.Add(_flagTile);

            var info = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            info.Children.Add(_nodeLabel);
            _nodeName.Margin = new Thickness(0, 2, 0, 0);
            info.Children.Add(_nodeName);
            Grid.SetColumn(info, 1);
            g.Children.Add(info);

            _switchHint.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(_switchHint, 2);
            g.Children.Add(_switchHint);

            card.Child = g;
            return card;
        }

        /// <summary>
        /// Recomputes all dynamic content from AppCtx on each call; it has no state of its own
        /// beyond the controls, so calling it repeatedly is harmless apart from rebuilding the
        /// protection rows.
        /// </summary>
        public override void Refresh()
        {
            var i = I18n.Instance;
            var st = AppCtx.Vpn.State;
            _connect.SetVpnState(st);

            // Connected is the only case that shows the protection panel; the two transitional
            // states share the warning colour, and every other value falls to the disconnected
            // text and colour.
            switch (st)
            {
                case VpnState.Connected:
                    _statusLabel.Text = i.T("home_status_connected");
                    _statusDot.Fill = Theme.GoodBrush;
                    _protection.Visibility = Visibility.Visible;
                    // Rows are rebuilt on each Connected refresh so the virtual-location row
                    // reflects the line selected at that moment.
                    RebuildProtection();
                    break;
                case VpnState.Connecting:
                    _statusLabel.Text = i.T("home_status_connecting");
                    _statusDot.Fill = Theme.WarnBrush;
                    _protection.Visibility = Visibility.Collapsed;
                    break;
                case VpnState.Disconnecting:
                    _statusLabel.Text = i.T("home_status_disconnecting");
                    _statusDot.Fill = Theme.WarnBrush;
                    _protection.Visibility = Visibility.Collapsed;
                    break;
                default:
                    _statusLabel.Text = i.T("home_status_disconnected");
                    _statusDot.Fill = Theme.BadBrush;
                    _protection.Visibility = Visibility.Collapsed;
                    break;
            }

            var account = AppCtx.Account;
            // The chip shows a name only when the session is logged in and an account object
            // exists. For example, a logged-in session whose account is still null shows the login
            // label.
            if (AppCtx.Session.IsLoggedIn() && account != null)
            {
                var nick = account.ChipName();
                // An empty name from ChipName falls back to the generic "me" text instead of
                // leaving the chip blank.
                _chipText.Text = string.IsNullOrEmpty(nick) ? i.T("home_chip_me") : nick;
            }
            else
            {
                _chipText.Text = i.T("login_login");
            }

            _nodeLabel.Text = i.T("current_node");
            _switchHint.Text = i.T("home_switch");
            var line = AppCtx.SelectedLine;
            // A selected line whose Name is empty is treated like having no selection for the name
            // text, yet its country code is still used for the flag.
            if (line != null)
            {
                _nodeName.Text = string.IsNullOrEmpty(line.Name) ? i.T("select_node") : line.Name;
                FillFlagTile(line.CountryCode);
            }
            else
            {
                _nodeName.Text = i.T("select_node");
                // Passing an empty code, not null, lets FillFlagTile and the helpers it calls work
                // on a string in the no-selection case.
                FillFlagTile("");
            }
        }

        /// <summary>
        /// Replaces the tile's content each time rather than mutating it, so a switch between image
        /// and text fallback needs no cleanup.
        /// </summary>
        private void FillFlagTile(string countryCode)
        {
            var img = Flags.Image(countryCode);
            // With an image, it is wrapped in a clipped rounded border 26 high inside the 48 tile;
            // without one, the tile shows the text that FlagUtil.Code gives for the same country
            // code.
            if (img != null)
            {
                _flagTile.Child = new Border
                {
                    CornerRadius = new CornerRadius(5),
                    ClipToBounds = true,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new Image { Source = img, Height = 26, Stretch = Stretch.Uniform },
                };
            }
            else
            {
                var t = Fonts.Bold(FlagUtil.Code(countryCode), 15, Theme.GoodBrush);
                t.HorizontalAlignment = HorizontalAlignment.Center;
                t.VerticalAlignment = VerticalAlignment.Center;
                _flagTile.Child = t;
            }
        }

        private void RebuildProtection()
        {
            // Clearing first is what keeps rows from piling up, since Refresh calls this on every
            // event received while connected.
            _protList.Children.Clear();
            var i = I18n.Instance;
            var line = AppCtx.SelectedLine;
            // Five children in order: status row in green, divider, location row, divider,
            // public-IP row in normal ink.
            _protList.Children.Add(ProtRow(i.T("home_conn_status"), i.T("home_traffic_encrypted"), true));
            _protList.Children.Add(Widgets.Divider());
            _protList.Children.Add(ProtRowLocation(i.T("home_virtual_location"), line));
            _protList.Children.Add(Widgets.Divider());
            _protList.Children.Add(ProtRow(i.T("home_public_ip"), i.T("home_ip_hidden"), false));
        }

        /// <summary>
        /// Like ProtRow, but the value side is a horizontal stack of an optional inline flag and
        /// the line name. A null line gives an empty country code and a "-" name.
        /// </summary>
        private FrameworkElement ProtRowLocation(string k, Line line)
        {
            var g = new Grid { Margin = new Thickness(18, 14, 18, 14) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var kt = Fonts.Regular(k, 13, Theme.MutedBrush);
            kt.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(kt);
            var right = new StackPanel { Orientation = Orientation.Horizontal, HorizontalAlignment = HorizontalAlignment.Right };
            var flag = Flags.Inline(line != null ? line.CountryCode : "", 14);
            // The flag is added only when Flags.Inline returns an element; otherwise the name
            // stands alone at the right.
            if (flag != null)
            {
                flag.Margin = new Thickness(0, 0, 6, 0);
                right.Children.Add(flag);
            }
            var vt = Fonts.Bold(line != null ? line.Name : "-", 14, Theme.InkBrush);
            vt.VerticalAlignment = VerticalAlignment.Center;
            right.Children.Add(vt);
            Grid.SetColumn(right, 1);
            g.Children.Add(right);
            return g;
        }

        /// <summary>
        /// One key-value row: the key fills the star column on the left and the value sits in the
        /// auto column at the right, with green selecting the good colour for the value instead of
        /// the ink colour.
        /// </summary>
        private FrameworkElement ProtRow(string k, string v, bool green)
        {
            var g = new Grid { Margin = new Thickness(18, 14, 18, 14) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            var kt = Fonts.Regular(k, 13, Theme.MutedBrush);
            kt.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(kt);
            var vt = Fonts.Bold(v, 14, green ? Theme.GoodBrush : Theme.InkBrush);
            vt.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(vt, 1);
            g.Children.Add(vt);
            return g;
        }
    }
}
