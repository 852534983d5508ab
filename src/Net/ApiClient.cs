/*
 * Resolves a backend base address at runtime and sends JSON requests to it, turning every outcome
 * into an ApiResult or a plain value instead of throwing. FetchCdnUrl downloads a config document
 * from each mirror in turn and takes its data field as a candidate host. It keeps that host only
 * if the host's health endpoint answers code 0, and caches it in _cdnUrl for all later calls. Call
 * resolves that address on demand, adds device and bearer headers from SessionStore, and unwraps
 * the code/message/data envelope, which CallTyped, CallList and CallVoid then map per endpoint. A
 * 401 clears the stored token and raises OnUnauthorized.
 */
using System;
using System.Collections.Generic;
using System.Net;
using System.Net.Http;
using System.Security.Authentication;
using System.Text;
using System.Threading;
using TeldaLio.App;
using TeldaLio.Model;

namespace TeldaLio.Net
{
    /// <summary>统一 API 响应（保留以备扩展）。</summary>
    public class ApiResult<T>
    {
        /// <summary>
        /// 0 means success, both to Ok and to the wrappers. -1 is set locally for transport, parse
        /// and address failures. Other values come from the server's code field.
        /// </summary>
        public int Code;
        public string Message = "";
        public T Data;

        public bool Ok => Code == 0;

        public static ApiResult<T> Fail(string msg)
            => new ApiResult<T> { Code = -1, Message = msg ?? "" };

        public static ApiResult<T> Success(T data)
            => new ApiResult<T> { Code = 0, Data = data };
    }

    /// <summary>
    /// API 客户端 —— 手机端 WebClient 的 C# 等价物（System.Net.Http）。
    /// 行为完全对齐 APIClient.kt：OSS → baseurl-vip.json → WSWG health → Bearer 请求。
    /// Call() 返回 Json.Null 表示网络/解析失败，上层方法返回 null 而不是抛异常。
    /// </summary>
    public class ApiClient
    {
        private const string HealthPath = "/api/v1/health";
        /// <summary>
        /// Fallback config documents, used only when TELDALIO_CONFIG_URL is unset or empty.
        /// </summary>
        private static readonly string[] OssUrls = {
            "https://config-a.example/baseurl-vip.json",
            "https://config-b.example/baseurl-vip.json"
        };

        private readonly SessionStore _session;
        private readonly HttpClient _http;
        /// <summary>
        /// Null until FetchCdnUrl succeeds. It is volatile so that the unlocked fast-path check
        /// sees a value published by another thread.
        /// </summary>
        private volatile string _cdnUrl;   // 已验证的后端地址
        private readonly object _cdnLock = new object();
        /// <summary>
        /// Invoked on whichever thread made the failing call, after the token has been cleared.
        /// </summary>
        public Action OnUnauthorized;      // 后端返回 401 时触发（对齐 UnauthorizedInterceptor）

        static ApiClient()
        {
            // 兼容老旧 Windows（TLS1.0/1.1 已关闭环境）
            try { ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12; } catch { }
            // A process-wide setting, so it affects every connection in the process, not just this
            // client's.
            ServicePointManager.DefaultConnectionLimit = 32;
        }

        public ApiClient(SessionStore session)
        {
            _session = session;
            // UseProxy false sends requests directly and ignores system proxy settings. Redirects
            // are followed, so a config URL that redirects still yields a 2xx body.
            var handler = new HttpClientHandler
            {
                AllowAutoRedirect = true,
                UseProxy = false
            };
            // 25 s is the ceiling for every request. HttpGetString's own token can only shorten
            // it, as with the 5 s health check.
            _http = new HttpClient(handler) { Timeout = TimeSpan.FromSeconds(25) };
        }

        /// <summary>
        /// Null until a mirror lookup succeeds. Nothing in this class resets it once set, so a host
        /// chosen earlier stays in use.
        /// </summary>
        public string BaseUrl => _cdnUrl;

