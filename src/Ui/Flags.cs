using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Media;
using System.Windows.Media.Imaging;

namespace TeldaLio.Ui
{
    /// <summary>
    /// Country-flag images. The assets live as PNG files in '&lt;install&gt;\flags\{CC}.png'
    /// and are loaded on demand as cached BitmapImages,
    /// frozen so they can be shared across the tile/list Image controls.
    /// </summary>
    public static class Flags
    {
        /// <summary>
        /// Keyed by the normalised upper-case code, so "cn" and " CN " share one entry. Misses are
        /// stored as null too, so a missing or unreadable file is probed only once per process.
        /// </summary>
        private static readonly Dictionary<string, ImageSource> _cache = new Dictionary<string, ImageSource>();
        private static string _dir;
        private static string Dir
        {
            // Resolved lazily on first use and then kept for the rest of the process.
            get { return _dir ?? (_dir = Path.Combine(TeldaLio.App.Paths.InstallDir(), "flags")); }
        }

        /// <summary>Flag as an ImageSource, or null if no asset exists for the country.</summary>
        public static ImageSource Image(string countryCode)
        {
            string code = FlagUtil.Code(countryCode);
            // Code returns "" for anything that is not two ASCII letters, so bad input never
            // reaches the file system.
            if (code.Length != 2) return null;
            if (_cache.TryGetValue(code, out ImageSource cached)) return cached;
            ImageSource img = null;
            try
            {
                string path = Path.Combine(Dir, code + ".png");
                if (File.Exists(path))
                {
                    var bi = new BitmapImage();
                    bi.BeginInit();
                    // OnLoad reads the whole file during EndInit, so the PNG is not held open or
                    // locked after loading.
                    bi.CacheOption = BitmapCacheOption.OnLoad;
                    bi.UriSource = new Uri(path);
                    bi.EndInit();
                    // Freezing makes the bitmap read-only and usable from any thread, so one
                    // instance can back many Image controls.
                    bi.Freeze();
                    img = bi;
                }
            }
            catch { img = null; }
            _cache[code] = img;
            return img;
        }

        /// <summary>
        /// A square flag tile: the flag image (aspect-correct, clipped to corner radius) on a
        /// soft rounded background. Falls back to the two-letter code in the accent colour when
        /// the asset is missing.
        /// </summary>
        public static Border Tile(string countryCode, double tileSize, double corner)
        {
            var outer = new Border
            {
                Width = tileSize,
                Height = tileSize,
                CornerRadius = new CornerRadius(corner),
                Background = Theme.SoftBrush,
            };
            ImageSource img = Image(countryCode);
            if (img != null)
            {
                // The flag takes about half the tile; for example, a 40 px tile gets a 20.8
                // px-high image.
                double imgSize = tileSize * 0.52;
                var inner = new Border
                {
                    CornerRadius = new CornerRadius(4),
                    ClipToBounds = true,
                    HorizontalAlignment = HorizontalAlignment.Center,
                    VerticalAlignment = VerticalAlignment.Center,
                    Child = new System.Windows.Controls.Image
                    {
                        Source = img,
                        Height = imgSize,
                        Stretch = Stretch.Uniform,
                    },
                };
                outer.Child = inner;
            }
            else
            {
                // Code may be "", so an invalid country shows an empty tile on the soft
                // background. The 0.30 factor is scaled again by Fonts: a 40 px tile gives 40 ×
                // 0.30 × 0.92 = 11.04 pt.
                var tb = Fonts.Bold(FlagUtil.Code(countryCode), tileSize * 0.30, Theme.GoodBrush);
                tb.HorizontalAlignment = HorizontalAlignment.Center;
                tb.VerticalAlignment = VerticalAlignment.Center;
                outer.Child = tb;
            }
            return outer;
        }

        /// <summary>A small flag image for inline use in lists (or null when unavailable).</summary>
        public static FrameworkElement Inline(string countryCode, double height)
        {
            ImageSource img = Image(countryCode);
            // Callers must handle null and lay out without a flag; there is no text fallback here.
            if (img == null) return null;
            return new Border
            {
                CornerRadius = new CornerRadius(3),
                ClipToBounds = true,
                Child = new System.Windows.Controls.Image
                {
                    Source = img,
                    Height = height,
                    Stretch = Stretch.Uniform,
                },
                VerticalAlignment = VerticalAlignment.Center,
            };
        }
    }
}
