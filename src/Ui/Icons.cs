using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Shapes;

namespace TeldaLio.Ui
{
    /// <summary>
    /// Vector icons from 24×24 path data, scaled to the requested size.
    /// </summary>
    public static class Icons
    {
        public static FrameworkElement Make(string pathData, double size, Brush fill)
        {
            Path p = new Path { Data = Geometry.Parse(pathData), Fill = fill };
            return Box(p, size);
        }

        public static FrameworkElement Stroke(string pathData, double size, Brush stroke, double thickness)
        {
            Path p = new Path
            {
                Data = Geometry.Parse(pathData),
                Stroke = stroke,
                StrokeThickness = thickness,
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round
            };
            return Box(p, size);
        }

        /// <summary>
        /// The path keeps its 24×24 frame inside the Viewbox, so the icon's own margins stay.
        /// </summary>
        private static FrameworkElement Box(Path p, double size)
        {
            p.Width = 24;
            p.Height = 24;
            p.Stretch = Stretch.None;
            return new Viewbox { Width = size, Height = size, Child = p };
        }
    }
}
