/*
 * Defines the data objects the client builds from server JSON: account, connection parameters,
 * server lines, plans, payment channels, orders and invite records. Each class has a static From
 * factory that copies fields out of a Json value, giving each field the default named in its Str,
 * Int, Long or Bool call. Money amounts and dates are kept as strings exactly as received.
 * Account, ConnectInfo and OrderResult return null for a null or JSON-null input, while the other
 * factories read from the value without that check.
 */
using System;
using System.Collections.Generic;
using TeldaLio.Net;

namespace TeldaLio.Model
{
    public class Account
    {
        /// <summary>
        /// Every string field starts as "" rather than null, so callers can use string methods on
        /// an Account they create themselves, not only on one built by From.
        /// </summary>
        public string Id = "", Email = "", Username = "", InviteCode = "";
        public string Balance = "0";
        public string VipPlanId = "", VipExpireAt = "", PlanName = "";
        public bool IsVip;
        public int DeviceCount;
        public int DeviceLimit;
        public long TrafficUsed;
        public long TrafficLimit;

        /// <summary>
        /// Prefers Username, then Email. Returns "" when both are empty, never null.
        /// </summary>
        public string DisplayName()
        {
            if (!string.IsNullOrEmpty(Username)) return Username;
            if (!string.IsNullOrEmpty(Email)) return Email;
            return "";
        }
        /// <summary>
        /// Builds a short label from DisplayName: text from the first '@' onward is dropped, then
        /// the result is cut to 8 characters. For example, "traveller2024" becomes "travelle". An
        /// '@' at index 0 is not cut, because the check needs at &gt; 0.
        /// </summary>
        public string ChipName()
        {
            string n = DisplayName();
            if (string.IsNullOrEmpty(n)) return "";
            int at = n.IndexOf('@');
            if (at > 0) n = n.Substring(0, at);
            return n.Length <= 8 ? n : n.Substring(0, 8);
        }

        public static Account From(Json j)
        {
            if (j == null || j.IsNull) return null;
            return new Account
            {
                Id = j["id"].Str(""), Email = j["email"].Str(""), Username = j["username"].Str(""),
                InviteCode = j["invite_code"].Str(""), Balance = j["balance"].Str("0"),
                VipPlanId = j["vip_plan_id"].Str(""), VipExpireAt = j["vip_expire_at"].Str(""),
                IsVip = j["is_vip"].Bool(false), PlanName = j["plan_name"].Str(""),
                DeviceCount = j["device_count"].Int(0), DeviceLimit = j["device_limit"].Int(0),
                TrafficUsed = j["traffic_used"].Long(0), TrafficLimit = j["traffic_limit"].Long(0)
            };
        }
    }

    /// <summary>
    /// The field defaults (port 443, path "/proxy", TLS on, insecure off) match what From uses when
    /// the server leaves those keys out.
    /// </summary>
    public class ConnectInfo
    {
        public string LineId = "", LineName = "", CountryCode = "", Server = "";
        public int Port = 443;
        public string Uuid = "", Path = "/proxy";
        public bool Tls = true;
        public bool Insecure;

        /// <summary>
        /// Port and Tls fall back only when their key is absent, since Has is checked first. Path
        /// also falls back to "/proxy" when the key is present but empty.
        /// </summary>
        public static ConnectInfo From(Json j)
        {
            if (j == null || j.IsNull) return null;
            return new ConnectInfo
            {
                LineId = j["line_id"].Str(""), LineName = j["line_name"].Str(""),
                CountryCode = j["country_code"].Str(""), Server = j["server"].Str(""),
                Port = j.Has("port") ? j["port"].Int(443) : 443,
                Uuid = j["uuid"].Str(""), Path = j.Has("path") && !string.IsNullOrEmpty(j["path"].Str("")) ? j["path"].Str("") : "/proxy",
                Tls = j.Has("tls") ? j["tls"].Bool(true) : true,
                Insecure = j["insecure"].Bool(false)
            };
        }
    }

    public class Line
    {
        public string Id = "", Name = "", CountryCode = "", CityCode = "";
        public string CountryName = "", CityName = "";
        public int Load;
        public bool IsBusy;

        public static Line From(Json j)
        {
            return new Line
            {
                Id = j["id"].Str(""), Name = j["name"].Str(""), CountryCode = j["country_code"].Str(""),
                CityCode = j["city_code"].Str(""), CountryName = j["country_name"].Str(""),
                CityName = j["city_name"].Str(""), Load = j["load"].Int(0), IsBusy = j["is_busy"].Bool(false)
            };
        }
    }

    public class LinesData
    {
        public long NodesVersion;
        public List<Line> Lines = new List<Line>();
        public bool IsVip;
        public string VipExpireAt = "";

        /// <summary>
        /// Each entry of "lines" goes through Line.From in order, so the list keeps the server's
        /// ordering. There is no null check on j here, unlike Account.From.
        /// </summary>
        public static LinesData From(Json j)
        {
            var d = new LinesData
            {
                NodesVersion = j["nodes_version"].Long(0),
                IsVip = j["is_vip"].Bool(false),
                VipExpireAt = j["vip_expire_at"].Str("")
            };
            foreach (var item in j["lines"].Items)
                d.Lines.Add(Line.From(item));
            return d;
        }
    }

