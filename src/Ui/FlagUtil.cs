using System;

namespace TeldaLio.Ui
{
    /// <summary>
    /// Country metadata. The matching flag renders as PNG artwork (see Ui/Flags.cs);
    /// <see cref="Flag"/> gives the emoji form built from regional indicator characters.
    /// </summary>
    public static class FlagUtil
    {
        /// <summary>Two-letter ISO country code (upper case) for display; empty when unknown.</summary>
        public static string Code(string countryCode)
        {
            if (string.IsNullOrEmpty(countryCode)) return "";
            string cc = countryCode.Trim().ToUpperInvariant();
            // Checked after trimming, so " us " is accepted but "USA" is not.
            if (cc.Length != 2) return "";
            char a = cc[0], b = cc[1];
            // Only ASCII A–Z is allowed, because Flag offsets from 'A' into the regional indicator
            // block.
            if (a < 'A' || a > 'Z' || b < 'A' || b > 'Z') return "";
            return cc;
        }

        /// <summary>
        /// Emoji flag from a two-letter ISO country code ("CN" -> "🇨🇳"); unknown/empty codes
        /// fall back to a globe.
        /// </summary>
        public static string Flag(string countryCode)
        {
            string cc = Code(countryCode);
            if (cc.Length != 2) return "🌐";
            // 0x1F1E6 is REGIONAL INDICATOR SYMBOL LETTER A. Each letter maps to its indicator,
            // and the pair renders as a flag where the font supports it.
            int a = 0x1F1E6 + (cc[0] - 'A');
            int b = 0x1F1E6 + (cc[1] - 'A');
            // Each code point lies above U+FFFF, so the result is four UTF-16 chars.
            return char.ConvertFromUtf32(a) + char.ConvertFromUtf32(b);
        }
    }
}
