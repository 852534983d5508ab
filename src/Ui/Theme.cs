/*
 * Defines the shared colour palette as ARGB values turned into Colors by C. Solid wraps the
 * colours that need brushes in frozen SolidColorBrush fields. Grad builds the brand gradient from
 * G1 to G2 as a new brush on each call. Static field initializers run in the order they are
 * written, so each brush field must stay below the Color field it reads.
 */
using System.Windows;
using System.Windows.Media;

namespace TeldaLio.Ui
{
    /// <summary>
    /// Shared palette: a light page, white cards, dark ink and the blue-to-cyan brand gradient.
    /// </summary>
    public static class Theme
    {
        // ---- 品牌渐变 ----
        public static readonly Color G1 = C(0xFF3D7BFF);
        private static readonly Color G2 = C(0xFF27C4E8);
        /// <summary>
        /// Alpha 0x80 is 128 of 255, so this is G1 at about half opacity.
        /// </summary>
        public static readonly Color Glow = C(0x803D7BFF);

        // ---- 基础色：Good 为强调/成功绿，Warn 琥珀，Bad 红 ----
        private static readonly Color Bg = C(0xFFF4F6FB);
        private static readonly Color Card = C(0xFFFFFFFF);
        private static readonly Color White = C(0xFFFFFFFF);
        private static readonly Color Ink = C(0xFF1B2330);
        private static readonly Color Muted = C(0xFF6B7588);
        public static readonly Color Faint = C(0xFFA3ABBD);
        private static readonly Color Soft = C(0xFFE6F8F1);
        private static readonly Color Good = C(0xFF12B886);
        private static readonly Color Warn = C(0xFFF5A623);
        public static readonly Color Bad = C(0xFFF0524F);

        // ---- 线条与辅助色 ----
        public static readonly Color Line = C(0xFFE6EAF2);
        /// <summary>
        /// Alpha 0x33 is 51 of 255, about 20% opacity.
        /// </summary>
        public static readonly Color CardShadow = C(0x332A3A55);
        public static readonly Color FieldBorder = C(0xFFE1E6EF);
        public static readonly Color Chevron = C(0xFFC2C9D6);
        public static readonly Color SearchHint = C(0xFFA0A8B8);
        public static readonly Color Telegram = C(0xFF2AABEE);
        public static readonly Color TelegramBg = C(0xFFE6F5FD);
        /// <summary>
        /// Alpha 0x66 is 102 of 255, about 40% opacity.
        /// </summary>
        public static readonly Color Scrim = C(0x66101828);
        public static readonly Color DragHandle = C(0xFFDDE2EA);
        public static readonly Color DividerInCard = C(0xFFEEF1F6);
        public static readonly Color Disabled = C(0xFFD5DBE5);

        /// <summary>
        /// Each brush reads a Color field declared above it. Moving a brush above its colour would
        /// build the brush from an unset colour.
        /// </summary>
        public static readonly SolidColorBrush BgBrush = Solid(Bg);
        public static readonly SolidColorBrush CardBrush = Solid(Card);
        public static readonly SolidColorBrush WhiteBrush = Solid(White);
        public static readonly SolidColorBrush InkBrush = Solid(Ink);
        public static readonly SolidColorBrush MutedBrush = Solid(Muted);
        public static readonly SolidColorBrush FaintBrush = Solid(Faint);
        public static readonly SolidColorBrush SoftBrush = Solid(Soft);
        public static readonly SolidColorBrush GoodBrush = Solid(Good);
        public static readonly SolidColorBrush G1Brush = Solid(G1);
        public static readonly SolidColorBrush WarnBrush = Solid(Warn);
        public static readonly SolidColorBrush BadBrush = Solid(Bad);

        /// <summary>0xAARRGGBB → Color, e.g. 0xFF3D7BFF is opaque brand blue.</summary>
        public static Color C(uint argb)
        {
            // Each shift moves one byte to the bottom, and the byte cast keeps only that byte. For
            // 0xFF3D7BFF, alpha is 0xFF, red is 0x3D, green is 0x7B and blue is 0xFF.
            return Color.FromArgb((byte)(argb >> 24), (byte)(argb >> 16), (byte)(argb >> 8), (byte)argb);
        }

        /// <summary>
        /// Frozen, so one brush can be shared by many elements and threads.
        /// </summary>
        public static SolidColorBrush Solid(Color c)
        {
            SolidColorBrush b = new SolidColorBrush(c);
            // After Freeze the brush is read-only, so setting its Color later throws
            // InvalidOperationException.
            b.Freeze();
            return b;
        }

        /// <summary>
        /// A new brand gradient on each call, since callers may attach it to animated elements.
        /// </summary>
        public static LinearGradientBrush Grad()
        {
            // The points use relative brush coordinates, so the gradient runs diagonally from the
            // top-left corner to the bottom-right. The brush is left unfrozen so callers can
            // change it.
            return new LinearGradientBrush(G1, G2, new Point(0, 0), new Point(1, 1));
        }
    }
}
