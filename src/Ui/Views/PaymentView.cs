/*
 * Shows a payment overlay for one order: the amount card, then a receiving address with a copy
 * button and/or a payment link. Bind must be called to show an order. It stops any earlier
 * polling, rebuilds the panel, and starts a 4-second DispatcherTimer when the order has a number.
 * Each tick runs Ask, which sends at most one GetOrder request at a time and drops replies for an
 * order that is no longer bound. When the order reaches status 1, the overlay closes and the
 * account and lines are reloaded.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TeldaLio.App;
using TeldaLio.I18nNs;
using TeldaLio.Model;
using TeldaLio.Net;

namespace TeldaLio.Ui.Views
{
    /// <summary>
    /// 支付浮层 —— 金额、收款地址或支付链接，并轮询订单直到已支付。
    /// </summary>
    public class PaymentView : ViewBase
    {
        private readonly StackPanel _body = new StackPanel();
        /// <summary>
        /// A DispatcherTimer raises Tick on the dispatcher thread, so Ask reads and sets the fields
        /// below without locking.
        /// </summary>
        private readonly DispatcherTimer _poll = new DispatcherTimer { Interval = TimeSpan.FromSeconds(4) };
        /// <summary>
        /// The order currently shown. Replies are compared with it by reference to tell whether
        /// they are stale.
        /// </summary>
        private OrderResult _order;
        /// <summary>
        /// True from sending a GetOrder request until its reply is handled on the UI thread.
        /// </summary>
        private bool _asking;

        public PaymentView(MainWindow main) : base(main)
        {
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _body,
                Background = Theme.BgBrush,
            };
            _body.Margin = new Thickness(24, 20, 24, 24);
            Children.Add(scroll);
            _poll.Tick += delegate { Ask(); };
            // The overlay host drops the view when the panel closes; asking stops with it. A view
            // that is only re-added keeps its parent and goes on.
            Unloaded += delegate { if (Parent == null) _poll.Stop(); };
        }

        /// <summary>
        /// Shows the order and starts asking the server whether it has been paid; a null order
        /// shows the header alone.
        /// </summary>
        public void Bind(OrderResult order)
        {
            // Stopping first ends polling for the previous order; that order's in-flight reply
            // then fails the reference check in Ask.
            _poll.Stop();
            _order = order;
            BuildUi();
            // Polling starts only when there is an order number to ask about. An order without one
            // is still drawn but never polled.
            if (order != null && !string.IsNullOrEmpty(order.OrderNo)) _poll.Start();
        }

        private void Ask()
        {
            // One request at a time; a slow reply is not overtaken by the next tick.
            if (_asking || _order == null) return;
            _asking = true;
            // The order asked about is captured here, so the reply can be matched to it later.
            OrderResult order = _order;
            Main.Run(delegate
            {
                ApiResult<OrderItem> r = AppCtx.Api.GetOrder(order.OrderNo);
                Dispatch.OnUi(delegate
                {
                    // Cleared before the stale check, so the next tick can ask again even when
                    // this reply is dropped.
                    _asking = false;
                    // A reply for an order that is no longer bound is dropped.
                    if (order != _order || !_poll.IsEnabled) return;
                    // Only status 1 ends polling. Failed requests and any other status do nothing,
                    // and the next tick asks again.
                    if (r.Ok && r.Data != null && r.Data.Status == 1)
                    {
                        _poll.Stop();
                        Main.ShowToast(I18n.Instance.T("pay_success"));
                        Main.HideOverlay();
                        // Reloading the account after payment refreshes its data, such as VIP
                        // state, without further user action.
                        Main.LoadAccountAndLines();
                    }
                });
            });
        }

        private void BuildUi()
        {
            I18n i = I18n.Instance;
            _body.Children.Clear();
            _body.Children.Add(Widgets.HeaderClose(i.T("pay_title"), Main.HideOverlay));
            OrderResult o = _order;
            // With no order, only the header with its close button is shown.
            if (o == null) return;
            _body.Children.Add(SpacerV(18));
            _body.Children.Add(AmountCard(o));

            // The address card and the link button are independent, so an order can show both,
            // either or neither.
            if (!string.IsNullOrEmpty(o.PayAddress))
            {
                _body.Children.Add(SpacerV(12));
                Border card = Widgets.Card(20, 16);
                StackPanel col = new StackPanel();
                col.Children.Add(Fonts.Semi(i.F("pay_address_label_fmt", o.CoinType, o.Network), 12, Theme.MutedBrush));
                TextBlock addr = Fonts.Bold(o.PayAddress, 14, Theme.InkBrush);
                addr.TextWrapping = TextWrapping.Wrap;
                addr.Margin = new Thickness(0, 8, 0, 14);
                col.Children.Add(addr);
                // The address is copied into a local, so the copy button copies the address of
                // this build.
                string address = o.PayAddress;
                col.Children.Add(Widgets.GradButton(i.T("pay_copy_address"), delegate { CopyText(address); }, true));
                card.Child = col;
                _body.Children.Add(card);
                _body.Children.Add(Hint(i.T("pay_notice")));
            }

            if (!string.IsNullOrEmpty(o.PayUrl))
            {
                _body.Children.Add(Hint(i.T("pay_redirect_hint")));
                string url = o.PayUrl;
                Border open = Widgets.GradButton(i.T("pay_open_link"), delegate { SupportView.Open(url); }, true);
                open.Margin = new Thickness(0, 12, 0, 0);
                _body.Children.Add(open);
            }

            // The waiting line is shown for every bound order, whether or not polling runs.
            TextBlock waiting = Fonts.Semi(i.T("pay_waiting"), 13, Theme.WarnBrush);
            waiting.HorizontalAlignment = HorizontalAlignment.Center;
            waiting.Margin = new Thickness(0, 18, 0, 0);
            _body.Children.Add(waiting);
        }

        private FrameworkElement AmountCard(OrderResult o)
        {
            I18n i = I18n.Instance;
            Border card = Widgets.Card(22, 18);
            StackPanel col = new StackPanel();
            col.Children.Add(Fonts.Regular(i.T("pay_amount"), 12, Theme.FaintBrush));
            TextBlock amt = Fonts.Heavy(i.F("common_usdt_amount_fmt", Money.Fmt(o.PayAmount)), 26, Theme.InkBrush);
            amt.Margin = new Thickness(0, 4, 0, 0);
            col.Children.Add(amt);
            if (!string.IsNullOrEmpty(o.FiatAmount))
            {
                // CNY gets a translated label; any other currency shows its code, as in "USD ·
                // 12.50 USD".
                string label = o.Currency == "CNY" ? i.T("pay_cny_realtime") : o.Currency;
                TextBlock fiat = Fonts.Regular(label + " · " + o.FiatAmount + " " + o.Currency, 12.5, Theme.MutedBrush);
                fiat.Margin = new Thickness(0, 6, 0, 0);
                col.Children.Add(fiat);
            }
            card.Child = col;
            return card;
        }

        private static FrameworkElement SpacerV(double h)
        {
            return new Border { Height = h };
        }

        private static TextBlock Hint(string text)
        {
            TextBlock t = Fonts.Regular(text, 12.5, Theme.MutedBrush);
            t.TextWrapping = TextWrapping.Wrap;
            t.Margin = new Thickness(2, 12, 2, 0);
            return t;
        }

        private void CopyText(string s)
        {
            try
            {
                // A null string is copied as empty text. If the clipboard write throws, the
                // exception is swallowed and no toast appears.
                Clipboard.SetText(s ?? "");
                Main.ShowToast(I18n.Instance.T("copied"));
            }
            catch { }
        }
    }
}
