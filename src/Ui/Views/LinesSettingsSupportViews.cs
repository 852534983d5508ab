/*
 * Builds three overlay screens on ViewBase: a searchable line picker, a settings page and a
 * support page, each hosted by MainWindow. ServersView keeps a snapshot of AppCtx.Lines that
 * Reload fills. Every keystroke in its search box rebuilds the row list, and tapping a row selects
 * the line through AppCtx.Vpn, refreshes the main window and hides the overlay. SettingsView and
 * SupportView rebuild their whole content in Refresh from current I18n, DnsManager and
 * AppCtx.AppConfig state, so the pickers call Refresh again after a choice. SupportView.Open hands
 * card URLs to the shell.
 */
using System;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Collections.Generic;
using System.Diagnostics;
using TeldaLio.App;
using TeldaLio.I18nNs;
using TeldaLio.Ui;
using TeldaLio.Model;
using TeldaLio.Vpn;

namespace TeldaLio.Ui.Views
{
    /// <summary>
    /// 线路视图 —— 线路列表，选中后切换并关闭。
    /// </summary>
    public class ServersView : ViewBase
    {
        /// <summary>
        /// Its TextChanged handler, attached in BuildSearch, is what drives filtering. Each change
        /// reruns Rebuild over _all.
        /// </summary>
        private readonly TextBox _search = new TextBox();
        private readonly StackPanel _list = new StackPanel();
        /// <summary>
        /// Stays empty until Reload runs. The constructor never calls Rebuild, so _list has no
        /// children at all until Reload is called or text is typed.
        /// </summary>
        private List<Line> _all = new List<Line>();

        public ServersView(MainWindow main) : base(main)
        {
            // Row 0 holds the header, row 1 the search bar, and the star-sized row 2 takes the
            // remaining height, so only the list scrolls.
            Grid root = new Grid { Margin = new Thickness(24, 20, 24, 0) };
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = GridLength.Auto });
            root.RowDefinitions.Add(new RowDefinition { Height = new GridLength(1, GridUnitType.Star) });

            FrameworkElement header = Widgets.HeaderClose(I18n.Instance.T("select_node"),
                delegate { Main.HideOverlay(); });
            Grid.SetRow(header, 0);
            root.Children.Add(header);

            // 搜索栏
            FrameworkElement search = BuildSearch();
            search.Margin = new Thickness(0, 16, 0, 12);
            Grid.SetRow(search, 1);
            root.Children.Add(search);