    public class Plan
    {
        public string Id = "", Code = "", Name = "", NameEn = "";
        public string Price = "0";
        public int DurationHours;
        /// <summary>
        /// Five devices is both the starting value and the fallback used when "device_limit" is
        /// absent.
        /// </summary>
        public int DeviceLimit = 5;
        public long TrafficLimit;
        public bool IsTrial;
        public string Badge = "";
        /// <summary>
        /// Features is kept as raw text, "[]" when the key is absent, and is not parsed here.
        /// </summary>
        public string Features = "[]";

        public static Plan From(Json j)
        {
            return new Plan
            {
                Id = j["id"].Str(""), Code = j["code"].Str(""), Name = j["name"].Str(""),
                NameEn = j["name_en"].Str(""), Price = j["price"].Str("0"),
                DurationHours = j["duration_hours"].Int(0),
                DeviceLimit = j.Has("device_limit") ? j["device_limit"].Int(5) : 5,
                TrafficLimit = j["traffic_limit"].Long(0),
                IsTrial = j["is_trial"].Bool(false),
                Badge = j["badge"].Str(""),
                Features = j.Has("features") ? j["features"].Str("[]") : "[]"
            };
        }
    }

    public class PayChannel
    {
        public string Code = "", Name = "", NameEn = "", Icon = "";
        /// <summary>
        /// Only a missing or empty "render_type" falls back to "crypto_address"; any other value is
        /// kept as given.
        /// </summary>
        public string RenderType = "crypto_address";

        public static PayChannel From(Json j)
        {
            return new PayChannel
            {
                Code = j["code"].Str(""), Name = j["name"].Str(""), NameEn = j["name_en"].Str(""),
                Icon = j["icon"].Str(""),
                RenderType = j.Has("render_type") && !string.IsNullOrEmpty(j["render_type"].Str("")) ? j["render_type"].Str("") : "crypto_address"
            };
        }
    }

    /// <summary>
    /// Every field is a string, or a bool for Settled, and empty fields mean the server sent
    /// nothing for that key. Which fields are filled depends on the render type and the channel
    /// chosen.
    /// </summary>
    public class OrderResult
    {
        public string OrderNo = "";
        public bool Settled;
        public string PayMethod = "";
        public string ChannelCode = "";
        public string RenderType = "";
        public string Network = "";
        public string CoinType = "";
        public string PayAddress = "";
        public string PayUrl = "";
        public string PayAmount = "";
        public string FiatAmount = "";
        public string Currency = "";
        public string Wallet = "";
        public string BalanceDeduct = "";
        public string Price = "";
        public string ExpireAt = "";

        public static OrderResult From(Json j)
        {
            if (j == null || j.IsNull) return null;
            return new OrderResult
            {
                OrderNo = j["order_no"].Str(""), Settled = j["settled"].Bool(false),
                PayMethod = j["pay_method"].Str(""), ChannelCode = j["channel_code"].Str(""),
                RenderType = j["render_type"].Str(""), Network = j["network"].Str(""),
                CoinType = j["coin_type"].Str(""), PayAddress = j["pay_address"].Str(""),
                PayUrl = j["pay_url"].Str(""), PayAmount = j["pay_amount"].Str(""),
                FiatAmount = j["fiat_amount"].Str(""), Currency = j["currency"].Str(""),
                Wallet = j["wallet"].Str(""), BalanceDeduct = j["balance_deduct"].Str(""),
                Price = j["price"].Str(""), ExpireAt = j["expire_at"].Str("")
            };
        }
    }

    public class OrderItem
    {
        public string OrderNo = "", PlanCode = "", PlanName = "", Price = "", PayAmount = "";
        public string PayMethod = "";
        /// <summary>
        /// A numeric code; the I18n tables label the values 0 to 3 under the "order_status_" keys.
        /// </summary>
        public int Status;
        public string CreatedAt = "";

        public static OrderItem From(Json j)
        {
            return new OrderItem
            {
                OrderNo = j["order_no"].Str(""), PlanCode = j["plan_code"].Str(""),
                PlanName = j["plan_name"].Str(""), Price = j["price"].Str(""),
                PayAmount = j["pay_amount"].Str(""), PayMethod = j["pay_method"].Str(""),
                Status = j["status"].Int(0), CreatedAt = j["created_at"].Str("")
            };
        }
    }

    /// <summary>
    /// Built field by field with string defaults and Paid false. Unlike Account.From, there is no
    /// null check on the Json argument.
    /// </summary>
    public class InviteRecord
    {
        public string Name = "", Date = "", Reward = "", Sub = "";
        public bool Paid;

        public static InviteRecord From(Json j)
        {
            return new InviteRecord
            {
                Name = j["name"].Str(""), Date = j["date"].Str(""),
                Paid = j["paid"].Bool(false), Reward = j["reward"].Str(""), Sub = j["sub"].Str("")
            };
        }
    }
}
