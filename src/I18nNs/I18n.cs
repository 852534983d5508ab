/*
 * Provides UI text in two languages, Simplified Chinese and English, through one shared instance
 * that picks its starting language from a saved preference or the system UI culture. Both tables
 * are filled once in the private constructor, before the language is chosen. T looks up a key in
 * the active table, then in the Chinese table, then returns the key itself. F builds on T by
 * filling positional placeholders. SetLang switches language, saves the choice under
 * "app_language" and raises LangChanged so listeners can redraw their text.
 */
using System;
using System.Collections.Generic;

namespace TeldaLio.I18nNs
{
    public sealed class I18n
    {
        /// <summary>
        /// Created on first use of the class, so App.Prefs must already be readable at that point,
        /// because the constructor reads the saved language from it.
        /// </summary>
        public static readonly I18n Instance = new I18n();

        /// <summary>
        /// Raised synchronously on the caller's thread by every SetLang call, even when the code
        /// passed in matches the current language.
        /// </summary>
        public event Action LangChanged;
        /// <summary>
        /// Holds only "en" or "zh-Hans": the constructor and SetLang both fold every other input
        /// into one of these two values. T, IsEn and F all branch on it.
        /// </summary>
        private string _lang = "zh-Hans";
        /// <summary>
        /// Chinese table; T also falls back to it for any key the English table lacks, so it is the
        /// table that should hold every key.
        /// </summary>
        private readonly Dictionary<string, string> _zh = new Dictionary<string, string>();
        private readonly Dictionary<string, string> _en = new Dictionary<string, string>();

        /// <summary>
        /// Fills both tables first, so T works as soon as the instance exists, and then settles the
        /// language. A saved value decides the language when it is recognized; otherwise the UI
        /// culture does.
        /// </summary>
        private I18n()
        {
            FillZh();
            FillEn();
            string saved = App.Prefs.Get("app_language", "");
            // Any saved value beginning with "zh", including "zh-Hant", maps to Simplified
            // Chinese, because only one Chinese table exists.
            if (saved == "en") _lang = "en";
            else if (saved == "zh-Hans" || saved == "zh-Hant" || saved.StartsWith("zh")) _lang = "zh-Hans";
            else
            {
                // Reached when nothing usable is saved, for example an empty string or an unknown
                // code. A non-Chinese UI culture such as "fr-FR" selects English. A Chinese
                // culture keeps the "zh-Hans" default, and so does an exception, which is
                // swallowed.
                try
                {
                    if (System.Globalization.CultureInfo.CurrentUICulture.TwoLetterISOLanguageName != "zh")
                        _lang = "en";
                }
                catch { }
            }
        }

        public string Lang { get { return _lang; } }
        public bool IsEn { get { return _lang == "en"; } }

        /// <summary>
        /// Any code except "en" becomes "zh-Hans", so SetLang("zh-Hant") or SetLang("de") both give
        /// Chinese. The normalized value is saved before listeners are notified, so a handler that
        /// reads Lang or the preference sees the new value.
        /// </summary>
        public void SetLang(string code)
        {
            _lang = code == "en" ? "en" : "zh-Hans";
            App.Prefs.Set("app_language", _lang);
            if (LangChanged != null) LangChanged();
        }

        /// <summary>
        /// Looks in three stages: the active table, then the Chinese table, then the key itself. In
        /// English mode a key that only the Chinese table holds returns the Chinese text. A key
        /// found in neither table, such as "foo", comes back as "foo". A key whose value is empty
        /// returns the empty string and does not fall back; the English "invite_return" is one such
        /// key.
        /// </summary>
        public string T(string key)
        {
            var dict = _lang == "en" ? _en : _zh;
            string v;
            if (dict.TryGetValue(key, out v)) return v;
            if (_zh.TryGetValue(key, out v)) return v;
            return key;
        }