        /// <summary>模糊获取可用后端地址：OSS → 解析 data → 再用 URL 请求健康检查验证</summary>
        public bool FetchCdnUrl()
        {
            // 已有已验证的有效 URL 则不重复获取
            if (!string.IsNullOrEmpty(_cdnUrl)) return true;

            // 串行化：并发线程不会各自再打一轮 OSS
            lock (_cdnLock)
            {
                // Second check inside the lock: a thread that waited here returns the address
                // another thread just stored instead of repeating the loop.
                if (!string.IsNullOrEmpty(_cdnUrl)) return true;

                // Mirrors are tried in order; a failed download, bad JSON or unhealthy backend
                // moves on to the next.
                // TELDALIO_CONFIG_URL (comma-separated) replaces the built-in mirrors when set.
                string configUrls = Environment.GetEnvironmentVariable("TELDALIO_CONFIG_URL");
                // The split trims each entry and drops empty ones, so "a, ,b" tries a and then b.
                foreach (var ossUrl in string.IsNullOrEmpty(configUrls) ? OssUrls : configUrls.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries))
                {
                    try
                    {
                        string body = HttpGetString(ossUrl, 15);
                        if (body == null) continue;
                        var json = Json.Parse(body);
                        // The config document signals success with 200, while the health endpoint
                        // uses 0. A missing code becomes -1 and fails either test.
                        int code = json["code"].Int(-1);
                        string data = json["data"].Str("");
                        if (code == 200 && !string.IsNullOrEmpty(data) && CheckHealth(data))
                        {
                            // Trailing slashes are removed so base + "/api/..." joins with one
                            // slash, e.g. "host/" becomes "host".
                            _cdnUrl = TrimSlash(data);
                            return true;
                        }
                    }
                    catch { }
                }
                // Nothing is cached on failure, so the next EnsureBase call runs the whole mirror
                // loop again.
                return false;
            }
        }

        /// <summary>用后端 URL 请求健康检查接口验证（对齐 Kotlin checkHealth）</summary>
        private bool CheckHealth(string baseUrl)
        {
            try
            {
                string url = TrimSlash(baseUrl) + HealthPath;
                string body = HttpGetString(url, 5);
                if (body == null) return false;
                var json = Json.Parse(body);
                return json["code"].Int(-1) == 0;
            }
            catch { return false; }
        }

        /// <summary>
        /// Every Call passes through here first, so the first request also pays for the mirror
        /// lookup. It returns null when no host can be resolved.
        /// </summary>
        private string EnsureBase()
        {
            if (string.IsNullOrEmpty(_cdnUrl) && !FetchCdnUrl()) return null;
            return _cdnUrl;
        }

        private static string TrimSlash(string s)
            => s == null ? "" : s.TrimEnd('/');

        private string HttpGetString(string url, int timeoutSec)
        {
            try
            {
                using (var cts = new CancellationTokenSource(TimeSpan.FromSeconds(timeoutSec)))
                using (var msg = new HttpRequestMessage(HttpMethod.Get, url))
                using (var resp = _http.SendAsync(msg, HttpCompletionOption.ResponseContentRead, cts.Token)
                                        .GetAwaiter().GetResult())
                {
                    // Any status outside 200–299 counts as failure, e.g. 404 / 100 = 4 returns
                    // null.
                    if ((int)resp.StatusCode / 100 != 2) return null;
                    return resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                }
            }
            catch { return null; }
        }

        private void ApplyHeaders(HttpRequestMessage req)
        {
            req.Headers.TryAddWithoutValidation("X-Device-ID", DeviceInfo.DeviceId());
            req.Headers.TryAddWithoutValidation("Accept-Language", DeviceInfo.Language());
            // 对齐手机端 ApiInterceptor：用 zh/en（不是 lang）
            req.Headers.TryAddWithoutValidation("X-Device-Language", DeviceInfo.Language().StartsWith("zh") ? "zh" : "en");
            req.Headers.TryAddWithoutValidation("X-Platform", "windows");
            // UTF-8 编码，对齐 Kotlin URLEncoder.encode(model, "UTF-8")
            req.Headers.TryAddWithoutValidation("X-Device-Model", Uri.EscapeDataString(DeviceInfo.DeviceModel()));
            // 对齐手机端 BuildConfig.VERSION_NAME
            req.Headers.TryAddWithoutValidation("X-App-Version", AppVersion.Version);
            // 登录用户携带 Bearer token（对齐手机端 ApiInterceptor）
            string token = _session.GetToken();
            // With no stored token the header is left out and the request goes out anonymous.
            if (!string.IsNullOrEmpty(token))
                req.Headers.TryAddWithoutValidation("Authorization", "Bearer " + token);
        }

