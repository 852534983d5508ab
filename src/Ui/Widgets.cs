/*
 * Factory helpers that build reusable WPF pieces in code: drop shadows, cards, buttons, headers,
 * section labels, a bottom-sheet frame and list rows. Each call returns a new element whose colors
 * come from Theme, whose text comes from Fonts and whose icons come from Icons. Several builders
 * call the shadow and card helpers, and IconRow routes its click through OnClick. Clickable pieces
 * run their callback on left-button release. Most of them mark both the press and the release as
 * handled, so enclosing elements' handlers for those events do not run.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Media.Effects;

namespace TeldaLio.Ui
{
    /// <summary>可复用片段</summary>
    public static class Widgets
    {
        // 阴影工厂
        public static DropShadowEffect Shadow(double blur, Color color, double opacity = 1.0, double dy = 6) =>
            new() { BlurRadius = blur, Color = color, ShadowDepth = dy, Direction = 270, Opacity = opacity };

        public static DropShadowEffect SoftCard() =>
            new() { BlurRadius = 16, Color = Color.FromRgb(42, 58, 85), Opacity = 0.10, ShadowDepth = 2, Direction = 270 };

        public static DropShadowEffect SoftGrad() =>
            new() { BlurRadius = 22, Color = Theme.G1, Opacity = 0.28, ShadowDepth = 4, Direction = 270 };

        // ---------- Cards ----------
        public static Border Card(double radius = 22, double pad = 16)
        {
            return new Border
            {
                Background = Theme.CardBrush,
                CornerRadius = new CornerRadius(radius),
                Padding = new Thickness(pad),
                Effect = SoftCard()
            };
        }

        /// <summary>
        /// A zero-padding card with a Divider between consecutive rows only, never before the first
        /// or after the last. One row gives no divider, and no rows gives an empty card. Zero
        /// padding lets the dividers run edge to edge.
        /// </summary>
        public static Border GroupCard(IEnumerable<FrameworkElement> rows, double radius = 18)
        {
            var card = Card(radius, 0);
            var stack = new StackPanel();
            bool first = true;
            foreach (var r in rows)
            {
                if (!first) stack.Children.Add(Divider());
                first = false;
                stack.Children.Add(r);
            }
            card.Child = stack;
            return card;
        }

        public static Border CardNoPad(double radius = 22) => Card(radius, 0);

        public static Border Divider() =>
            new() { Height = 1, Background = Theme.Solid(Theme.DividerInCard) };

        // ---------- Buttons ----------
        public static Border CircleButton(FrameworkElement icon, double d, Brush? bg, Action? onClick)
        {
            // A corner radius of half of d rounds the square into a circle.
            var b = new Border
            {
                Width = d,
                Height = d,
                CornerRadius = new CornerRadius(d / 2),
                Background = bg ?? Brushes.Transparent,
                Child = icon,
                Cursor = Cursors.Hand
            };
            // Child is assigned above even when icon is null; only the centering is skipped.
            if (icon is not null)
            {
                icon.HorizontalAlignment = HorizontalAlignment.Center;
                icon.VerticalAlignment = VerticalAlignment.Center;
            }
            // The press is handled even when onClick is null, so ancestors never see it.
            b.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
            if (onClick != null)
                b.MouseLeftButtonUp += (_, e) => { onClick(); e.Handled = true; };
            return b;
        }

        /// <summary>
        /// A 54-px-tall gradient button. When enabled is false it gets a flat faint background, an
        /// arrow cursor and no click handler, but the press is still swallowed.
        /// </summary>
        public static Border GradButton(string text, Action? onClick, bool enabled = true)
        {
            var label = Fonts.Bold(text, 16, Theme.WhiteBrush);
            label.HorizontalAlignment = HorizontalAlignment.Center;
            label.VerticalAlignment = VerticalAlignment.Center;

            var b = new Border
            {
                Height = 54,
                CornerRadius = new CornerRadius(16),
                Child = label,
                Cursor = enabled ? Cursors.Hand : Cursors.Arrow
            };
            b.MouseLeftButtonDown += (_, e) => { e.Handled = true; };

            if (enabled)
            {
                b.Background = Theme.Grad();
                b.Effect = Shadow(18, Theme.Glow, 0.8, 8);
                if (onClick != null)
                    b.MouseLeftButtonUp += (_, e) => { onClick(); e.Handled = true; };
            }
            else
            {
                b.Background = Theme.Solid(Theme.Faint);
            }
            return b;
        }

        /// <summary>
        /// Adds click behavior to any element and returns that same element for chaining. Only
        /// FrameworkElement exposes Cursor, so other UIElements get the handlers without the hand
        /// cursor.
        /// </summary>
        public static T OnClick<T>(T el, Action? onClick)
            where T : UIElement
        {
            if (el is FrameworkElement fe) fe.Cursor = Cursors.Hand;
            el.MouseLeftButtonDown += (_, e) => { e.Handled = true; };
            if (onClick != null)
                el.MouseLeftButtonUp += (_, e) => { onClick(); e.Handled = true; };
            return el;
        }

        // hover 效果
        public static void Hover(Border b, Brush hover, Brush normal)
        {
            b.MouseEnter += (_, _) => b.Background = hover;
            b.MouseLeave += (_, _) => b.Background = normal;
        }

        // ---------- Header ----------
        public static FrameworkElement HeaderClose(string title, Action onClose)
        {
            // A star column for the title and an auto column for the close button, which keeps the
            // button pinned at the right edge.
            var row = new Grid { Margin = new Thickness(0, 2, 0, 0) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var t = Fonts.Heavy(title, 21, Theme.InkBrush);
            t.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(t);

            var close = CircleButton(
                Icons.Make(
                    "M19 6.41L17.59 5 12 10.59 6.41 5 5 6.41 10.59 12 5 17.59 6.41 19 12 13.41 17.59 19 19 17.59 13.41 12z",
                    15, Theme.MutedBrush),
                36, Theme.WhiteBrush, onClose);
            close.Effect = Shadow(8, Theme.CardShadow, 0.8, 3);
            close.HorizontalAlignment = HorizontalAlignment.Right;
            Grid.SetColumn(close, 1);
            row.Children.Add(close);

            return row;
        }

        public static FrameworkElement HeaderBack(string title, Action onBack)
        {
            // A horizontal stack with the back button first and the title 12 px to its right.
            var row = new StackPanel { Orientation = Orientation.Horizontal, Margin = new Thickness(0, 2, 0, 0) };
            var back = CircleButton(
                Icons.Make("M15.41 7.41L14 6l-6 6 6 6 1.41-1.41L10.83 12z", 20, Theme.InkBrush),
                36, Theme.WhiteBrush, onBack);
            back.Effect = Shadow(8, Theme.CardShadow, 0.8, 3);
            back.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(back);

            var t = Fonts.Heavy(title, 21, Theme.InkBrush);
            t.VerticalAlignment = VerticalAlignment.Center;
            t.Margin = new Thickness(12, 0, 0, 0);
            row.Children.Add(t);

            return row;
        }

        // ---------- 分组标题 ----------
        public static FrameworkElement SectionLabel(string text)
        {
            // Upper-cases with invariant culture, so the result does not depend on the current
            // culture.
            var t = Fonts.Bold(text.ToUpperInvariant(), 11.5, Theme.FaintBrush);
            t.Margin = new Thickness(4, 24, 0, 10);
            return t;
        }

        // ---------- 底部抽屉 ----------
        public static Border SheetContainer(FrameworkElement inner)
        {
            // Only the top corners are rounded. A 40×5 drag bar sits 14 px above the supplied
            // content.
            var sheet = new Border
            {
                Background = Theme.WhiteBrush,
                CornerRadius = new CornerRadius(28, 28, 0, 0),
                Padding = new Thickness(24, 12, 24, 28)
            };
            var col = new StackPanel();
            var handle = new Border
            {
                Width = 40,
                Height = 5,
                CornerRadius = new CornerRadius(3),
                Background = Theme.Solid(Theme.DragHandle),
                HorizontalAlignment = HorizontalAlignment.Center,
                Margin = new Thickness(0, 0, 0, 14)
            };
            col.Children.Add(handle);
            col.Children.Add(inner);
            sheet.Child = col;
            return sheet;
        }

        // ---------- Option row ----------
        public static Border OptionRow(string title, bool selected, Action onClick)
        {
            var row = new Border
            {
                CornerRadius = new CornerRadius(16),
                Background = selected ? Theme.SoftBrush : Theme.WhiteBrush,
                BorderBrush = selected ? Theme.GoodBrush : Theme.Solid(Theme.FieldBorder),
                BorderThickness = new Thickness(selected ? 1.6 : 1),
                Padding = new Thickness(16, 14, 16, 14),
                Margin = new Thickness(0, 0, 0, 10),
                Cursor = Cursors.Hand
            };

            var grid = new Grid();
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            grid.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var txt = Fonts.Semi(title, 14.5, Theme.InkBrush);
            txt.VerticalAlignment = VerticalAlignment.Center;
            grid.Children.Add(txt);

            if (selected)
            {
                var dot = new Border
                {
                    Width = 22,
                    Height = 22,
                    CornerRadius = new CornerRadius(11),
                    Background = Theme.Grad(),
                    Child = Icons.Make("M9 16.17L4.83 12l-1.42 1.41L9 19 21 7l-1.41-1.41z", 13, Theme.WhiteBrush)
                };
                Grid.SetColumn(dot, 1);
                grid.Children.Add(dot);
            }

            row.Child = grid;
            // Unlike OnClick, this handler does not mark the event handled, so the release still
            // bubbles to ancestors.
            row.MouseLeftButtonUp += (_, _) => onClick?.Invoke();
            return row;
        }

        // ---------- Section header + more ----------
        public static FrameworkElement SectionHeaderMore(string title, string moreText, Action onMore)
        {
            // Uses the same margins and label style as SectionLabel, plus a right-aligned link
            // that runs onMore on release.
            var row = new Grid { Margin = new Thickness(4, 24, 2, 10) };
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var t = Fonts.Bold(title.ToUpperInvariant(), 11.5, Theme.FaintBrush);
            t.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(t);

            var more = Fonts.Semi(moreText, 12, Theme.GoodBrush);
            more.VerticalAlignment = VerticalAlignment.Center;
            more.Cursor = Cursors.Hand;
            // This handler leaves the release unhandled, so it keeps bubbling.
            more.MouseLeftButtonUp += (_, _) => onMore?.Invoke();
            Grid.SetColumn(more, 1);
            row.Children.Add(more);

            return row;
        }

        // ---------- Icon row ----------
        public static Border IconRow(string iconData, string title, Action onClick)
        {
            // The card has no padding; the grid's margin supplies the inset instead, so the whole
            // card stays the click target.
            var card = Card(16, 0);
            var row = new Grid { Margin = new Thickness(16, 15, 16, 15) };
            // The three columns hold the icon, the title (which fills the remaining width) and the
            // chevron at the right edge.
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            row.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });

            var ic = Icons.Make(iconData, 20, Theme.GoodBrush);
            ic.VerticalAlignment = VerticalAlignment.Center;
            row.Children.Add(ic);

            var txt = Fonts.Semi(title, 14.5, Theme.InkBrush);
            txt.VerticalAlignment = VerticalAlignment.Center;
            txt.Margin = new Thickness(12, 0, 0, 0);
            Grid.SetColumn(txt, 1);
            row.Children.Add(txt);

            var chev = Icons.Make("M10 6L8.59 7.41 13.17 12l-4.58 4.59L10 18l6-6z", 18,
                                  Theme.Solid(Theme.Chevron));
            chev.VerticalAlignment = VerticalAlignment.Center;
            Grid.SetColumn(chev, 2);
            row.Children.Add(chev);

            card.Child = row;

            // OnClick supplies the hand cursor, the handled press and the release callback for the
            // whole card.
            OnClick(card, onClick);
            return card;
        }
    }
}
