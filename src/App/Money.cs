/*
 * Converts amount strings to decimals and formats them with the invariant culture. It also renders
 * byte counts as decimal MB, GB or TB.
 */
using System.Globalization;

namespace TeldaLio.App
{
    public static class Money
    {
        public static decimal Parse(string s)
        {
            if (string.IsNullOrEmpty(s)) return 0m;
            decimal v;
            // Null, empty and unparsable text all become 0, so bad input displays as "0".
            if (!decimal.TryParse(s, NumberStyles.Any, CultureInfo.InvariantCulture, out v)) return 0m;
            return v;
        }

        public static string Fmt(decimal v)
        {
            // Shows up to eight decimals and drops trailing zeros: 1.50 becomes "1.5" and 2
            // becomes "2".
            return v.ToString("0.########", CultureInfo.InvariantCulture);
        }

        public static string Fmt(string s)
        {
            return Fmt(Parse(s));
        }

        public static string Usdt(decimal v)
        {
            return v.ToString("0.00", CultureInfo.InvariantCulture);
        }

        public static string Usdt(string s)
        {
            return Usdt(Parse(s));
        }

        public static string Traffic(long bytes)
        {
            if (bytes <= 0) return "";
            // Units are powers of 1000, not 1024. For example, 1,500,000,000 bytes gives "1.5 GB"
            // and 2,500,000 bytes gives "2.5 MB".
            double gb = bytes / 1e9;
            if (gb >= 1000.0) return Fmt((decimal)(gb / 1000.0)) + " TB";
            if (gb >= 1.0) return Fmt((decimal)gb) + " GB";
            double mb = bytes / 1e6;
            return Fmt((decimal)mb) + " MB";
        }
    }
}
