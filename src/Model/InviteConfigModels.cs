/*
 * Plain data holders for invite and rebate stats, balance history, app settings, update status and
 * login results. Each is filled by a static From method that reads snake_case keys from a parsed
 * Json tree. A missing key falls back to the field's default, because the Json indexer returns
 * Json.Null and Str, Int and Bool return their default for it. InviteData nests lists of
 * InviteRecord and BalanceLog, and AuthResult nests an Account. ApiClient passes these From
 * methods as mappers.
 */
using System.Collections.Generic;
using TeldaLio.Net;

namespace TeldaLio.Model
{
    public class BalanceLog
    {
        public string Title = "";
        public string Date = "";
        /// <summary>
        /// Kept as text because Str returns a JSON number's source characters, so 12.50 stays
        /// "12.50" rather than being reformatted.
        /// </summary>
        public string Amount = "";
        public bool Income;

        /// <summary>
        /// Given Json.Null, every lookup below yields Null, so the entry comes out with empty
        /// strings and Income false.
        /// </summary>
        public static BalanceLog From(Json j)
        {
            var item = new BalanceLog();
            item.Title = j["title"].Str("");
            item.Date = j["date"].Str("");
            item.Amount = j["amount"].Str("");
            // Bool treats JSON true, any number text other than "0", and the strings "true" or "1"
            // as income.
            item.Income = j["income"].Bool();
            return item;
        }
    }

    public class InviteData
    {
        public string InviteCode = "";
        public int InviteCount;
        public int PaidCount;
        /// <summary>
        /// Totals default to the text "0" so a missing key still displays as zero.
        /// </summary>
        public string TotalHours = "0";
        public string TotalRebate = "0";
        public string Balance = "0";
        public string SignupHours = "0";
        public string PayRate = "0";
        public string InviteeBonusRate = "0";
        public List<InviteRecord> Records = new List<InviteRecord>();
        public List<BalanceLog> BalanceLogs = new List<BalanceLog>();

        public static InviteData From(Json j)
        {
            // A null reference or Json.Null gives null, not an object full of defaults.
            if (j == null || j.IsNull) return null;
            var item = new InviteData();
            item.InviteCode = j["invite_code"].Str("");
            item.InviteCount = j["invite_count"].Int();
            item.PaidCount = j["paid_count"].Int();
            item.TotalHours = j["total_hours"].Str("0");
            item.TotalRebate = j["total_rebate"].Str("0");
            item.Balance = j["balance"].Str("0");
            item.SignupHours = j["signup_hours"].Str("0");
            item.PayRate = j["pay_rate"].Str("0");
            item.InviteeBonusRate = j["invitee_bonus_rate"].Str("0");
            // Items yields nothing when the key is missing or not an array, so both lists simply
            // stay empty.
            foreach (var r in j["records"].Items) item.Records.Add(InviteRecord.From(r));
            foreach (var b in j["balance_logs"].Items) item.BalanceLogs.Add(BalanceLog.From(b));
            return item;
        }
    }

    public class AppConfigData
    {
        public string WebsiteUrl = "";
        public string ContactUrl = "";
        public string PrivacyUrl = "";
        public string InviteeBonusRate = "0";
        public string SupportOnlineUrl = "";
        public string SupportTelegram = "";
        public string SupportTelegramUrl = "";
        public string SupportHours = "";

        public static AppConfigData From(Json j)
        {
            if (j == null || j.IsNull) return null;
            var item = new AppConfigData();
            item.WebsiteUrl = j["website_url"].Str("");
            item.ContactUrl = j["contact_url"].Str("");
            item.PrivacyUrl = j["privacy_url"].Str("");
            item.InviteeBonusRate = j["invitee_bonus_rate"].Str("0");
            item.SupportOnlineUrl = j["support_online_url"].Str("");
            item.SupportTelegram = j["support_telegram"].Str("");
            item.SupportTelegramUrl = j["support_telegram_url"].Str("");
            item.SupportHours = j["support_hours"].Str("");
            return item;
        }
    }

    public class UpdateInfo
    {
        public string LatestVersion = "";
        public string DownloadUrl = "";
        public bool NeedUpdate;
        public string UpdateMessage = "";

        public static UpdateInfo From(Json j)
        {
            if (j == null || j.IsNull) return null;
            var item = new UpdateInfo();
            item.LatestVersion = j["latest_version"].Str("");
            item.DownloadUrl = j["download_url"].Str("");
            item.NeedUpdate = j["need_update"].Bool();
            item.UpdateMessage = j["update_message"].Str("");
            return item;
        }
    }

    public class AuthResult
    {
        public string Token = "";
        public Account Account;

        public static AuthResult From(Json j)
        {
            if (j == null || j.IsNull) return null;
            var item = new AuthResult();
            item.Token = j["token"].Str("");
            item.Account = Account.From(j["account"]);
            return item;
        }
    }
}
