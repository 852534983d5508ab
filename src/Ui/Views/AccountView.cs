/*
 * Builds the account tab in code and rebuilds it from scratch on every Refresh, choosing a guest
 * card or the logged-in cards from the session and the current account object. A logged-in refresh
 * may start LoadOrders, which fetches the order list in the background and calls Refresh again
 * when it arrives; `_ordersFor` keeps that second refresh from starting another request. The
 * account actions open a password dialog, call the server, or hand off to the main window, and the
 * trailing settings rows and about card show for guests too.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using TeldaLio.App;
using TeldaLio.I18nNs;
using TeldaLio.Model;
using TeldaLio.Net;
using TeldaLio.Ui.Controls;

namespace TeldaLio.Ui.Views
{
    /// <summary>
    /// 我的 —— 会员状态、流量与设备、最近订单、账号操作与通用入口。
    /// </summary>
    public class AccountView : ViewBase
    {
        /// <summary>
        /// Holds every card and row of the page; Refresh empties it and adds them again in screen
        /// order.
        /// </summary>
        private readonly StackPanel _body = new StackPanel();
        /// <summary>
        /// The last order list received for `_ordersFor`; it starts empty and is replaced only when
        /// a reply for the current account arrives.
        /// </summary>
        private List<OrderItem> _orders = new List<OrderItem>();
        /// <summary>
        /// The account object the orders were last requested for; a new object (log in, account
        /// reload) starts a new request.
        /// </summary>
        private Account _ordersFor;

        /// <summary>
        /// Vertical scrolling still works with the bar hidden; disabling horizontal scrolling
        /// measures the body at the viewport width, so wrapped text wraps instead of widening the
        /// page.
        /// </summary>
        public AccountView(MainWindow main) : base(main)
        {
            ScrollViewer sv = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _body,
                Background = Theme.BgBrush
            };
            _body.Margin = new Thickness(24, 20, 24, 24);
            Children.Add(sv);
        }

        /// <summary>
        /// Each call clears the body and rebuilds it. Called with an account object not seen
        /// before, it starts LoadOrders. When the reply calls Refresh again, the same object is
        /// already in `_ordersFor`, so no second request starts and the page simply redraws with
        /// the orders.
        /// </summary>
        public override void Refresh()
        {
            I18n S = I18n.Instance;
            _body.Children.Clear();
            _body.Children.Add(Fonts.Heavy(S.T("account_title"), 21, Theme.InkBrush));
            _body.Children.Add(SpacerV(16));

            Account acc = AppCtx.Account;
            // Both parts are needed: a live session whose account object has not loaded yet still
            // shows the guest card.
            bool logged = AppCtx.Session.IsLoggedIn() && acc != null;
            if (!logged)
            {
                _body.Children.Add(GuestCard());
            }
            else
            {
                // Compared by reference, so a reloaded account object with equal contents still
                // triggers a fresh order request.
                if (!ReferenceEquals(acc, _ordersFor)) LoadOrders(acc);
                _body.Children.Add(ProfileCard(acc));
                _body.Children.Add(SpacerV(12));
                _body.Children.Add(UsageCard(acc));
                // The recent-orders section appears only once a non-empty list has arrived.
                if (_orders.Count > 0)
                {
                    _body.Children.Add(Widgets.SectionLabel(S.T("account_recent_orders")));
                    List<FrameworkElement> rows = new List<FrameworkElement>();
                    foreach (OrderItem o in _orders)
                    {
                        rows.Add(OrderRow(o));
                        // The list is cut after three rows, in the order the server gave: with
                        // five orders, the first three are shown.
                        if (rows.Count >= 3) break;
                    }
                    _body.Children.Add(Widgets.GroupCard(rows, 18));
                }

                _body.Children.Add(Widgets.SectionLabel(S.T("account_section_account")));
                // AddRow appends to the body, so the order of these calls is the on-screen order
                // of the rows.
                AddRow("M12.65 10C11.83 7.67 9.61 6 7 6c-3.31 0-6 2.69-6 6s2.69 6 6 6c2.61 0 4.83-1.67 5.65-4H17v4h4v-4h2v-4H12.65zM7 14c-1.1 0-2-.9-2-2s.9-2 2-2 2 .9 2 2-.9 2-2 2z",
                    S.T("account_change_pwd"), ShowChangePassword);
                AddRow("M21 2H3c-1.1 0-2 .9-2 2v12c0 1.1.9 2 2 2h7v2H8v2h8v-2h-2v-2h7c1.1 0 2-.9 2-2V4c0-1.1-.9-2-2-2zm0 14H3V4h18v12z",
                    S.T("account_logout_others"), LogoutOthers);
                AddRow("M17 7l-1.41 1.41L18.17 11H8v2h10.17l-2.58 2.58L17 17l5-5zM4 5h8V3H4c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h8v-2H4V5z",
                    S.T("account_logout"), Main.Logout);
            }

            // The settings section follows the account block for logged-in users and the guest
            // card for guests.
            _body.Children.Add(Widgets.SectionLabel(S.T("settings")));
            AddRow("M19.14 12.94c.04-.3.06-.61.06-.94 0-.32-.02-.64-.07-.94l2.03-1.58c.18-.14.23-.41.12-.61l-1.92-3.32c-.12-.22-.37-.29-.59-.22l-2.39.96c-.5-.38-1.03-.7-1.62-.94l-.36-2.54c-.04-.24-.24-.41-.48-.41h-3.84c-.24 0-.43.17-.47.41l-.36 2.54c-.59.24-1.13.57-1.62.94l-2.39-.96c-.22-.08-.47 0-.59.22L2.74 8.87c-.12.21-.08.47.12.61l2.03 1.58c-.05.3-.09.63-.09.94s.02.64.07.94l-2.03 1.58c-.18.14-.23.41-.12.61l1.92 3.32c.12.22.37.29.59.22l2.39-.96c.5.38 1.03.7 1.62.94l.36 2.54c.05.24.24.41.48.41h3.84c.24 0 .44-.17.47-.41l.36-2.54c.59-.24 1.13-.56 1.62-.94l2.39.96c.22.08.47 0 .59-.22l1.92-3.32c.12-.22.07-.47-.12-.61l-2.01-1.58zM12 15.6c-1.98 0-3.6-1.62-3.6-3.6s1.62-3.6 3.6-3.6 3.6 1.62 3.6 3.6-1.62 3.6-3.6 3.6z",
                S.T("account_proxy_settings"), delegate { Main.ShowOverlay(MainWindow.Overlay.Settings); });
            // The config can be null, in which case both link rows are left out.
            AppConfigData cfg = AppCtx.AppConfig;
            // Each link is shown only when the config gives its address.
            if (cfg != null && !string.IsNullOrEmpty(cfg.WebsiteUrl))
            {
                // The address is copied into a local, so the click opens the address read at this
                // build; a later config change shows only after the next Refresh.
                string url = cfg.WebsiteUrl;
                AddRow("M12 2C6.48 2 2 6.48 2 12s4.48 10 10 10 10-4.48 10-10S17.52 2 12 2zm-1 17.93c-3.95-.49-7-3.85-7-7.93 0-.62.08-1.21.21-1.79L9 15v1c0 1.1.9 2 2 2v1.93zm6.9-2.54c-.26-.81-1-1.39-1.9-1.39h-1v-3c0-.55-.45-1-1-1H8v-2h2c.55 0 1-.45 1-1V7h2c1.1 0 2-.9 2-2v-.41c2.93 1.19 5 4.06 5 7.41 0 2.08-.8 3.97-2.1 5.39z",
                    S.T("website"), delegate { SupportView.Open(url); });
            }
            if (cfg != null && !string.IsNullOrEmpty(cfg.PrivacyUrl))
            {
                string url = cfg.PrivacyUrl;
                AddRow("M12 1L3 5v6c0 5.55 3.84 10.74 9 12 5.16-1.26 9-6.45 9-12V5l-9-4zm0 10.99h7c-.53 4.12-3.28 7.79-7 8.94V12H5V6.3l7-3.11v8.8z",
                    S.T("privacy_policy"), delegate { SupportView.Open(url); });
            }
            // The about card is always the last element of the page.
            _body.Children.Add(AboutCard());
        }

        /// <summary>
        /// An empty Border of fixed height, used as vertical space between cards.
        /// </summary>
        private static FrameworkElement SpacerV(double h)
        {
            return new Border { Height = h };
        }

        /// <summary>
        /// Builds an icon row, gives it a 10-unit gap below, and appends it to the page body.
        /// </summary>
        private void AddRow(string iconData, string title, Action onClick)
        {
            Border row = Widgets.IconRow(iconData, title, onClick);
            row.Margin = new Thickness(0, 0, 0, 10);
            _body.Children.Add(row);
        }

        /// <summary>
        /// Orders load off the UI thread; the page is rebuilt when they arrive.
        /// </summary>
        private void LoadOrders(Account acc)
        {
            // Set before the request starts, so any Refresh while it is in flight does not start a
            // second one. Because of this, a failed request is not retried until a different
            // account object arrives.
            _ordersFor = acc;
            Main.Run(delegate
            {
                ApiResult<List<OrderItem>> r = AppCtx.Api.ListOrders();
                // A failed reply is dropped without a message, and the previous order list stays.
                if (!r.Ok) return;
                Dispatch.OnUi(delegate
                {
                    // A reply for an older account is dropped.
                    if (!ReferenceEquals(acc, _ordersFor)) return;
                    _orders = r.Data;
                    // Rebuilding the whole page is how the new orders get shown.
                    Refresh();
                });
            });
        }

        /// <summary>
        /// Shown when no one is logged in: a wrapped hint and a button that opens the login
        /// overlay.
        /// </summary>
        private FrameworkElement GuestCard()
        {
            I18n S = I18n.Instance;
            Border card = Widgets.Card(22, 20);
            StackPanel col = new StackPanel();
            TextBlock sub = Fonts.Regular(S.T("account_guest_sub"), 13.5, Theme.MutedBrush);
            sub.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(sub);
            col.Children.Add(SpacerV(14));
            col.Children.Add(Widgets.GradButton(S.T("account_guest_login"),
                delegate { Main.ShowOverlay(MainWindow.Overlay.Login); }, true));
            card.Child = col;
            return card;
        }

        /// <summary>
        /// Name line with an optional VIP badge, the plan name if one is set, an expiry or not-open
        /// line, and a button to the plans tab.
        /// </summary>
        private FrameworkElement ProfileCard(Account acc)
        {
            I18n S = I18n.Instance;
            Border card = Widgets.Card(22, 18);
            StackPanel col = new StackPanel();
            StackPanel nameLine = new StackPanel { Orientation = Orientation.Horizontal };
            nameLine.Children.Add(Fonts.Heavy(acc.DisplayName(), 18, Theme.InkBrush));
            if (acc.IsVip)
            {
                Border badge = new Border
                {
                    CornerRadius = new CornerRadius(8), Background = Theme.Grad(),
                    Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(8, 0, 0, 0),
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = Fonts.Bold(S.T("account_vip_badge"), 10, Theme.WhiteBrush)
                };
                nameLine.Children.Add(badge);
            }
            col.Children.Add(nameLine);
            if (!string.IsNullOrEmpty(acc.PlanName))
            {
                TextBlock plan = Fonts.Semi(acc.PlanName, 13, Theme.MutedBrush);
                plan.Margin = new Thickness(0, 6, 0, 0);
                col.Children.Add(plan);
            }
            // VIP accounts show their expiry through the format string; any other account shows
            // the not-open text instead.
            TextBlock exp = Fonts.Regular(acc.IsVip ? S.F("account_expire_fmt", acc.VipExpireAt) : S.T("account_not_open"),
                12.5, Theme.FaintBrush);
            exp.Margin = new Thickness(0, 4, 0, 14);
            col.Children.Add(exp);
            // Only the label depends on VIP status; renew and open-now both switch to the plans
            // tab.
            col.Children.Add(Widgets.GradButton(S.T(acc.IsVip ? "account_renew" : "account_open_now"),
                delegate { Main.ShowTab(MainWindow.Tab.Plans); }, true));
            card.Child = col;
            return card;
        }

        /// <summary>
        /// Two sections in one group card: traffic used against the limit, and online devices
        /// against the device limit.
        /// </summary>
        private FrameworkElement UsageCard(Account acc)
        {
            I18n S = I18n.Instance;
            // A limit of zero or below counts as unlimited: the unlimited text is shown and no
            // percentage line is drawn.
            bool limited = acc.TrafficLimit > 0;
            string limit = limited ? Money.Traffic(acc.TrafficLimit) : S.T("traffic_unlimited");
            string used = Money.Traffic(acc.TrafficUsed);
            StackPanel traffic = new StackPanel { Margin = new Thickness(17, 15, 17, 15) };
            traffic.Children.Add(Fonts.Regular(S.T("account_traffic_month"), 12, Theme.FaintBrush));
            // An empty formatted usage is shown as "0", giving for example "0 / unlimited".
            TextBlock tv = Fonts.Heavy((string.IsNullOrEmpty(used) ? "0" : used) + " / " + limit, 15, Theme.InkBrush);
            tv.Margin = new Thickness(0, 4, 0, 0);
            traffic.Children.Add(tv);
            if (limited)
            {
                // Integer division truncates. For example, 1500 used of a 4000 limit gives 150000
                // / 4000 = 37. It is only reached when the limit is positive, so it never divides
                // by zero.
                long pct = acc.TrafficUsed * 100 / acc.TrafficLimit;
                TextBlock pt = Fonts.Regular(S.F("account_used_pct_fmt", pct), 11.5, Theme.MutedBrush);
                pt.Margin = new Thickness(0, 3, 0, 0);
                traffic.Children.Add(pt);
            }
            StackPanel devices = new StackPanel { Margin = new Thickness(17, 15, 17, 15) };
            devices.Children.Add(Fonts.Regular(S.T("account_online_devices"), 12, Theme.FaintBrush));
            TextBlock dv = Fonts.Heavy(S.F("account_devices_fmt", acc.DeviceCount, acc.DeviceLimit), 15, Theme.InkBrush);
            dv.Margin = new Thickness(0, 4, 0, 0);
            devices.Children.Add(dv);
            return Widgets.GroupCard(new FrameworkElement[] { traffic, devices }, 18);
        }

        /// <summary>
        /// The plan name and the date with status sit in the star column. The amount sits in the
        /// auto column, so it keeps its full width and the text takes the rest.
        /// </summary>
        private FrameworkElement OrderRow(OrderItem o)
        {
            I18n S = I18n.Instance;
            Grid row = new Grid { Margin = new Thickness(17, 15, 17, 15) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            col.Children.Add(Fonts.Bold(string.IsNullOrEmpty(o.PlanName) ? "-" : o.PlanName, 14, Theme.InkBrush));
            // The status number picks the text key: status 1 looks up "order_status_1".
            TextBlock dt = Fonts.Regular(o.CreatedAt + " · " + S.T("order_status_" + o.Status), 11.5, Theme.FaintBrush);
            dt.Margin = new Thickness(0, 3, 0, 0);
            col.Children.Add(dt);
            row.Children.Add(col);
            // Status 1, the status PaymentView treats as paid, draws the amount in the good
            // colour; every other status uses the ink colour.
            TextBlock at = Fonts.Heavy(Money.Usdt(o.PayAmount), 14, o.Status == 1 ? Theme.GoodBrush : Theme.InkBrush);
            at.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(at, 1);
            row.Children.Add(at);
            return row;
        }

        /// <summary>
        /// A single-line card: the about text with the app name on the left and "v" plus the
        /// version on the right.
        /// </summary>
        private FrameworkElement AboutCard()
        {
            Border card = Widgets.Card(16, 0);
            Grid g = new Grid { Margin = new Thickness(16, 15, 16, 15) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock t = Fonts.Semi(I18n.Instance.T("about") + " " + AppVersion.Name, 14.5, Theme.InkBrush);
            t.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(t);
            TextBlock v = Fonts.Regular("v" + AppVersion.Version, 13, Theme.MutedBrush);
            v.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(v, 1);
            g.Children.Add(v);
            card.Child = g;
            return card;
        }

        // ---------- 账号操作 ----------
        private void ShowChangePassword()
        {
            I18n S = I18n.Instance;
            // The dialog is built anew on every open, so the fields start empty and the busy flag
            // starts false.
            Border panel = new Border { Width = 320, CornerRadius = new CornerRadius(22), Background = Theme.WhiteBrush, Padding = new Thickness(22, 22, 22, 20) };
            StackPanel sp = new StackPanel();
            TextBlock title = Fonts.Heavy(S.T("change_pwd_title"), 18, Theme.InkBrush);
            title.Margin = new Thickness(0, 0, 0, 16);
            sp.Children.Add(title);
            Field oldPwd = new Field(S.T("change_pwd_old"), true);
            Field newPwd = new Field(S.T("change_pwd_new"), true);
            sp.Children.Add(oldPwd);
            sp.Children.Add(newPwd);

            Grid buttons = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(10) });
            buttons.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            TextBlock cancelText = Fonts.Bold(S.T("common_cancel"), 16, Theme.MutedBrush);
            cancelText.HorizontalAlignment = HorizontalAlignment.Center;
            cancelText.VerticalAlignment = VerticalAlignment.Center;
            Border cancel = new Border { Height = 54, CornerRadius = new CornerRadius(16), Background = Theme.SoftBrush, Child = cancelText };
            // Cancel closes the sheet without sending anything.
            Widgets.OnClick(cancel, Main.CloseSheet);
            buttons.Children.Add(cancel);

            // Captured by the confirm handler, so a second tap while this dialog's request is in
            // flight is ignored.
            bool busy = false;
            Border confirm = Widgets.GradButton(S.T("common_confirm"), delegate
            {
                if (busy) return;
                // Both values are read here on the UI thread, before the background call, since
                // the fields are controls.
                string o = oldPwd.Value;
                string n = newPwd.Value;
                // Only the new password is checked here, for at least 6 characters. The old one is
                // sent as typed for the server to judge.
                if (n.Length < 6) { Main.ShowToast(S.T("login_err_pwd")); return; }
                busy = true;
                Main.Run(delegate
                {
                    ApiResult<bool> r = AppCtx.Api.ChangePassword(o, n);
                    Dispatch.OnUi(delegate
                    {
                        // Cleared before the result is handled, so after a failure the user can
                        // correct the fields and confirm again.
                        busy = false;
                        if (r.Ok)
                        {
                            // On success the dialog closes first, then the confirmation toast is
                            // shown.
                            Main.CloseSheet();
                            Main.ShowToast(S.T("change_pwd_ok"));
                        }
                        else Main.ShowToast(string.IsNullOrEmpty(r.Message) ? "-" : r.Message);
                    });
                });
            }, true);
            Grid.SetColumn(confirm, 2);
            buttons.Children.Add(confirm);
            sp.Children.Add(buttons);

            panel.Child = sp;
            Main.ShowCenterDialog(panel);
        }

        /// <summary>
        /// There is no busy guard. The result toast shows the common OK text on success, otherwise
        /// the server message, or "-" when the message is empty.
        /// </summary>
        private void LogoutOthers()
        {
            Main.Run(delegate
            {
                ApiResult<bool> r = AppCtx.Api.LogoutOthers();
                Main.ShowToast(r.Ok ? I18n.Instance.T("common_ok") : (string.IsNullOrEmpty(r.Message) ? "-" : r.Message));
            });
        }
    }
}