        /// <summary>
        /// 通用请求（响应体作 JSON 解析）：
        /// 返回 data JSON（Json.Null=失败）；code/message 通过 out 参数回传。
        /// </summary>
        private Json Call(string method, string path, string bodyJson,
                          out int code, out string message)
        {
            // These defaults stand if anything below returns early; code -1 makes every wrapper
            // treat the call as failed.
            code = -1;
            message = "";
            string baseUrl = EnsureBase();
            if (baseUrl == null)
            {
                message = "无法获取服务器地址，请检查网络后重试";
                return Json.Null;
            }

            try
            {
                using (var req = new HttpRequestMessage(new HttpMethod(method.ToUpperInvariant()), baseUrl + path))
                {
                    ApplyHeaders(req);
                    // Every method other than exactly "GET" carries a JSON body, "{}" when none is
                    // given. So logout and ping send an empty object.
                    if (method != "GET")
                    {
                        string body = string.IsNullOrEmpty(bodyJson) ? "{}" : bodyJson;
                        req.Content = new StringContent(body, Encoding.UTF8, "application/json");
                    }

                    // No per-call token here, so only the client's 25 s Timeout bounds it; a
                    // timeout surfaces through the catch below.
                    using var resp = _http.SendAsync(req).GetAwaiter().GetResult();

                    // 对齐 Kotlin UnauthorizedInterceptor：401 → 清 token + 回调
                    if (resp.StatusCode == HttpStatusCode.Unauthorized)
                    {
                        // The token is cleared before the callback runs, so a handler that checks
                        // IsLoggedIn already sees false.
                        _session.Clear();
                        OnUnauthorized?.Invoke();
                        message = "登录已失效，请重新登录";
                        return Json.Null;
                    }

                    string text = resp.Content.ReadAsStringAsync().GetAwaiter().GetResult();
                    var json = Json.Parse(text);
                    // A non-JSON body, such as an HTML error page, leaves code at -1.
                    if (json.IsNull)
                    {
                        message = "服务器响应异常";
                        return Json.Null;
                    }
                    code = json["code"].Int(-1);
                    message = json["message"].Str("");
                    // This can be Json.Null even with code 0 when the envelope has no data field;
                    // the wrappers check for that.
                    return json["data"];
                }
            }
            catch (Exception ex)
            {
                message = ex.Message ?? "网络错误";
                return Json.Null;
            }
        }

        private ApiResult<T> CallTyped<T>(string method, string path, string bodyJson,
                                          Func<Json, T> map)
        {
            int code; string message;
            Json data = Call(method, path, bodyJson, out code, out message);
            // Code and message are copied even on failure so callers can show the server's text.
            // Data stays default(T) unless code is 0, a mapper is given and data is present, so Ok
            // can be true while Data is null.
            var res = new ApiResult<T> { Code = code, Message = message };
            if (code == 0 && map != null && !data.IsNull)
                res.Data = map(data);
            return res;
        }

        private ApiResult<List<T>> CallList<T>(string method, string path, string bodyJson,
                                               Func<Json, T> map)
        {
            int code; string message;
            Json data = Call(method, path, bodyJson, out code, out message);
            // Data is always a list, empty on failure or when data is not an array, so callers can
            // iterate without a null check.
            var res = new ApiResult<List<T>> { Code = code, Message = message, Data = new List<T>() };
            if (code == 0 && data.Type == Json.Kind.Array)
            {
                foreach (var it in data.Items) res.Data.Add(map(it));
            }
            return res;
        }

        private ApiResult<bool> CallVoid(string method, string path, string bodyJson)
        {
            int code; string message;
            Call(method, path, bodyJson, out code, out message);
            // Data simply mirrors Ok for endpoints that return nothing useful.
            return new ApiResult<bool> { Code = code, Message = message, Data = code == 0 };
        }

        // ---------------------- auth ----------------------

        public ApiResult<AuthResult> Login(string account, string password)
            => CallTyped("POST", "/api/v1/client/auth/login",
                Json.Object("account", account, "password", password),
                AuthResult.From);

        public ApiResult<AuthResult> Register(string account, string password, string inviteCode)
            => CallTyped("POST", "/api/v1/client/auth/register",
                Json.Object("account", account, "password", password, "invite_code", inviteCode ?? ""),
                AuthResult.From);