            // Horizontal scrolling is disabled so rows stretch to the viewport width. The bottom
            // padding keeps the last card's shadow from being clipped.
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _list,
                Padding = new Thickness(0, 0, 0, 20),
            };
            Grid.SetRow(scroll, 2);
            root.Children.Add(scroll);
            Children.Add(root);
        }

        /// <summary>
        /// Places a placeholder TextBlock in the same grid column as the TextBox, so the hint sits
        /// on top of the input and behaves as a watermark.
        /// </summary>
        private FrameworkElement BuildSearch()
        {
            Border bar = new Border
            {
                Height = 50,
                CornerRadius = new CornerRadius(16),
                Background = Theme.WhiteBrush,
                Effect = Widgets.SoftCard(),
                Padding = new Thickness(14, 0, 14, 0),
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });

            FrameworkElement icon = Icons.Make("M15.5 14h-.79l-.28-.27C15.41 12.59 16 11.11 16 9.5 16 5.91 13.09 3 9.5 3S3 5.91 3 9.5 5.91 16 9.5 16c1.61 0 3.09-.59 4.23-1.57l.27.28v.79l5 4.99L20.49 19l-4.99-5zm-6 0C7.01 14 5 11.99 5 9.5S7.01 5 9.5 5 14 7.01 14 9.5 11.99 14 9.5 14z", 18, Theme.Solid(Theme.SearchHint));
            icon.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(icon);

            _search.BorderThickness = new Thickness(0);
            _search.Background = Brushes.Transparent;
            _search.FontFamily = Fonts.Family;
            _search.FontSize = 14;
            _search.Foreground = Theme.InkBrush;
            _search.VerticalContentAlignment = VerticalAlignment.Center;
            _search.Margin = new Thickness(10, 0, 0, 0);
            _search.CaretBrush = Theme.G1Brush;
            Grid.SetColumn(_search, 1);

            TextBlock hint = Fonts.Regular(I18n.Instance.T("servers_search_hint"), 14, Theme.Solid(Theme.SearchHint));
            hint.VerticalAlignment = VerticalAlignment.Center;
            hint.Margin = new Thickness(10, 0, 0, 0);
            // The hint is added after the TextBox and lies above it, so it must ignore hit testing
            // or clicks on it would never focus the input.
            hint.IsHitTestVisible = false;
            Grid.SetColumn(hint, 1);

            _search.TextChanged += delegate
            {
                // The hint is only visible while the text is empty. Whitespace-only text hides the
                // hint, yet Rebuild trims it to an empty query, so the full list still shows.
                hint.Visibility = string.IsNullOrEmpty(_search.Text) ? Visibility.Visible : Visibility.Collapsed;
                Rebuild();
            };

            g.Children.Add(_search);
            g.Children.Add(hint);
            bar.Child = g;
            return bar;
        }

        /// <summary>
        /// Clears the query before rebuilding. Setting Text fires TextChanged only when the text
        /// actually changes, so the explicit Rebuild guarantees a fresh list when the box was
        /// already empty. When it was not empty, the list is simply built twice.
        /// </summary>
        public void Reload()
        {
            // A null AppCtx.Lines is treated as an empty list, which Rebuild renders as the
            // no_nodes message.
            _all = AppCtx.Lines ?? new List<Line>();
            _search.Text = "";
            Rebuild();
        }

        private void Rebuild()
        {
            _list.Children.Clear();
            // The query is trimmed and lowercased. For example, "  JP " becomes "jp" and matches a
            // line whose CountryCode is "JP".
            string q = (_search.Text ?? "").Trim().ToLowerInvariant();
            Line current = AppCtx.SelectedLine;
            foreach (Line l in _all)
            {
                if (!string.IsNullOrEmpty(q))
                {
                    // Joins name, country name, city and code with spaces and does a substring
                    // test. A query spanning adjacent fields, such as "japan tokyo", therefore
                    // matches CountryName "Japan" followed by CityName "Tokyo". Null fields count
                    // as empty strings.
                    string blob = ((l.Name ?? "") + " " + (l.CountryName ?? "") + " " + (l.CityName ?? "") + " " + (l.CountryCode ?? "")).ToLowerInvariant();
                    if (!blob.Contains(q)) { continue; }
                }
                // Selection is compared by Id, not by reference, so a reloaded Line object with
                // the same Id still shows as selected.
                bool sel = current != null && current.Id == l.Id;
                _list.Children.Add(Row(l, sel));
            }
            // One check covers both an empty line list and a query with no matches.
            if (_list.Children.Count == 0)
            {
                TextBlock empty = Fonts.Regular(I18n.Instance.T("no_nodes"), 13, Theme.FaintBrush);
                empty.HorizontalAlignment = HorizontalAlignment.Center;
                empty.Margin = new Thickness(0, 40, 0, 0);
                _list.Children.Add(empty);
            }
        }

        /// <summary>
        /// A selected row gets a 1.5 border. The right column is chosen in order: the busy label
        /// wins even on a selected row, then the check badge, and otherwise a 1-wide empty border
        /// keeps the auto column filled.
        /// </summary>
        private FrameworkElement Row(Line l, bool selected)
        {
            Border row = new Border
            {
                CornerRadius = new CornerRadius(18),
                Background = Theme.WhiteBrush,
                Margin = new Thickness(0, 0, 0, 10),
                Padding = new Thickness(12, 12, 14, 12),
                Effect = Widgets.SoftCard(),
                Cursor = Cursors.Hand,
                BorderBrush = selected ? Theme.GoodBrush : Brushes.Transparent,
                BorderThickness = new Thickness(selected ? 1.5 : 0),
            };
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            // 旗帜
            Border flag = Flags.Tile(l.CountryCode, 44, 13);
            g.Children.Add(flag);

            StackPanel texts = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            texts.Children.Add(Fonts.Bold(string.IsNullOrEmpty(l.Name) ? "-" : l.Name, 14.5, Theme.InkBrush));
            texts.Children.Add(Fonts.Regular(SubTitle(l), 12, Theme.FaintBrush));
            Grid.SetColumn(texts, 1);
            g.Children.Add(texts);

            FrameworkElement right;
            if (l.IsBusy)
            {
                right = Fonts.Semi(I18n.Instance.T("servers_busy"), 12, Theme.WarnBrush);
            }
            else if (selected)
            {
                Border check = new Border
                {
                    Width = 23,
                    Height = 23,
                    CornerRadius = new CornerRadius(12),
                    Background = Theme.Grad(),
                    Child = Icons.Make("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z", 14, Theme.WhiteBrush),
                };
                right = check;
            }
            else
            {
                right = new Border { Width = 1 };
            }
            right.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(right, 2);
            g.Children.Add(right);

            row.Child = g;
            // Selects the line before RefreshAll, so the other views redraw with the new
            // selection, and only then closes the overlay.
            row.MouseLeftButtonUp += delegate(object s, MouseButtonEventArgs e)
            {
                AppCtx.Vpn.SelectLine(l);
                Main.RefreshAll();
                Main.HideOverlay();
            };
            return row;
        }

        /// <summary>
        /// Example: CountryName "Japan" and CityName "Tokyo" give "Japan · Tokyo". CityName
        /// "Singapore" equal to CountryName "Singapore" gives just "Singapore". Both empty with
        /// CountryCode "sg" gives "SG". All three empty gives "".
        /// </summary>
        private string SubTitle(Line l)
        {
            List<string> parts = new List<string>();
            if (!string.IsNullOrEmpty(l.CountryName)) { parts.Add(l.CountryName); }
            if (!string.IsNullOrEmpty(l.CityName) && l.CityName != l.CountryName) { parts.Add(l.CityName); }
            if (parts.Count == 0 && !string.IsNullOrEmpty(l.CountryCode)) { parts.Add(l.CountryCode.ToUpperInvariant()); }
            return string.Join(" · ", parts);
        }
    }

    /// <summary>
    /// 设置视图 —— 网络代理 / DNS / 语言。
    /// </summary>
    public class SettingsView : ViewBase
    {
        /// <summary>
        /// Cleared and refilled on every Refresh; the constructor only sets up the scroll host.
        /// </summary>
        private readonly StackPanel _body = new StackPanel();

        public SettingsView(MainWindow main) : base(main)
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
        }

        /// <summary>
        /// Rebuilds every element from scratch, so a changed language or DNS choice appears in all
        /// labels. Both pickers call this after a selection.
        /// </summary>
        public override void Refresh()
        {
            I18n i = I18n.Instance;
            _body.Children.Clear();
            _body.Children.Add(Widgets.HeaderBack(i.T("settings"), delegate { Main.HideOverlay(); }));

            // —— 网络代理 ——
            _body.Children.Add(Widgets.SectionLabel(i.T("settings_proxy")));
            Border proxy = Widgets.Card(18, 16);
            StackPanel ps = new StackPanel();
            // The proxy card shows a fixed label from the proxy_mode_global_short key and is not
            // read from any setting.
            TextBlock status = Fonts.Bold(i.T("proxy_mode_global_short"), 14.5, Theme.InkBrush);
            ps.Children.Add(status);
            TextBlock proxyTip = Fonts.Regular(i.T("settings_proxy_tip"), 12.5, Theme.MutedBrush);
            proxyTip.TextWrapping = TextWrapping.Wrap;
            proxyTip.Margin = new Thickness(0, 6, 0, 0);
            ps.Children.Add(proxyTip);
            proxy.Child = ps;
            _body.Children.Add(proxy);

            // —— 通用 ——
            _body.Children.Add(Widgets.SectionLabel(i.T("settings_general")));
            _body.Children.Add(Row(i.T("settings_dns"), DnsName(), delegate { ShowDnsPicker(); }));
            _body.Children.Add(SpacerV(10));
            // Shows the English label when IsEn is true and the Chinese label otherwise, which
            // matches the two choices offered in ShowLangPicker.
            _body.Children.Add(Row(i.T("language"), i.IsEn ? i.T("lang_en") : i.T("lang_zh"), delegate { ShowLangPicker(); }));
        }

        private static FrameworkElement SpacerV(double h)
        {
            return new Border { Height = h };
        }

        /// <summary>
        /// Reads the stored choice on each call. A missing or unknown stored id resolves to the
        /// system option through DnsManager.FromId.
        /// </summary>
        private string DnsName()
        {
            return I18n.Instance.T(DnsManager.Selected().NameKey);
        }

        /// <summary>
        /// The title column stretches while the value and chevron columns size to content. The
        /// click handler is attached to the whole card, so tapping anywhere on it opens the picker.
        /// </summary>
        private FrameworkElement Row(string title, string value, Action onClick)
        {
            Border card = Widgets.Card(16, 0);
            Grid g = new Grid { Margin = new Thickness(16, 15, 16, 15) };
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            TextBlock t = Fonts.Semi(title, 14.5, Theme.InkBrush);
            t.VerticalAlignment = VerticalAlignment.Center;
            g.Children.Add(t);
            TextBlock v = Fonts.Regular(value, 13, Theme.MutedBrush);
            v.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(v, 1);
            g.Children.Add(v);
            FrameworkElement chev = Icons.Make("M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z", 18, Theme.Solid(Theme.Chevron));
            chev.VerticalAlignment = VerticalAlignment.Center;
            chev.Margin = new Thickness(4, 0, 0, 0);
            Grid.SetColumn(chev, 2);
            g.Children.Add(chev);
            card.Child = g;
            Widgets.OnClick(card, onClick);
            return card;
        }

        // —— 选择弹层 ——
        private void ShowDnsPicker()
        {
            I18n i = I18n.Instance;
            StackPanel body = new StackPanel();
            body.Children.Add(Fonts.Heavy(i.T("settings_dns"), 18, Theme.InkBrush));
            TextBlock sub = Fonts.Regular(i.T("dns_picker_desc"), 12.5, Theme.MutedBrush);
            sub.TextWrapping = TextWrapping.Wrap;
            sub.Margin = new Thickness(0, 6, 0, 14);
            body.Children.Add(sub);

            // Read once before the loop. Since the ids in DnsManager.All are distinct, at most one
            // row is marked as current.
            DnsOption cur = DnsManager.Selected();
            foreach (DnsOption o in DnsManager.All)
            {
                // Each delegate captures its own o, because C# 5 and later give a foreach variable
                // a fresh binding per iteration.
                body.Children.Add(Widgets.OptionRow(i.T(o.NameKey), o.Id == cur.Id,
                    delegate
                    {
                        // The choice is persisted first, so the Refresh that follows reads the new
                        // option through DnsName. The toast appears after the sheet has closed.
                        DnsManager.Set(o);
                        Main.CloseSheet();
                        Refresh();
                        Main.ShowToast(i.T("dns_hint"));
                    }));
            }
            Main.ShowBottomSheet(Widgets.SheetContainer(body));
        }

        /// <summary>
        /// Switches I18n to "zh-Hans" or "en", closes the sheet and refreshes only this view so its
        /// text is rebuilt in the new language.
        /// </summary>
        private void ShowLangPicker()
        {
            I18n i = I18n.Instance;
            StackPanel body = new StackPanel();
            body.Children.Add(Fonts.Heavy(i.T("language"), 18, Theme.InkBrush));
            body.Children.Add(SpacerV(12));
            body.Children.Add(Widgets.OptionRow(i.T("lang_zh"), !i.IsEn,
                delegate { I18n.Instance.SetLang("zh-Hans"); Main.CloseSheet(); Refresh(); }));
            body.Children.Add(Widgets.OptionRow(i.T("lang_en"), i.IsEn,
                delegate { I18n.Instance.SetLang("en"); Main.CloseSheet(); Refresh(); }));
            Main.ShowBottomSheet(Widgets.SheetContainer(body));
        }
    }

    /// <summary>
    /// 客服与支持视图 —— 在线客服 / Telegram。
    /// </summary>
    public class SupportView : ViewBase
    {
        private readonly StackPanel _body = new StackPanel();

        public SupportView(MainWindow main) : base(main)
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
        }

        /// <summary>
        /// Reads AppCtx.AppConfig on every call. A null config is treated as having no support
        /// channels, which leaves only the fallback text and the closing tip.
        /// </summary>
        public override void Refresh()
        {
            I18n i = I18n.Instance;
            _body.Children.Clear();
            _body.Children.Add(Widgets.HeaderClose(i.T("support_title"), delegate { Main.HideOverlay(); }));

            TextBlock intro = Fonts.Regular(i.T("support_desc"), 13.5, Theme.MutedBrush);
            intro.TextWrapping = TextWrapping.Wrap;
            intro.Margin = new Thickness(2, 12, 2, 18);
            _body.Children.Add(intro);

            AppConfigData cfg = AppCtx.AppConfig;
            // An empty online URL skips the online card entirely, along with its trailing spacer.
            string online = cfg != null ? cfg.SupportOnlineUrl : "";
            if (!string.IsNullOrEmpty(online))
            {
                string hours = cfg != null ? cfg.SupportHours : "";
                _body.Children.Add(OnlineCard(online, hours));
                _body.Children.Add(Spacer(12));
            }
            // Prefers SupportTelegramUrl and falls back to the SupportTelegram handle. For
            // example, an empty URL with handle "@help" yields "@help", which TelegramCard then
            // turns into a link.
            string tg = cfg != null && !string.IsNullOrEmpty(cfg.SupportTelegramUrl) ? cfg.SupportTelegramUrl : (cfg != null ? cfg.SupportTelegram : "");
            if (!string.IsNullOrEmpty(tg))
            {
                _body.Children.Add(TelegramCard(tg));
                _body.Children.Add(Spacer(12));
            }
            // The fallback text appears only when neither channel produced a card.
            if (string.IsNullOrEmpty(online) && string.IsNullOrEmpty(tg))
            {
                TextBlock fallback = Fonts.Regular(i.T("support_fallback"), 13, Theme.MutedBrush);
                fallback.TextWrapping = TextWrapping.Wrap;
                _body.Children.Add(fallback);
            }

            TextBlock tip = Fonts.Regular(i.T("support_safe_tip"), 12, Theme.FaintBrush);
            tip.TextWrapping = TextWrapping.Wrap;
            tip.TextAlignment = TextAlignment.Center;
            tip.Margin = new Thickness(0, 18, 0, 0);
            _body.Children.Add(tip);
        }

        private static FrameworkElement Spacer(double h)
        {
            return new Border { Height = h };
        }

        /// <summary>
        /// The green dot and status label are always shown and do not depend on the hours. The
        /// hours line is added only when hours is non-empty.
        /// </summary>
        private FrameworkElement OnlineCard(string url, string hours)
        {
            I18n i = I18n.Instance;
            Border card = Widgets.Card(20, 16);
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border iconTile = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(14),
                Background = Theme.SoftBrush,
                Child = Icons.Make("M12 3c-4.97 0-9 4.03-9 9v7c0 1.1.9 2 2 2h2c1.1 0 2-.9 2-2v-4c0-1.1-.9-2-2-2H5v-1c0-3.87 3.13-7 7-7s7 3.13 7 7v1h-2c-1.1 0-2 .9-2 2v4c0 1.1.9 2 2 2h2c1.1 0 2-.9 2-2v-7c0-4.97-4.03-9-9-9z", 20, Theme.GoodBrush),
                VerticalAlignment = VerticalAlignment.Center,
            };
            g.Children.Add(iconTile);

            StackPanel texts = new StackPanel { Margin = new Thickness(12, 0, 0, 0), VerticalAlignment = VerticalAlignment.Center };
            StackPanel titleRow = new StackPanel { Orientation = Orientation.Horizontal };
            titleRow.Children.Add(Fonts.Bold(i.T("support_online"), 15, Theme.InkBrush));
            System.Windows.Shapes.Ellipse dot = new System.Windows.Shapes.Ellipse { Width = 7, Height = 7, Fill = Theme.Solid(Theme.C(0xFF31C56D)), VerticalAlignment = VerticalAlignment.Center, Margin = new Thickness(8, 0, 4, 0) };
            titleRow.Children.Add(dot);
            titleRow.Children.Add(Fonts.Semi(i.T("support_online_status"), 11.5, Theme.Solid(Theme.C(0xFF31C56D))));
            texts.Children.Add(titleRow);
            if (!string.IsNullOrEmpty(hours))
            {
                TextBlock hoursText = Fonts.Regular(i.T("support_hours") + " · " + hours, 12, Theme.FaintBrush);
                hoursText.Margin = new Thickness(0, 3, 0, 0);
                texts.Children.Add(hoursText);
            }
            Grid.SetColumn(texts, 1);
            g.Children.Add(texts);

            FrameworkElement chev = Icons.Make("M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z", 18, Theme.Solid(Theme.Chevron));
            chev.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chev, 2);
            g.Children.Add(chev);
            card.Child = g;
            Widgets.OnClick(card, delegate { Open(url); });
            return card;
        }

        private FrameworkElement TelegramCard(string tg)
        {
            I18n i = I18n.Instance;
            Border card = Widgets.Card(20, 16);
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            Border iconTile = new Border
            {
                Width = 44,
                Height = 44,
                CornerRadius = new CornerRadius(14),
                Background = Theme.Solid(Theme.TelegramBg),
                Child = Icons.Make("M9.78 18.65l.28-4.23 7.68-6.92c.34-.31-.07-.46-.52-.19L7.74 13.3 3.64 12c-.88-.25-.89-.86.2-1.3l15.97-6.16c.73-.33 1.43.18 1.15 1.3l-2.72 12.81c-.19.9-.75 1.12-1.5.7l-4.07-3-1.98 1.93c-.23.23-.42.42-.83.42z", 22, Theme.Solid(Theme.Telegram)),
                VerticalAlignment = VerticalAlignment.Center,
            };
            g.Children.Add(iconTile);

            TextBlock text = Fonts.Bold(i.T("support_telegram"), 15, Theme.InkBrush);
            text.VerticalAlignment = VerticalAlignment.Center;
            text.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(text, 1);
            g.Children.Add(text);

            FrameworkElement chev = Icons.Make("M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z", 18, Theme.Solid(Theme.Chevron));
            chev.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chev, 2);
            g.Children.Add(chev);
            card.Child = g;

            string url = tg.StartsWith("http") ? tg : "https://t.me/" + tg.TrimStart('@');
            Widgets.OnClick(card, delegate { Open(url); });
            return card;
        }

        /// <summary>
        /// Returns early on an empty URL. UseShellExecute = true lets the shell open the URL with
        /// its default handler; without it, .NET Core tries to run the string as an executable. Any
        /// launch exception is discarded, so a failure does nothing visible.
        /// </summary>
        internal static void Open(string url)
        {
            if (string.IsNullOrEmpty(url)) { return; }
            try
            {
                Process.Start(new ProcessStartInfo(url) { UseShellExecute = true });
            }
            catch { }
        }
    }
}
