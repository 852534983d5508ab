/*
 * Checks the shared I18n singleton: switching language changes which text table T and F read from
 * and saves the choice in App.Prefs. Each test puts the language back to zh-Hans in finally, so
 * later tests see the default.
 */
using TeldaLio.I18nNs;
using Xunit;

namespace TeldaLio.Tests
{
    public class I18nTests
    {
        [Fact]
        public void SetLangSwitchesTablesAndIsSaved()
        {
            I18n i = I18n.Instance;
            try
            {
                i.SetLang("en");
                Assert.True(i.IsEn);
                Assert.Equal("Connect", i.T("connect"));
                Assert.Equal("en", App.Prefs.Get("app_language"));
                // An empty English text is a real value, not a miss.
                Assert.Equal("", i.T("invite_return"));
                // A key found in neither table comes back as the key itself.
                Assert.Equal("no_such_key", i.T("no_such_key"));

                // Any code but "en" means Chinese.
                i.SetLang("fr");
                Assert.Equal("zh-Hans", i.Lang);
                Assert.Equal("连接", i.T("connect"));
            }
            finally { i.SetLang("zh-Hans"); }
        }

        [Fact]
        public void FormatFillsPlaceholdersAndCollapsesPercent()
        {
            I18n i = I18n.Instance;
            i.SetLang("en");
            try
            {
                Assert.Equal("3 invited · 1 paid", i.F("invite_summary_fmt", 3, 1));
                Assert.Equal("+30%", i.F("invite_bonus_badge_fmt", 30));
                Assert.Equal("Get Pro · 9.90 USDT", i.F("plan_cta_open", "Pro", "9.90"));
                // One index used twice is filled everywhere.
                Assert.Equal(2, CountOf(i.F("pay_scan_hint_pc_app", "WalletX"), "WalletX"));
            }
            finally { i.SetLang("zh-Hans"); }
        }

        private static int CountOf(string s, string part)
        {
            // Splitting on part gives one more piece than there are matches: "aWbW" split on "W"
            // gives "a", "b" and "", so the count is 2.
            return s.Split(part).Length - 1;
        }
    }
}