        public ApiResult<bool> SendEmailCode(string email, string scene)
            => CallVoid("POST", "/api/v1/client/auth/send-code",
                Json.Object("email", email, "scene", scene));

        public ApiResult<bool> ForgotReset(string email, string code, string newPassword)
            => CallVoid("POST", "/api/v1/client/auth/forgot-reset",
                Json.Object("email", email, "code", code, "new_password", newPassword));

        public ApiResult<Account> GetMe()
            => CallTyped("GET", "/api/v1/client/me", null, Account.From);

        public ApiResult<bool> ChangePassword(string oldPwd, string newPwd)
            => CallVoid("PUT", "/api/v1/client/auth/password",
                Json.Object("old_password", oldPwd, "new_password", newPwd));

        public ApiResult<bool> Logout()
            => CallVoid("POST", "/api/v1/client/auth/logout", null);

        public ApiResult<bool> LogoutOthers()
            => CallVoid("POST", "/api/v1/client/auth/logout-others", null);

        // ---------------------- 线路 ----------------------

        public ApiResult<LinesData> GetLines(long nodesVersion)
            => CallTyped("GET", "/api/v1/client/config?nodes_version=" + nodesVersion, null, LinesData.From);

        public ApiResult<LinesData> GetPublicLines()
            => CallTyped("GET", "/api/v1/public/lines", null, LinesData.From);

        public ApiResult<ConnectInfo> Connect(string lineId)
            => CallTyped("GET", "/api/v1/client/connect?line_id=" + lineId, null, ConnectInfo.From);

        public ApiResult<bool> Ping()
            => CallVoid("POST", "/api/v1/client/ping", null);

        // ---------------------- 订阅 / 订单 ----------------------

        public ApiResult<List<Plan>> GetPlans()
            => CallList("GET", "/api/v1/client/plans", null, Plan.From);

        public ApiResult<List<Plan>> GetPublicPlans()
            => CallList("GET", "/api/v1/public/plans", null, Plan.From);

        public ApiResult<List<PayChannel>> GetPayChannels()
            => CallList("GET", "/api/v1/client/pay-channels", null, PayChannel.From);

        public ApiResult<OrderResult> CreateOrder(string planCode, bool useBalance, string channelCode)
            => CallTyped("POST", "/api/v1/client/orders",
                Json.Object("plan_code", planCode, "use_balance", useBalance, "channel_code", channelCode ?? ""),
                OrderResult.From);

        public ApiResult<OrderItem> GetOrder(string orderNo)
            => CallTyped("GET", "/api/v1/client/orders/" + orderNo, null, OrderItem.From);

        public ApiResult<InviteData> GetInvite()
            => CallTyped("GET", "/api/v1/client/invite", null, InviteData.From);

        public ApiResult<List<OrderItem>> ListOrders()
            => CallList("GET", "/api/v1/client/orders", null, OrderItem.From);

        public AppConfigData GetAppConfig()
        {
            var res = CallTyped("GET", "/api/v1/client/app-config", null, AppConfigData.From);
            // Drops code and message; callers only see an object or null.
            return res.Ok ? res.Data : null;
        }

        public UpdateInfo CheckUpdate()
        {
            int code; string msg;
            Json data = Call("GET", "/api/v1/client/check-update", null, out code, out msg);
            // Bypasses ApiResult. Any failure, including a 401 or a missing data field, returns
            // null.
            if (code != 0 || data.IsNull) return null;
            return UpdateInfo.From(data);
        }

        // ---------------------- 上报 ----------------------

        public void ReportDevice()
        {
            string body = Json.Object(
                "platform", "windows",
                "os_version", DeviceInfo.OsVersion(),
                "device_model", DeviceInfo.DeviceModel(),
                "app_version", AppVersion.Version,
                "version_code", AppVersion.VersionCode);
            int code; string msg;
            // The outcome is ignored, so a failed report is dropped without notice.
            Call("POST", "/api/v1/client/report-device", body, out code, out msg);
        }

        /// <summary>崩溃上报 → POST /api/v1/client/crash-report，返回是否成功</summary>
        public bool SubmitCrash(string bodyJson)
        {
            int code; string msg;
            Call("POST", "/api/v1/client/crash-report", bodyJson, out code, out msg);
            // Only server code 0 counts; transport errors leave code at -1 and give false.
            return code == 0;
        }
    }
}
