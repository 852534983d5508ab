/*
 * Builds a scrollable invite screen whose whole content is rebuilt from cached invite data on
 * every refresh. The constructor wraps a single StackPanel in a ScrollViewer and hooks Refresh to
 * language changes. Refresh decides from the login state whether to fetch invite data through
 * Main.Run, then rebuilds at once. A successful fetch stores the data and queues another rebuild
 * through Dispatch.OnUi. Shared state is the cached InviteData plus two flags that track whether a
 * fetch was started and the login state seen last time. The card builders read that cache and pick
 * between a member layout and a guest layout.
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

namespace TeldaLio.Ui.Views
{
    public class InviteView : ViewBase
    {
        /// <summary>
        /// Last successful API result, null until a fetch succeeds. Nothing here clears it, so
        /// after logout it still feeds RulesRow and the bonus check.
        /// </summary>
        private InviteData _data;
        /// <summary>
        /// True once a fetch has been started, whether or not it succeeded; nothing resets it to
        /// false.
        /// </summary>
        private bool _loaded;
        /// <summary>
        /// Login state seen by the previous Refresh, used to detect a logged-out to logged-in
        /// transition.
        /// </summary>
        private bool _lastLoggedIn;
        private readonly StackPanel _body = new StackPanel();

        public InviteView(MainWindow main)
            : base(main)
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
            // All visible strings are read from I18n while the body is built, so rebuilding
            // through Refresh is enough to switch language.
            I18n.Instance.LangChanged += Refresh;
        }

        public override void Refresh()
        {
            bool logged = AppCtx.Session.IsLoggedIn();
            // Fetches only while logged in. On the first logged-in refresh, _loaded is false, so
            // it loads. Later logged-in refreshes skip the load. After logout and login again,
            // _lastLoggedIn is false but logged is true, so it loads again.
            if (logged && (!_loaded || _lastLoggedIn != logged))
            {
                Load();
            }
            _lastLoggedIn = logged;
            // Builds right away with whatever _data holds. If a fetch was started, a second build
            // follows when it succeeds.
            BuildUi();
        }

        private void Load()
        {
            // Set before the fetch runs, so repeated Refresh calls do not start duplicate
            // requests. A failed fetch is not retried until the login state flips.
            _loaded = true;
            Main.Run(delegate
            {
                ApiResult<InviteData> r = AppCtx.Api.GetInvite();
                // On failure or null data, the old _data and the current UI stay as they are.
                if (r.Ok && r.Data != null)
                {
                    _data = r.Data;
                    // The rebuild touches _body, so it is queued through Dispatch.OnUi instead of
                    // being run inside the Main.Run delegate.
                    Dispatch.OnUi(BuildUi);
                }
            });
        }

        private void BuildUi()
        {
            I18n S = I18n.Instance;
            // Every build discards all previous elements, so handlers and texts always reflect the
            // current _data and language.
            _body.Children.Clear();
            _body.Children.Add(Fonts.Heavy(S.T("invite_title"), 21, Theme.InkBrush));
            _body.Children.Add(SpacerV(16));

            bool logged = AppCtx.Session.IsLoggedIn();
            // The member cards need both a session and fetched data. A logged-in user whose fetch
            // has not finished yet sees the guest card.
            if (logged && _data != null)
            {
                _body.Children.Add(StatsCard(_data));
                _body.Children.Add(SpacerV(12));
                _body.Children.Add(CodeCard(_data));
            }
            else
            {
                _body.Children.Add(GuestCard());
            }

            _body.Children.Add(SpacerV(6));
            _body.Children.Add(RulesRow());

            // Depends only on _data, not on login, so a cached rate above zero still shows the
            // bonus card to a guest after logout.
            if (_data != null && Money.Parse(_data.InviteeBonusRate) > 0)
            {
                _body.Children.Add(SpacerV(12));
                _body.Children.Add(BonusCard());
            }

            if (logged && _data != null)
            {
                if (_data.Records.Count > 0)
                {
                    _body.Children.Add(Widgets.SectionLabel(S.T("invite_records")));
                    List<FrameworkElement> recs = new List<FrameworkElement>();
                    int idx = 0;
                    foreach (InviteRecord rec in _data.Records)
                    {
                        // Paid records get the good brush and a "+" prefix. Unpaid ones show the
                        // reward with no sign in the faint brush.
                        recs.Add(RecordRow(rec.Name, rec.Date,
                            rec.Paid ? Theme.GoodBrush : Theme.FaintBrush,
                            (rec.Paid ? "+" : "") + rec.Reward));
                        // Pre-increment caps the list. After the third record idx becomes 3 and
                        // the loop stops, so at most three rows appear.
                        if (++idx >= 3) break;
                    }
                    _body.Children.Add(Widgets.GroupCard(recs, 18));
                }

                if (_data.BalanceLogs.Count > 0)
                {
                    _body.Children.Add(Widgets.SectionLabel(S.T("invite_balance_logs")));
                    List<FrameworkElement> logs = new List<FrameworkElement>();
                    int idx = 0;
                    foreach (BalanceLog l in _data.BalanceLogs)
                    {
                        // Income entries show "+" in the good brush and others show "-" in the bad
                        // brush. The amount itself is formatted by Money.Usdt.
                        logs.Add(RecordRow(l.Title, l.Date,
                            l.Income ? Theme.GoodBrush : Theme.BadBrush,
                            (l.Income ? "+" : "-") + Money.Usdt(l.Amount)));
                        // Same cap pattern as the records, limited to five rows.
                        if (++idx >= 5) break;
                    }
                    _body.Children.Add(Widgets.GroupCard(logs, 18));
                }
            }
        }

        private static FrameworkElement SpacerV(double h)
        {
            // An empty Border with only a height serves as a vertical gap.
            return new Border { Height = h };
        }

        private FrameworkElement StatsCard(InviteData d)
        {
            I18n S = I18n.Instance;
            Border card = new Border
            {
                CornerRadius = new CornerRadius(24),
                Background = Theme.Grad(),
                Padding = new Thickness(20),
                Effect = Widgets.SoftGrad()
            };
            StackPanel col = new StackPanel();
            col.Children.Add(Fonts.Bold(S.F("invite_summary_fmt", d.InviteCount, d.PaidCount), 14, Theme.WhiteBrush));
            col.Children.Add(SpacerV(16));
            // Star, auto and star columns give the two stats equal widths on either side of the
            // thin divider in the middle column.
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            // Column 0 is the total, column 2 is the balance, and column 1 is left for the
            // divider.
            g.Children.Add(StatCol(S.T("invite_total_label"), Money.Fmt(d.TotalHours) + " " + S.T("invite_hours_unit"), 0));
            Border div = new Border
            {
                Width = 1,
                Background = Theme.Solid(Theme.C(0x33FFFFFF))
            };
            div.Margin = new Thickness(12, 2, 12, 2);
            Grid.SetColumn(div, 1);
            g.Children.Add(div);
            g.Children.Add(StatCol(S.T("invite_balance_label"), Money.Usdt(d.Balance), 2));
            col.Children.Add(g);
            card.Child = col;
            return card;
        }

        /// <summary>
        /// Sets the Grid column on the returned panel, so the caller must add it to a grid that
        /// defines that column.
        /// </summary>
        private FrameworkElement StatCol(string label, string value, int col)
        {
            StackPanel s = new StackPanel();
            s.Children.Add(Fonts.Regular(label, 11.5, Theme.Solid(Theme.C(0xCCFFFFFF))));
            TextBlock v = Fonts.Heavy(value, 20, Theme.WhiteBrush);
            v.Margin = new Thickness(0, 4, 0, 0);
            s.Children.Add(v);
            Grid.SetColumn(s, col);
            return s;
        }

        private FrameworkElement CodeCard(InviteData d)
        {
            I18n S = I18n.Instance;
            Border card = Widgets.Card(22, 18);
            StackPanel col = new StackPanel();
            col.Children.Add(Fonts.Regular(S.T("invite_my_code"), 12, Theme.FaintBrush));
            Grid row = new Grid { Margin = new Thickness(0, 6, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock code = Fonts.Heavy(d.InviteCode, 24, Theme.InkBrush);
            code.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(code);
            // The click handler captures d and S from this build, so it copies the invite code
            // that was current when the card was created.
            Border copy = Widgets.CircleButton(
                Icons.Make("M16 1H4c-1.1 0-2 .9-2 2v14h2V3h12V1zm3 4H8c-1.1 0-2 .9-2 2v14c0 1.1.9 2 2 2h11c1.1 0 2-.9 2-2V7c0-1.1-.9-2-2-2zm0 16H8V7h11v14z", 16, Theme.GoodBrush),
                38,
                Theme.SoftBrush,
                delegate { CopyText(d.InviteCode, S.T("toast_invite_copied")); });
            copy.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(copy, 1);
            row.Children.Add(copy);
            col.Children.Add(row);
            col.Children.Add(SpacerV(14));
            // The share button copies a link built from the invite code rather than the bare code.
            col.Children.Add(Widgets.GradButton(S.T("invite_share_link"), delegate { ShareLink(d.InviteCode); }, true));
            card.Child = col;
            return card;
        }

        private FrameworkElement GuestCard()
        {
            I18n S = I18n.Instance;
            Border card = new Border
            {
                CornerRadius = new CornerRadius(24),
                Background = Theme.Grad(),
                Padding = new Thickness(20),
                Effect = Widgets.SoftGrad()
            };
            StackPanel col = new StackPanel();
            col.Children.Add(Fonts.Heavy(S.T("invite_guest_title"), 18, Theme.WhiteBrush));
            TextBlock sub = Fonts.Regular(S.T("invite_guest_sub"), 13, Theme.Solid(Theme.C(0xCCFFFFFF)));
            sub.Margin = new Thickness(0, 6, 0, 14);
            sub.TextWrapping = TextWrapping.Wrap;
            col.Children.Add(sub);
            Border btn = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Theme.WhiteBrush,
                Padding = new Thickness(0, 12, 0, 12),
                HorizontalAlignment = HorizontalAlignment.Left,
                Cursor = System.Windows.Input.Cursors.Hand
            };
            TextBlock bt = Fonts.Bold(S.T("invite_guest_btn"), 14, Theme.GoodBrush);
            bt.Margin = new Thickness(22, 0, 22, 0);
            btn.Child = bt;
            // Opens the login overlay. This view only switches to member content on a later
            // Refresh that sees the session.
            btn.MouseLeftButtonUp += delegate { Main.ShowOverlay(MainWindow.Overlay.Login); };
            col.Children.Add(btn);
            card.Child = col;
            return card;
        }

        private FrameworkElement RulesRow()
        {
            I18n S = I18n.Instance;
            // Without data both rule values fall back to "0", so guests still see the rules
            // layout.
            string hours = _data != null ? Money.Fmt(_data.SignupHours) : "0";
            string pay = _data != null ? Money.Fmt(_data.PayRate) : "0";
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            FrameworkElement sign = RuleCard(S.T("invite_friend_signup"), hours, S.T("invite_hours_unit"),
                S.T("invite_signup_desc_fmt").Replace("%1$d", hours));
            Grid.SetColumn(sign, 0);
            g.Children.Add(sign);
            Border gap = new Border { Width = 12 };
            Grid.SetColumn(gap, 1);
            g.Children.Add(gap);
            // The pay rate is shown as a percentage with a literal "%" unit.
            FrameworkElement rate = RuleCard(S.T("invite_friend_firstpay"), pay, "%", S.T("invite_firstpay_desc"));
            Grid.SetColumn(rate, 2);
            g.Children.Add(rate);
            return g;
        }

        private FrameworkElement RuleCard(string title, string big, string unit, string desc)
        {
            Border card = Widgets.Card(18, 16);
            StackPanel col = new StackPanel();
            col.Children.Add(Fonts.Semi(title, 12.5, Theme.MutedBrush));
            StackPanel num = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 6, 0, 0) };
            num.Children.Add(Fonts.Heavy(big, 28, Theme.GoodBrush));
            TextBlock unitT = Fonts.Bold(unit, 13, Theme.GoodBrush);
            unitT.VerticalAlignment = VerticalAlignment.Bottom;
            unitT.Margin = new Thickness(3, 0, 0, 4);
            num.Children.Add(unitT);
            col.Children.Add(num);
            TextBlock dt = Fonts.Regular(desc, 11.5, Theme.FaintBrush);
            dt.TextWrapping = TextWrapping.Wrap;
            dt.Margin = new Thickness(0, 4, 0, 0);
            col.Children.Add(dt);
            card.Child = col;
            return card;
        }

        private FrameworkElement BonusCard()
        {
            I18n S = I18n.Instance;
            // Dereferences _data without a check. It is only called after the null check in
            // BuildUi.
            string rate = Money.Fmt(_data.InviteeBonusRate);
            Border card = Widgets.Card(20, 16);
            StackPanel col = new StackPanel();
            col.Children.Add(Fonts.Bold(S.T("invite_bonus_title"), 14, Theme.InkBrush));
            // First inserts the rate, then turns any "%%" into a single "%". A template ending in
            // "%1$d%%" with rate "10" becomes "10%".
            TextBlock dt = Fonts.Regular(S.T("invite_bonus_desc_fmt").Replace("%1$d", rate).Replace("%%", "%"),
                12.5, Theme.MutedBrush);
            dt.TextWrapping = TextWrapping.Wrap;
            dt.Margin = new Thickness(0, 6, 0, 0);
            col.Children.Add(dt);
            card.Child = col;
            return card;
        }

        private FrameworkElement RecordRow(string title, string date, Brush amtColor, string amt)
        {
            Grid row = new Grid { Margin = new Thickness(17, 15, 17, 15) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            StackPanel col = new StackPanel { VerticalAlignment = VerticalAlignment.Center };
            // A null or empty title is shown as "-" so the row never collapses. The date is shown
            // as given.
            col.Children.Add(Fonts.Bold(string.IsNullOrEmpty(title) ? "-" : title, 14, Theme.InkBrush));
            TextBlock dt = Fonts.Regular(date, 11.5, Theme.FaintBrush);
            dt.Margin = new Thickness(0, 3, 0, 0);
            col.Children.Add(dt);
            row.Children.Add(col);
            TextBlock at = Fonts.Heavy(amt, 14, amtColor);
            at.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(at, 1);
            row.Children.Add(at);
            return row;
        }

        private void CopyText(string s, string toast)
        {
            try
            {
                // A null string is copied as empty. Any clipboard exception is swallowed, and in
                // that case no toast appears.
                Clipboard.SetText(s ?? "");
                Main.ShowToast(toast);
            }
            catch { }
        }

        private void ShareLink(string code)
        {
            // Uses the configured website URL when present and non-empty, otherwise a fixed
            // default base.
            string baseUrl = AppCtx.AppConfig != null && !string.IsNullOrEmpty(AppCtx.AppConfig.WebsiteUrl)
                ? AppCtx.AppConfig.WebsiteUrl : "https://invite.example";
            // The separator depends on whether the base already has a query. A base without "?"
            // gets "?ref=" plus the code, and one with "?" gets "&ref=". The code is appended as
            // is.
            string link = baseUrl + (baseUrl.Contains("?") ? "&" : "?") + "ref=" + code;
            CopyText(link, I18n.Instance.T("toast_invite_link_copied"));
        }
    }
}
