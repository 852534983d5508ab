using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;

namespace TeldaLio.Ui
{
    /// <summary>
    /// Shared typography: one font stack and size scale used everywhere,
    /// so every screen matches. Use these
    /// helpers instead of newing TextBlocks with raw FontSize/FontFamily values.
    /// </summary>
    public static class Fonts
    {
        /// <summary>Family stack, in priority order: Chinese + Latin.</summary>
        public static readonly FontFamily Family =
            new FontFamily("Microsoft YaHei UI, Microsoft YaHei, Segoe UI");
        /// <summary>
        /// Every size passed in is multiplied by this factor; for example, size 14 renders at
        /// 12.88.
        /// </summary>
        private const double Scale = 0.92;

        /// <summary>Build a new TextBlock with the shared family, scaled size and normalised weight.</summary>
        public static TextBlock Text(string s, double size, FontWeight weight, Brush color)
        {
            // Weights are normalised to either Normal or Bold.
            var w = weight == FontWeights.Bold || weight == FontWeights.SemiBold
                 || weight == FontWeights.ExtraBold || weight == FontWeights.Black
                ? FontWeights.Bold
                : FontWeights.Normal;
            return new TextBlock
            {
                Text = s ?? "",
                FontFamily = Family,
                FontSize = size * Scale,
                FontWeight = w,
                Foreground = color,
            };
        }

        /// <summary>
        /// Only two weights are ever produced. Medium renders as Normal, and Semi and Heavy render
        /// as Bold, so these names pick one of two looks.
        /// </summary>
        public static TextBlock Regular(string s, double size, Brush color) =>
            Text(s, size, FontWeights.Normal, color);
        public static TextBlock Medium(string s, double size, Brush color) =>
            Text(s, size, FontWeights.Normal, color);
        public static TextBlock Semi(string s, double size, Brush color) =>
            Text(s, size, FontWeights.Bold, color);
        public static TextBlock Bold(string s, double size, Brush color) =>
            Text(s, size, FontWeights.Bold, color);
        public static TextBlock Heavy(string s, double size, Brush color) =>
            Text(s, size, FontWeights.Bold, color);
    }
}