        /// <summary>
        /// Replaces placeholders of the form %N$@, %N$d or %N$s with the string form of argument N,
        /// counting from 1. For example, English "plans_device_traffic_fmt" called with (3, "100
        /// GB") gives "3 devices · 100 GB". Every occurrence is replaced, so "pay_scan_hint_pc_app"
        /// places its single argument in both of its %1$@ slots. A placeholder with no matching
        /// argument stays in the text as written.
        /// </summary>
        public string F(string key, params object[] args)
        {
            string t = T(key);
            for (int i = 0; i < args.Length; i++)
            {
                // Convert.ToString gives an empty string for a null argument. Numbers are
                // formatted with the current culture.
                string val = Convert.ToString(args[i]);
                t = t.Replace("%" + (i + 1) + "$@", val);
                t = t.Replace("%" + (i + 1) + "$d", val);
                t = t.Replace("%" + (i + 1) + "$s", val);
            }
            // Runs after all arguments are substituted, so an escaped percent sign becomes a
            // literal one. For example, "+%1$d%%" with 20 gives "+20%". A "%%" that came from an
            // argument's own text is collapsed in the same way.
            t = t.Replace("%%", "%");
            return t;
        }

        /// <summary>
        /// Uses indexer assignment, so a key that appears twice keeps its last value instead of
        /// throwing. The keys ending in "_fmt", and a few others such as "plan_cta_open" and
        /// "pay_scan_hint_pc_app", carry placeholders and are meant to be read through F rather
        /// than T.
        /// </summary>
        private void FillZh()
        {
            var d = _zh;
            d["app_name"] = "最强VPN"; d["connect"] = "连接"; d["disconnect"] = "断开";
            d["connecting"] = "连接中…"; d["connected"] = "已连接"; d["disconnected"] = "未连接";
            d["disconnecting"] = "断开中…"; d["select_node"] = "选择节点"; d["current_node"] = "当前节点";
            d["no_nodes"] = "暂无可用节点";
            d["tab_connect"] = "连接"; d["tab_invite"] = "邀请"; d["tab_plans"] = "会员"; d["tab_account"] = "我的";
            d["home_status_disconnected"] = "未连接 · 网络未加密";
            d["home_status_connecting"] = "正在建立安全连接…";
            d["home_status_connected"] = "已连接 · 流量已加密";
            d["home_status_disconnecting"] = "正在断开…";
            d["home_btn_connecting"] = "正在连接";
            d["home_btn_tap_connect"] = "点击开启";
            d["home_cd_support"] = "客服"; d["home_chip_me"] = "我的"; d["home_conn_status"] = "连接状态";
            d["home_traffic_encrypted"] = "流量已加密"; d["home_virtual_location"] = "虚拟位置";
            d["home_public_ip"] = "公网 IP"; d["home_ip_hidden"] = "已隐藏"; d["home_switch"] = "切换 ›";
            d["servers_search_hint"] = "搜索国家或城市"; d["servers_busy"] = "繁忙";
            d["login_login"] = "登录"; d["login_register"] = "注册";
            d["login_welcome_back"] = "欢迎回来"; d["login_create_account"] = "创建账号";
            d["login_field_account_or_email"] = "账号或邮箱"; d["login_field_account"] = "账号";
            d["login_field_email"] = "邮箱"; d["login_field_pwd"] = "密码"; d["login_field_pwd_confirm"] = "确认密码";
            d["login_field_new_pwd"] = "新密码"; d["login_field_code"] = "验证码"; d["login_field_invite"] = "邀请码（选填）";
            d["login_send_code"] = "发送验证码"; d["login_resend_fmt"] = "%1$d 秒后重发";
            d["login_forgot"] = "忘记密码？"; d["login_forgot_title"] = "找回密码"; d["login_forgot_sub"] = "输入邮箱获取验证码重置密码";
            d["login_no_account"] = "没有账号？注册"; d["login_has_account"] = "已有账号？登录"; d["login_submit_reset"] = "重置密码";
            d["login_err_account"] = "账号需 4-20 位字母、数字或下划线"; d["login_err_pwd"] = "密码至少 6 位";
            d["login_err_pwd_mismatch"] = "两次密码不一致"; d["login_err_email"] = "请输入正确的邮箱"; d["login_err_code"] = "请输入验证码";
            d["login_code_sent"] = "验证码已发送"; d["login_reset_ok"] = "重置成功，请登录";
            d["plans_title"] = "升级会员"; d["plans_subtitle"] = "全部价格以 USDT 计价 · 链上加密支付，匿名安全。";
            d["plans_login_hint"] = "登录后查看并购买会员"; d["plans_cta_subscribe"] = "立即开通"; d["plans_processing"] = "处理中…";
            d["plans_payable"] = "应付"; d["plans_balance_deduct_title"] = "邀请佣金余额抵扣"; d["plans_balance_available_fmt"] = "可用余额 %1$@ USDT";
            d["plans_agreement"] = "支付即代表同意《会员服务协议》· 支持 USDT-TRC20"; d["plans_login_to_buy"] = "登录后购买";
            d["plans_device_traffic_fmt"] = "%1$d 台设备同时在线 · %2$@";
            d["plan_cta_open"] = "开通%1$@ · %2$@ USDT";
            d["pay_channel_title"] = "支付渠道";
            d["traffic_unlimited"] = "无限流量";
            d["plan_trial_badge"] = "体验";
            d["invite_title"] = "邀请好友"; d["invite_my_code"] = "我的邀请码"; d["invite_share_link"] = "分享邀请链接";
            d["invite_share_text_fmt"] = "我在用 最强VPN，安全极速翻墙，注册即送会员时长：%1$@";
            d["invite_guest_title"] = "邀请好友 · 双向奖励"; d["invite_guest_sub"] = "登录后即可获取你的专属邀请码";
            d["invite_guest_btn"] = "登录领取邀请码";
            d["invite_summary_fmt"] = "已邀请 %1$d 位 · %2$d 位已付费";
            d["invite_hours_fmt"] = "%1$d 小时"; d["invite_total_label"] = "累计获赠时长"; d["invite_balance_label"] = "可抵扣余额(USDT)";
            d["invite_rules"] = "奖励规则";
            d["invite_friend_signup"] = "好友注册成功"; d["invite_give"] = "送"; d["invite_hours_unit"] = "小时";
            d["invite_signup_desc_fmt"] = "每邀请 1 人延长会员 %1$d 小时";
            d["invite_friend_firstpay"] = "好友首次付费"; d["invite_return"] = "返"; d["invite_firstpay_desc"] = "按订单金额返 USDT 余额 · 可抵扣";
            d["invite_bonus_title"] = "双向福利 · 好友也得";
            d["invite_bonus_desc_fmt"] = "好友首次购买套餐，本人额外获赠该套餐时长的 %1$d%%";
            d["invite_bonus_badge_fmt"] = "+%1$d%%";
            d["invite_records"] = "邀请记录"; d["invite_balance_logs"] = "余额明细"; d["invite_view_all_fmt"] = "查看全部(%1$d) ›";
            d["toast_invite_copied"] = "邀请码已复制"; d["toast_invite_link_copied"] = "邀请链接已复制";
            d["toast_invite_cfg_failed"] = "邀请配置加载失败，请检查网络后重试";
            d["settings_proxy_tip"] = "连接后设置系统 HTTP 代理到本机 xray。多数应用自动走代理；部分软件需自行配置。";
            d["settings_proxy"] = "代理"; d["settings_general"] = "通用";
            d["settings_dns"] = "DNS 服务器"; d["settings_dns_desc"] = "解析更快，降低被污染风险";
            d["dns_picker_desc"] = "选择用于域名解析的 DNS。国内推荐阿里，跨境可选 Cloudflare / Google。";
            d["dns_hint"] = "更换 DNS 需要重新连接 VPN 才能生效";
            d["dns_system_default"] = "系统默认"; d["dns_google"] = "Google (8.8.8.8)"; d["dns_cloudflare"] = "Cloudflare (1.1.1.1)";
            d["dns_alibaba"] = "阿里 DNS (223.5.5.5)"; d["dns_quad9"] = "Quad9 (9.9.9.9)";
            d["support_online"] = "在线客服"; d["support_online_status"] = "在线"; d["support_hours"] = "服务时间";
            d["support_fallback"] = "请通过官网联系客服获取帮助。";
            d["support_telegram"] = "Telegram"; d["support_desc"] = "遇到问题？我们随时为你服务。";
            d["support_safe_tip"] = "客服不会向你索要账号密码，请勿泄露。";
            d["session_expired"] = "登录已失效，请重新登录";
            d["account_title"] = "我的"; d["account_vip_badge"] = "会员"; d["account_not_open"] = "未开通";
            d["account_renew"] = "续费"; d["account_open_now"] = "开通会员"; d["account_expire_fmt"] = "%1$@ 到期";
            d["account_used_pct_fmt"] = "已用 %1$d%% · 每月重置"; d["account_devices_fmt"] = "%1$d / %2$d 台";
            d["account_traffic_month"] = "本月流量"; d["account_online_devices"] = "在线设备"; d["account_recent_orders"] = "最近订单";
            d["account_section_account"] = "账号"; d["account_change_pwd"] = "修改密码"; d["account_logout_others"] = "退出其他设备";
            d["account_logout"] = "退出登录"; d["account_proxy_settings"] = "代理与通用设置";
            d["account_guest_sub"] = "登录后管理会员、流量与设备"; d["account_guest_login"] = "登录 / 注册";
            d["change_pwd_title"] = "修改密码"; d["change_pwd_old"] = "原密码"; d["change_pwd_new"] = "新密码"; d["change_pwd_ok"] = "密码修改成功";
            // Order status labels use keys built from the numeric status 0 to 3. Any other number
            // has no entry, and T would return the raw key.
            d["order_status_0"] = "待支付"; d["order_status_1"] = "已支付"; d["order_status_2"] = "已取消"; d["order_status_3"] = "已退款";
            d["settings"] = "设置"; d["language"] = "语言"; d["website"] = "官方网站"; d["privacy_policy"] = "隐私协议"; d["about"] = "关于";
            d["common_copy"] = "复制"; d["common_cancel"] = "取消"; d["common_confirm"] = "确定"; d["common_ok"] = "好的"; d["common_please_wait"] = "请稍候…";
            d["common_usdt_amount_fmt"] = "%1$@ USDT";
            d["common_view_all"] = "查看全部";
            d["pay_title"] = "支付订单"; d["pay_amount"] = "应付金额"; d["pay_copy_address"] = "复制收款地址";
            d["pay_open_link"] = "前往支付"; d["pay_waiting"] = "等待链上确认…"; d["pay_scan_hint"] = "使用钱包扫码支付";
            d["pay_scan_hint_screenshot"] = "截图后用相册扫一扫识别二维码";
            d["pay_scan_hint_pc"] = "请用手机钱包扫一扫对准电脑上的二维码。若没反应，先截图再打开钱包「扫一扫→相册」识别。";
            d["pay_scan_hint_pc_app"] = "请用%1$@扫一扫对准电脑上的二维码。若没反应，先截图再打开%1$@「扫一扫→相册」识别。";
            d["pay_address_label_fmt"] = "%1$@ · %2$@ 收款地址";
            d["pay_notice"] = "请按应付金额准确转账，确认后自动开通会员。";
            d["pay_redirect_hint"] = "将打开第三方收银台完成支付。"; d["pay_cny_realtime"] = "人民币(实时汇率)"; d["pay_success"] = "支付成功，会员已开通";
            d["support_title"] = "客服支持";
            d["proxy_mode_global"] = "全局模式"; d["proxy_mode_global_short"] = "系统代理（兼容 Win7）"; d["proxy_mode_desc"] = "开启后所有流量走代理；关闭则仅智能分流。";
            d["lang_zh"] = "简体中文"; d["lang_en"] = "English"; d["copied"] = "已复制";
            d["login_ok"] = "登录成功"; d["logout_ok"] = "已退出登录";
            d["vm_no_server"] = "无法获取服务器地址，请检查网络后重试";
            d["tray_show"] = "显示主界面"; d["tray_exit"] = "退出";
            d["update_title"] = "发现新版本"; d["update_now"] = "立即更新";
            d["device_limit_title"] = "设备数已达上限"; d["device_limit_msg"] = "同时在线设备已达上限，可前往找回密码强制下线其他设备。";
        }

