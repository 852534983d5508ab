/*
 * Shows a page of subscription plans where the user picks a plan, can optionally pay part of it
 * from their account balance, can choose a payment channel, and can then place an order. Plans,
 * channels and the paid-order flag are fetched inside Main.Run, and the results are written back
 * to fields inside Dispatch.OnUi. Every interaction changes one field and then calls BuildUi,
 * which throws away and rebuilds the whole body from the current fields. Refresh reloads only on
 * the first visit or after the login state changes; otherwise it just redraws.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Documents;
using System.Windows.Media;
using System.Windows.Media.Effects;
using TeldaLio.App;
using TeldaLio.I18nNs;
using TeldaLio.Model;
using TeldaLio.Net;

namespace TeldaLio.Ui.Views
{
public class PlansView : ViewBase
{
    /// <summary>
    /// _body is a field initializer, so it already exists before this constructor body runs and can
    /// be used as the scroll content. Disabling horizontal scrolling makes the content measure to
    /// the viewport width, which is what lets the wrapped text blocks wrap.
    /// </summary>
    public PlansView(MainWindow main) : base(main)
    {
        var scroll = new ScrollViewer
        {
            VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
            HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
            Content = _body, Background = Theme.BgBrush,
        };
        _body.Margin = new Thickness(24, 18, 24, 20);
        Children.Add(scroll);
    }

    /// <summary>
    /// The highlighted plan, or null when no plan is visible. Cards match it by Code, not by
    /// reference.
    /// </summary>
    Plan _sel;
    /// <summary>
    /// Flipped by the balance toggle and read by both Payable and OnCta.
    /// </summary>
    bool _useBalance;
    bool _hasPaid;          // 是否有过已支付订单，决定试用套餐是否可见
    /// <summary>
    /// True while an order request is in flight. It changes the button label and makes OnCta return
    /// early.
    /// </summary>
    bool _busy;
    bool _loaded;           // 已拉过一次数据
    bool _lastLoggedIn;     // 上次拉数据时的登录态
    readonly StackPanel _body = new StackPanel();
    List<Plan> _plans = new List<Plan>();
    List<PayChannel> _channels = new List<PayChannel>();
    /// <summary>
    /// Set to the first channel's code on each load. It is left unchanged when the load returns no
    /// channels.
    /// </summary>
    string _selChannel = "";

    /// <summary>每次切到该页：首次或登录态发生变化时重拉一次数据
    /// （未登录拉公开套餐，登录后拉用户套餐 + 支付渠道 + 是否有过已支付订单）。</summary>
    public override void Refresh()
    {
        bool logged = AppCtx.Session.IsLoggedIn();
        // BuildUi runs right away even while a load is pending, so the page first draws from the
        // current fields; the load's callback then rebuilds it.
        if (!_loaded || _lastLoggedIn != logged)
        {
            _lastLoggedIn = logged;
            LoadData();
        }
        BuildUi();
    }

    void LoadData()
    {
        // Set before the async work starts, so further Refresh calls with the same login state do
        // not start a second load.
        _loaded = true;
        bool loggedIn = AppCtx.Session.IsLoggedIn();
        Main.Run(delegate
        {
            // 套餐：登录用用户套餐接口，否则用公开端点
            ApiResult<List<Plan>> pr = loggedIn ? AppCtx.Api.GetPlans() : AppCtx.Api.GetPublicPlans();
            List<PayChannel> chans = new List<PayChannel>();
            bool paid = false;
            // Channels and orders are fetched only for a logged-in user. Logged out, the lists
            // stay empty and paid stays false.
            if (loggedIn)
            {
                ApiResult<List<PayChannel>> cr = AppCtx.Api.GetPayChannels();
                if (cr.Ok && cr.Data != null) chans = cr.Data;
                ApiResult<List<OrderItem>> os = AppCtx.Api.ListOrders();
                if (os.Ok && os.Data != null)
                    foreach (OrderItem o in os.Data) if (o.Status == 1) { paid = true; break; }
            }
            Dispatch.OnUi(delegate
            {
                // If the plan request fails, the previous plan list is kept. Channels and the paid
                // flag are always replaced, so logging out clears the channels.
                if (pr.Ok && pr.Data != null) _plans = pr.Data;
                _channels = chans;
                _hasPaid = paid;
                if (_channels.Count > 0) _selChannel = _channels[0].Code;
                // This has to run after _hasPaid is set, because the visible plans depend on it.
                // It also drops any earlier selection.
                PickDefault();
                BuildUi();
            });
        });
    }

    /// <summary>
    /// Picks the first visible non-trial plan, falls back to the first visible plan, and leaves
    /// null if none are visible. Example: [Trial, Monthly, Yearly] gives Monthly, and [Trial] alone
    /// gives Trial.
    /// </summary>
    void PickDefault()
    {
        _sel = null;
        foreach (Plan x in VisiblePlans()) { if (!x.IsTrial) { _sel = x; break; } }
        if (_sel == null) { List<Plan> vp = VisiblePlans(); if (vp.Count > 0) _sel = vp[0]; }
    }

    /// <summary>试用套餐仅在没有已支付订单时显示。</summary>
    List<Plan> VisiblePlans()
    {
        List<Plan> vis = new List<Plan>();
        foreach (Plan p in _plans)
            if (!p.IsTrial || !_hasPaid) vis.Add(p);
        return vis;
    }

    void BuildUi()
    {
        I18n i = I18n.Instance;
        // The page is rebuilt from scratch on every state change, so no control keeps state of its
        // own. Each click handler changes a field and then calls back here.
        _body.Children.Clear();
        _body.Children.Add(Title(i.T("plans_title"), 21, FontWeights.ExtraBold, Theme.InkBrush, 2, 0, 4));
        TextBlock sub = Fonts.Regular(i.T("plans_subtitle"), 13.5, Theme.MutedBrush);
        sub.TextWrapping = TextWrapping.Wrap; sub.Margin = new Thickness(2, 0, 0, 16);
        _body.Children.Add(sub);

        List<Plan> vis = VisiblePlans();
        foreach (Plan p in vis) _body.Children.Add(PlanCard(p));

        if (_sel != null)
        {
            FrameworkElement fc = FeatureCard(_sel);
            if (fc != null) _body.Children.Add(fc);
        }

        // Balance counts as 0 when there is no account, so the balance card is then hidden.
        decimal bal = AppCtx.Account != null ? Money.Parse(AppCtx.Account.Balance) : 0;
        if (AppCtx.Session.IsLoggedIn() && bal > 0) _body.Children.Add(BalanceCard(bal));

        decimal payable = Payable();
        // The channel picker appears only when there is more than one channel and something left
        // to pay. With a single channel, _selChannel already holds its code from the load.
        if (AppCtx.Session.IsLoggedIn() && _channels.Count > 1 && payable > 0) _body.Children.Add(ChannelCard());
        if (_sel != null) _body.Children.Add(PayableRow(payable));
        _body.Children.Add(Cta(payable));

        TextBlock agr = Fonts.Regular(i.T("plans_agreement"), 11, Theme.FaintBrush);
        agr.TextWrapping = TextWrapping.Wrap; agr.TextAlignment = TextAlignment.Center;
        agr.Margin = new Thickness(0, 12, 0, 0);
        _body.Children.Add(agr);
    }

    /// <summary>
    /// Starts from the selected price and, if the toggle is on, subtracts the smaller of balance
    /// and price. Example: price 10 and balance 3 give 7, and balance 15 gives 0. The final clamp
    /// keeps the result at zero or above.
    /// </summary>
    decimal Payable()
    {
        if (_sel == null) return 0;
        decimal pr = Money.Parse(_sel.Price);
        if (_useBalance && AppCtx.Account != null)
        {
            decimal bal = Money.Parse(AppCtx.Account.Balance);
            decimal ded = bal < pr ? bal : pr;
            pr = pr - ded;
        }
        if (pr < 0) pr = 0;
        return pr;
    }

    FrameworkElement PlanCard(Plan p)
    {
        // Matched by Code, so the card still shows as selected after a rebuild.
        bool sel = _sel != null && _sel.Code == p.Code;
        Border card = new Border
        {
            CornerRadius = new CornerRadius(20),
            Background = sel ? Theme.SoftBrush : Theme.WhiteBrush,
            BorderBrush = sel ? Theme.GoodBrush : Theme.Solid(Theme.FieldBorder),
            BorderThickness = new Thickness(sel ? 2 : 1),
            Padding = new Thickness(16, 15, 16, 15),
            Margin = new Thickness(0, 0, 0, 12),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        // Only unselected cards get the soft shadow; the selected card relies on its border and
        // background.
        if (!sel) card.Effect = Widgets.SoftCard();

        Grid g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        Border check = new Border
        {
            Width = 24, Height = 24, CornerRadius = new CornerRadius(12), VerticalAlignment = VerticalAlignment.Center,
            BorderBrush = sel ? Brushes.Transparent : Theme.Solid(Theme.FieldBorder), BorderThickness = new Thickness(sel ? 0 : 1.6),
            Background = sel ? (Brush)Theme.Grad() : Brushes.Transparent,
        };
        if (sel) check.Child = Icons.Make("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z", 14, Theme.WhiteBrush);
        g.Children.Add(check);

        StackPanel nameCol = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
        StackPanel nameLine = new StackPanel { Orientation = Orientation.Horizontal };
        nameLine.Children.Add(Fonts.Heavy(PlanName(p), 16, Theme.InkBrush));
        // A badge appears when the plan has Badge text or is a trial. Badge text takes priority
        // over the translated trial label.
        if (!string.IsNullOrEmpty(p.Badge) || p.IsTrial)
        {
            Border badge = new Border
            {
                CornerRadius = new CornerRadius(8), Background = Theme.Grad(),
                Padding = new Thickness(7, 2, 7, 2), Margin = new Thickness(8, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center,
            };
            badge.Child = Fonts.Bold(!string.IsNullOrEmpty(p.Badge) ? p.Badge : I18n.Instance.T("plan_trial_badge"), 10, Theme.WhiteBrush);
            nameLine.Children.Add(badge);
        }
        nameCol.Children.Add(nameLine);
        // A TrafficLimit of zero or below shows the "unlimited" text instead of a formatted
        // amount.
        string devTraffic = p.TrafficLimit <= 0 ? I18n.Instance.T("traffic_unlimited") : Money.Traffic(p.TrafficLimit);
        TextBlock dt = Fonts.Regular(I18n.Instance.F("plans_device_traffic_fmt", p.DeviceLimit, devTraffic), 12.5, Theme.MutedBrush);
        dt.Margin = new Thickness(0, 3, 0, 0);
        nameCol.Children.Add(dt);
        Grid.SetColumn(nameCol, 1);
        g.Children.Add(nameCol);

        StackPanel priceCol = new StackPanel { VerticalAlignment = VerticalAlignment.Center, HorizontalAlignment = HorizontalAlignment.Right };
        TextBlock price = Fonts.Heavy(Money.Usdt(p.Price), 21, Theme.InkBrush);
        price.HorizontalAlignment = HorizontalAlignment.Right;
        priceCol.Children.Add(price);
        TextBlock per = Fonts.Regular(Period(p), 11.5, Theme.FaintBrush);
        per.HorizontalAlignment = HorizontalAlignment.Right;
        priceCol.Children.Add(per);
        Grid.SetColumn(priceCol, 2);
        g.Children.Add(priceCol);

        card.Child = g;
        // A click selects this plan and redraws the page. The balance toggle and the chosen
        // channel are kept.
        card.MouseLeftButtonUp += delegate { _sel = p; BuildUi(); };
        return card;
    }

    FrameworkElement FeatureCard(Plan p)
    {
        // Features holds JSON text, and null is treated as an empty array. The method returns null
        // when the value is not a non-empty array, and BuildUi skips a null card.
        Json feats = Json.Parse(p.Features ?? "[]");
        if (feats.Type != Json.Kind.Array || feats.Count == 0) return null;
        Border card = Widgets.Card(20, 16);
        card.Margin = new Thickness(0, 0, 0, 12);
        StackPanel rows = new StackPanel();
        foreach (Json j in feats.Items)
        {
            // Entries for which Str returns empty, such as non-string items, are skipped rather
            // than drawn as blank rows.
            string text = j.Str("");
            if (string.IsNullOrEmpty(text)) continue;
            StackPanel row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 6) };
            Border ck = new Border
            {
                Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Theme.SoftBrush,
                Child = Icons.Make("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z", 13, Theme.GoodBrush), VerticalAlignment = VerticalAlignment.Center,
            };
            row.Children.Add(ck);
            TextBlock t = Fonts.Regular(text, 13.5, Theme.InkBrush);
            t.Margin = new Thickness(10, 0, 0, 0);
            t.VerticalAlignment = VerticalAlignment.Center;
            t.TextWrapping = TextWrapping.Wrap;
            row.Children.Add(t);
            rows.Children.Add(row);
        }
        card.Child = rows;
        return card;
    }

    FrameworkElement BalanceCard(decimal bal)
    {
        Border card = Widgets.Card(18, 16);
        card.Margin = new Thickness(0, 0, 0, 12);
        Grid g = new Grid();
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

        StackPanel left = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
        left.Children.Add(Fonts.Bold(I18n.Instance.T("plans_balance_deduct_title"), 14, Theme.InkBrush));
        TextBlock av = Fonts.Regular(I18n.Instance.F("plans_balance_available_fmt", Money.Usdt(bal)), 12, Theme.MutedBrush);
        av.Margin = new Thickness(0, 3, 0, 0);
        left.Children.Add(av);
        g.Children.Add(left);

        // Flipping the toggle rebuilds the page, which reruns Payable and updates both the payable
        // row and the button text.
        FrameworkElement tog = BuildToggle(_useBalance, delegate { _useBalance = !_useBalance; BuildUi(); });
        tog.VerticalAlignment = VerticalAlignment.Center;
        Grid.SetColumn(tog, 1);
        g.Children.Add(tog);

        card.Child = g;
        return card;
    }

    /// <summary>
    /// Draws only the given on/off state: on shows a gradient track with the knob on the right, off
    /// shows a grey track with the knob on the left. The caller's onTap has to change state and
    /// rebuild for the toggle to appear to move.
    /// </summary>
    FrameworkElement BuildToggle(bool on, Action onTap)
    {
        Border track = new Border
        {
            Width = 46, Height = 28, CornerRadius = new CornerRadius(14),
            Background = on ? (Brush)Theme.Grad() : Theme.Solid(Theme.Disabled),
            Cursor = System.Windows.Input.Cursors.Hand,
        };
        Border knob = new Border
        {
            Width = 22, Height = 22, CornerRadius = new CornerRadius(11), Background = Theme.WhiteBrush,
            HorizontalAlignment = on ? HorizontalAlignment.Right : HorizontalAlignment.Left,
            Margin = new Thickness(3, 0, 3, 0), VerticalAlignment = VerticalAlignment.Center,
        };
        track.Child = knob;
        track.MouseLeftButtonUp += delegate { onTap(); };
        return track;
    }

    FrameworkElement ChannelCard()
    {
        StackPanel col = new StackPanel { Margin = new Thickness(0, 0, 0, 4) };
        col.Children.Add(Widgets.SectionLabel(I18n.Instance.T("pay_channel_title")));
        foreach (PayChannel c in _channels)
        {
            bool active = _selChannel == c.Code;
            Border row = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = active ? Theme.SoftBrush : Theme.WhiteBrush,
                BorderBrush = active ? Theme.GoodBrush : Theme.Solid(Theme.FieldBorder),
                BorderThickness = new Thickness(active ? 1.6 : 1),
                Padding = new Thickness(14, 12, 14, 12),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = System.Windows.Input.Cursors.Hand,
            };
            Grid rg = new Grid();
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            rg.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            // Uses the English name only when the UI is in English and NameEn is not empty;
            // otherwise it uses Name.
            TextBlock nm = Fonts.Semi(I18n.Instance.IsEn && !string.IsNullOrEmpty(c.NameEn) ? c.NameEn : c.Name,
                14, Theme.InkBrush);
            nm.VerticalAlignment = VerticalAlignment.Center;
            rg.Children.Add(nm);
            if (active)
            {
                FrameworkElement mark = Icons.Make("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z", 18, Theme.GoodBrush);
                Grid.SetColumn(mark, 1); rg.Children.Add(mark);
            }
            row.Child = rg;
            // Copied into a local so each row's handler captures its own channel code.
            string code = c.Code;
            row.MouseLeftButtonUp += delegate { _selChannel = code; BuildUi(); };
            col.Children.Add(row);
        }
        return col;
    }

    FrameworkElement PayableRow(decimal payable)
    {
        Grid g = new Grid { Margin = new Thickness(2, 4, 2, 10) };
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
        g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
        TextBlock l = Fonts.Semi(I18n.Instance.T("plans_payable"), 14, Theme.MutedBrush);
        l.VerticalAlignment = VerticalAlignment.Bottom;
        g.Children.Add(l);
        TextBlock v = Fonts.Heavy(Money.Usdt(payable) + " USDT", 22, Theme.InkBrush);
        Grid.SetColumn(v, 1);
        g.Children.Add(v);
        return g;
    }

    FrameworkElement Cta(decimal payable)
    {
        I18n i = I18n.Instance;
        string label;
        // Label order: busy first, then the login prompt, then a label with the chosen plan's name
        // and payable amount, then a generic subscribe label.
        if (_busy) label = i.T("plans_processing");
        else if (!AppCtx.Session.IsLoggedIn()) label = i.T("plans_login_to_buy");
        else if (_sel != null) label = i.F("plan_cta_open", PlanName(_sel), Money.Usdt(payable));
        else label = i.T("plans_cta_subscribe");
        return Widgets.GradButton(label, OnCta, true);
    }

    void OnCta()
    {
        if (_busy) return;
        // A tap while logged out opens the login overlay instead of placing an order.
        if (!AppCtx.Session.IsLoggedIn()) { Main.ShowOverlay(MainWindow.Overlay.Login); return; }
        if (_sel == null) return;
        // _busy is set and the page redrawn before the request, so the label changes and repeated
        // taps return early.
        _busy = true; BuildUi();
        // Balance is requested only when the toggle is on and the balance is above zero; a zero
        // balance sends false even with the toggle on.
        bool useBal = _useBalance && AppCtx.Account != null && Money.Parse(AppCtx.Account.Balance) > 0;
        // The plan code and channel are captured now, so changes made while the request runs do
        // not alter the submitted order.
        string code = _sel.Code;
        string chan = _selChannel;
        Main.Run(delegate
        {
            ApiResult<OrderResult> r = AppCtx.Api.CreateOrder(code, useBal, chan);
            Dispatch.OnUi(delegate
            {
                // _busy is cleared whether the request succeeds or fails. On failure the server
                // message is shown as a toast, or "-" if the message is empty.
                _busy = false;
                if (r.Ok && r.Data != null) Main.OpenPayment(r.Data);
                else Main.ShowToast(string.IsNullOrEmpty(r.Message) ? "-" : r.Message);
                BuildUi();
            });
        });
    }
    string PlanName(Plan p) { return I18n.Instance.IsEn && !string.IsNullOrEmpty(p.NameEn) ? p.NameEn : p.Name; }
    /// <summary>
    /// The thresholds are in hours: 8640 (360 days) or more is a year, 2160 (90 days) is a quarter,
    /// and 720 (30 days) is a month. Anything shorter is shown in whole days with a minimum of 1,
    /// so 168 gives "/7d" and 12 gives "/1d".
    /// </summary>
    string Period(Plan p)
    {
        bool en = I18n.Instance.IsEn;
        int h = p.DurationHours;
        if (h >= 8640) return en ? "/yr" : "/年";
        if (h >= 2160) return en ? "/qtr" : "/季";
        if (h >= 720) return en ? "/mo" : "/月";
        int days = h / 24; if (days < 1) days = 1;
        return en ? "/" + days + "d" : "/" + days + "天";
    }

    /// <summary>
    /// Applies the left, top and bottom margins given and leaves the right margin at 0.
    /// </summary>
    static TextBlock Title(string s, double size, FontWeight w, Brush c, double l, double top, double bottom)
    {
        TextBlock t = Fonts.Text(s, size, w, c);
        t.Margin = new Thickness(l, top, 0, bottom);
        return t;
    }
}
}
