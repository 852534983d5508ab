/*
 * Builds a labelled input row: a caption above a rounded border that holds either a password box
 * or a text box, chosen once in the constructor. Focus events on the inner control recolor the
 * border, and Value reads or writes whichever control was created.
 */
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TeldaLio.Ui.Controls
{
    /// <summary>标签 + 输入框 的圆角字段。</summary>
    public class Field : StackPanel
    {
        /// <summary>
        /// Only one of _text and _pwd is ever created and the other stays null, so every access
        /// must branch on _isPwd first.
        /// </summary>
        private readonly TextBox _text;
        private readonly PasswordBox _pwd;
        private readonly Border _box;
        private readonly bool _isPwd;

        public Field(string label, bool isPassword)
        {
            _isPwd = isPassword;
            Margin = new Thickness(0, 0, 0, 12);

            // The caption has to stay the first child, because SetLabelText finds it at index 0.
            var lbl = Fonts.Semi(label, 12, Theme.MutedBrush);
            lbl.Margin = new Thickness(2, 0, 0, 6);
            Children.Add(lbl);

            _box = new Border
            {
                CornerRadius = new CornerRadius(14),
                Background = Theme.WhiteBrush,
                BorderBrush = Theme.Solid(Theme.FieldBorder),
                BorderThickness = new Thickness(1.4),
                Padding = new Thickness(14, 0, 14, 0),
                Height = 50,
            };

            if (isPassword)
            {
                _pwd = new PasswordBox
                {
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    FontFamily = Fonts.Family,
                    FontSize = 15,
                    Foreground = Theme.InkBrush,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                // Gaining focus switches the border to the accent brush, and losing focus restores
                // the normal field border color.
                _pwd.GotFocus += (s, e) => _box.BorderBrush = Theme.G1Brush;
                _pwd.LostFocus += (s, e) => _box.BorderBrush = Theme.Solid(Theme.FieldBorder);
                _box.Child = _pwd;
            }
            else
            {
                _text = new TextBox
                {
                    BorderThickness = new Thickness(0),
                    Background = Brushes.Transparent,
                    FontFamily = Fonts.Family,
                    FontSize = 15,
                    Foreground = Theme.InkBrush,
                    CaretBrush = Theme.G1Brush,
                    VerticalContentAlignment = VerticalAlignment.Center,
                };
                _text.GotFocus += (s, e) => _box.BorderBrush = Theme.G1Brush;
                _text.LostFocus += (s, e) => _box.BorderBrush = Theme.Solid(Theme.FieldBorder);
                _box.Child = _text;
            }

            Children.Add(_box);
        }

        /// <summary>读/写取值。</summary>
        public string Value
        {
            get => _isPwd ? _pwd.Password : _text.Text;
            // A null value is written as an empty string into whichever control exists.
            set { if (_isPwd) _pwd.Password = value ?? ""; else _text.Text = value ?? ""; }
        }

        /// <summary>修改标签文字。</summary>
        public void SetLabelText(string label)
        {
            // If the first child is not a TextBlock, the call changes nothing.
            if (Children[0] is TextBlock tb) tb.Text = label;
        }
    }
}