        /// <summary>
        /// Mirrors the Chinese keys with English text. Any key left out here is not an error: T
        /// falls back to the Chinese value. The app name and the "lang_zh" and "lang_en" labels
        /// keep the same text in both tables.
        /// </summary>
        private void FillEn()
        {
            var d = _en;
            d["app_name"] = "最强VPN"; d["connect"] = "Connect"; d["disconnect"] = "Disconnect";
            d["connecting"] = "Connecting…"; d["connected"] = "Connected"; d["disconnected"] = "Disconnected";
            d["disconnecting"] = "Disconnecting…"; d["select_node"] = "Select server"; d["current_node"] = "Current server";
            d["no_nodes"] = "No servers available";
            d["tab_connect"] = "Connect"; d["tab_invite"] = "Invite"; d["tab_plans"] = "Plans"; d["tab_account"] = "Me";
            d["home_status_disconnected"] = "Disconnected · not encrypted";
            d["home_status_connecting"] = "Securing your connection…";
            d["home_status_connected"] = "Connected · traffic encrypted";
            d["home_status_disconnecting"] = "Disconnecting…";
            d["home_btn_connecting"] = "Connecting";
            d["home_btn_tap_connect"] = "Tap to connect";
            d["home_cd_support"] = "Support"; d["home_chip_me"] = "Me"; d["home_conn_status"] = "Status";
            d["home_traffic_encrypted"] = "Encrypted"; d["home_virtual_location"] = "Virtual location";
            d["home_public_ip"] = "Public IP"; d["home_ip_hidden"] = "Hidden"; d["home_switch"] = "Switch ›";
            d["servers_search_hint"] = "Search country or city"; d["servers_busy"] = "Busy";
            d["login_login"] = "Log in"; d["login_register"] = "Sign up";
            d["login_welcome_back"] = "Welcome back"; d["login_create_account"] = "Create account";
            d["login_field_account_or_email"] = "Account or email"; d["login_field_account"] = "Account";
            d["login_field_email"] = "Email"; d["login_field_pwd"] = "Password"; d["login_field_pwd_confirm"] = "Confirm password";
            d["login_field_new_pwd"] = "New password"; d["login_field_code"] = "Code"; d["login_field_invite"] = "Invite code (optional)";
            d["login_send_code"] = "Send code"; d["login_resend_fmt"] = "Resend in %1$ds";
            d["login_forgot"] = "Forgot password?"; d["login_forgot_title"] = "Reset password"; d["login_forgot_sub"] = "Enter email to receive a reset code";
            d["login_no_account"] = "No account? Sign up"; d["login_has_account"] = "Have an account? Log in"; d["login_submit_reset"] = "Reset password";
            d["login_err_account"] = "Account: 4-20 letters, digits or underscore"; d["login_err_pwd"] = "Password must be at least 6 characters";
            d["login_err_pwd_mismatch"] = "Passwords do not match"; d["login_err_email"] = "Please enter a valid email"; d["login_err_code"] = "Please enter the code";
            d["login_code_sent"] = "Code sent"; d["login_reset_ok"] = "Reset done, please log in";
            d["plans_title"] = "Upgrade"; d["plans_subtitle"] = "Priced in USDT · on-chain crypto payment.";
            d["plans_login_hint"] = "Log in to view and buy plans"; d["plans_cta_subscribe"] = "Subscribe"; d["plans_processing"] = "Processing…";
            d["plans_payable"] = "Due"; d["plans_balance_deduct_title"] = "Apply invite balance"; d["plans_balance_available_fmt"] = "Available %1$@ USDT";
            d["plans_agreement"] = "Payment means you agree to the Terms · USDT-TRC20"; d["plans_login_to_buy"] = "Log in to buy";
            d["plans_device_traffic_fmt"] = "%1$d devices · %2$@";
            d["plan_cta_open"] = "Get %1$@ · %2$@ USDT";
            d["pay_channel_title"] = "Payment method";
            d["traffic_unlimited"] = "Unlimited data";
            d["plan_trial_badge"] = "Trial";
            d["invite_title"] = "Invite friends"; d["invite_my_code"] = "My invite code"; d["invite_share_link"] = "Share invite link";
            d["invite_share_text_fmt"] = "I'm using 最强VPN — secure & fast. Sign up for bonus time: %1$@";
            d["invite_guest_title"] = "Invite · dual rewards"; d["invite_guest_sub"] = "Log in to get your invite code";
            d["invite_guest_btn"] = "Log in for invite code";
            d["invite_summary_fmt"] = "%1$d invited · %2$d paid";
            d["invite_hours_fmt"] = "%1$d hrs"; d["invite_total_label"] = "Bonus hours earned"; d["invite_balance_label"] = "Balance (USDT)";
            d["invite_rules"] = "Reward rules";
            d["invite_friend_signup"] = "Friend signs up"; d["invite_give"] = "+"; d["invite_hours_unit"] = "hrs";
            d["invite_signup_desc_fmt"] = "Earn %1$d hours membership per invite";
            // The empty "invite_return" is stored deliberately and is returned as is, so the
            // English layout shows no word where the Chinese text shows one.
            d["invite_friend_firstpay"] = "Friend's first payment"; d["invite_return"] = ""; d["invite_firstpay_desc"] = "USDT rebate from order amount · usable for plans";
            d["invite_bonus_title"] = "Both sides win"; d["invite_bonus_desc_fmt"] = "When a friend buys, you also get %1$d%% of that plan duration";
            d["invite_bonus_badge_fmt"] = "+%1$d%%";
            d["invite_records"] = "Invite records"; d["invite_balance_logs"] = "Balance history"; d["invite_view_all_fmt"] = "View all (%1$d) ›";
            d["toast_invite_copied"] = "Invite code copied"; d["toast_invite_link_copied"] = "Invite link copied";
            d["toast_invite_cfg_failed"] = "Invite config failed. Check network.";
            d["settings_proxy_tip"] = "Uses system HTTP proxy to local xray. Most apps follow it automatically.";
            d["settings_proxy"] = "Proxy"; d["settings_general"] = "General";
            d["settings_dns"] = "DNS server"; d["settings_dns_desc"] = "Faster resolve, less pollution";
            d["dns_picker_desc"] = "Pick DNS for domain resolve. Alibaba for CN; Cloudflare/Google for cross-border.";
            d["dns_hint"] = "Reconnect VPN for DNS changes to take effect";
            d["dns_system_default"] = "System Default"; d["dns_google"] = "Google (8.8.8.8)"; d["dns_cloudflare"] = "Cloudflare (1.1.1.1)";
            d["dns_alibaba"] = "Alibaba (223.5.5.5)"; d["dns_quad9"] = "Quad9 (9.9.9.9)";
            d["support_online"] = "Live chat"; d["support_online_status"] = "Online"; d["support_hours"] = "Hours";
            d["support_fallback"] = "Please contact support via the website.";
            d["support_telegram"] = "Telegram"; d["support_desc"] = "Need help? We're here for you.";
            d["support_safe_tip"] = "Support never asks for your password. Keep it private.";
            d["session_expired"] = "Session expired. Please log in again.";
            d["account_title"] = "Me"; d["account_vip_badge"] = "VIP"; d["account_not_open"] = "Not active";
            d["account_renew"] = "Renew"; d["account_open_now"] = "Get VIP"; d["account_expire_fmt"] = "Expires %1$@";
            d["account_used_pct_fmt"] = "Used %1$d%% · monthly reset"; d["account_devices_fmt"] = "%1$d / %2$d";
            d["account_traffic_month"] = "Data this month"; d["account_online_devices"] = "Online devices"; d["account_recent_orders"] = "Recent orders";
            d["account_section_account"] = "Account"; d["account_change_pwd"] = "Change password";
            d["account_logout_others"] = "Log out other devices"; d["account_logout"] = "Log out"; d["account_proxy_settings"] = "Proxy & general settings";
            d["account_guest_sub"] = "Log in to manage membership, data and devices"; d["account_guest_login"] = "Log in / Sign up";
            d["change_pwd_title"] = "Change password"; d["change_pwd_old"] = "Current password"; d["change_pwd_new"] = "New password"; d["change_pwd_ok"] = "Password changed";
            d["order_status_0"] = "Unpaid"; d["order_status_1"] = "Paid"; d["order_status_2"] = "Cancelled"; d["order_status_3"] = "Refunded";
            d["settings"] = "Settings"; d["language"] = "Language"; d["website"] = "Website"; d["privacy_policy"] = "Privacy"; d["about"] = "About";
            d["common_copy"] = "Copy"; d["common_cancel"] = "Cancel"; d["common_confirm"] = "Confirm"; d["common_ok"] = "OK"; d["common_please_wait"] = "Please wait…";
            d["common_usdt_amount_fmt"] = "%1$@ USDT";
            d["common_view_all"] = "View all";
            d["pay_title"] = "Pay"; d["pay_amount"] = "Amount due"; d["pay_copy_address"] = "Copy address";
            d["pay_open_link"] = "Pay now"; d["pay_waiting"] = "Waiting for confirmation…"; d["pay_scan_hint"] = "Scan with your wallet";
            d["pay_scan_hint_screenshot"] = "Screenshot, then scan the QR from your gallery";
            d["pay_scan_hint_pc"] = "Scan the QR on this screen with your wallet. If nothing happens, screenshot it and pick the image from Scan → Album.";
            d["pay_scan_hint_pc_app"] = "Scan the QR on this screen with %1$@. If nothing happens, screenshot it and pick the image from %1$@ Scan → Album.";
            d["pay_address_label_fmt"] = "%1$@ · %2$@ address";
            d["pay_notice"] = "Transfer the exact amount. Membership activates after confirmation.";
            d["pay_redirect_hint"] = "You will open a third-party checkout to pay."; d["pay_cny_realtime"] = "CNY (live rate)"; d["pay_success"] = "Paid. Membership activated";
            d["support_title"] = "Support";
            d["proxy_mode_global"] = "Global mode"; d["proxy_mode_global_short"] = "System proxy (Win7 friendly)"; d["proxy_mode_desc"] = "On: all traffic via proxy. Off: smart routing only.";
            d["lang_zh"] = "简体中文"; d["lang_en"] = "English"; d["copied"] = "Copied";
            d["login_ok"] = "Logged in"; d["logout_ok"] = "Logged out";
            d["vm_no_server"] = "Cannot reach server. Check network.";
            d["tray_show"] = "Show 最强VPN"; d["tray_exit"] = "Exit";
            d["update_title"] = "Update available"; d["update_now"] = "Update now";
            d["device_limit_title"] = "Device limit reached"; d["device_limit_msg"] = "Max online devices reached. Use Reset password to force other devices offline.";
        }
    }
}
