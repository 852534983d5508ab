/*
 * Defines an immutable DNS choice made up of an id, a localization key and two server addresses,
 * plus a fixed catalogue of choices. The selection is persisted through Prefs as the option's id,
 * and FromId resolves it back. Any empty or unknown id yields the System option.
 */
using System;
using System.Collections.Generic;
using TeldaLio.App;

namespace TeldaLio.Vpn
{
    /// <summary>
    /// DNS 选项：系统默认 / 公共 DNS。
    /// </summary>
    public sealed class DnsOption
    {
        public readonly string Id;
        public readonly string NameKey;
        public readonly string Primary;
        public readonly string Secondary;

        public DnsOption(string id, string nameKey, string primary, string secondary)
        {
            Id = id;
            NameKey = nameKey;
            Primary = primary;
            Secondary = secondary;
        }
    }

    public static class DnsManager
    {
        private const string Key = "selected_dns";

        /// <summary>
        /// Both addresses are null. It is the first entry in All and the fallback for every lookup
        /// that finds no match.
        /// </summary>
        public static readonly DnsOption System = new DnsOption("system", "dns_system_default", null, null);

        public static readonly List<DnsOption> All = new List<DnsOption>
        {
            System,
            new DnsOption("google", "dns_google", "8.8.8.8", "8.8.4.4"),
            new DnsOption("cloudflare", "dns_cloudflare", "1.1.1.1", "1.0.0.1"),
            new DnsOption("alibaba", "dns_alibaba", "223.5.5.5", "223.6.6.6"),
            new DnsOption("quad9", "dns_quad9", "9.9.9.9", "149.112.112.112"),
        };

        /// <summary>
        /// Matches ids ignoring case, so "Quad9" finds the "quad9" entry. A null, empty or
        /// unrecognized id returns System.
        /// </summary>
        public static DnsOption FromId(string id)
        {
            if (string.IsNullOrEmpty(id)) { return System; }
            foreach (DnsOption o in All)
            {
                if (string.Equals(o.Id, id, StringComparison.OrdinalIgnoreCase)) { return o; }
            }
            return System;
        }

        public static DnsOption Selected()
        {
            return FromId(Prefs.Get(Key, System.Id));
        }

        /// <summary>
        /// Only the id is stored. A null option stores System's id, so Selected returns System
        /// afterwards.
        /// </summary>
        public static void Set(DnsOption opt)
        {
            Prefs.Set(Key, opt != null ? opt.Id : System.Id);
        }
    }
}
