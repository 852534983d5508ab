/*
 * Connects and disconnects the tunnel. It checks login and membership, then a background task gets
 * connection details from the API, starts the xray core and switches the system proxy. While
 * connected, the API is pinged every minute. A shared attempt counter acts as a generation number:
 * each connect, line switch or disconnect increments it, and a background connect that sees a
 * newer value drops its work. State and error events are raised through Dispatch.OnUi.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using TeldaLio.App;
using TeldaLio.Model;
using TeldaLio.Net;

namespace TeldaLio.Vpn {
    public enum VpnState {
        Disconnected,
        Connecting,
        Connected,
        Disconnecting
    }

    /// <summary>connect/disconnect/toggle + 心跳。</summary>
    public class VpnController {
        private readonly ApiClient _api;
        private readonly XrayProcess _xray = new XrayProcess();

        private VpnState _state = VpnState.Disconnected;
        /// <summary>
        /// This is an int so Interlocked can set and clear it across threads; 1 means a connect was
        /// refused for lack of membership.
        /// </summary>
        private int _needVip;
        private int _attempt;
        private Timer _heartbeat;

        public event Action<VpnState> StateChanged;
        public event Action<string> ErrorRaised;

        public VpnController(ApiClient api) { _api = api; }

        public VpnState State { get { return _state; } }

        /// <summary>读取并清除「需要会员」标记。</summary>
        public bool ConsumeNeedVip() {
            // The exchange resets the flag to 0, so this returns true at most once per refusal.
            return Interlocked.Exchange(ref _needVip, 0) == 1;
        }

        public void Toggle() {
            VpnState s = _state;
            if (s == VpnState.Connected || s == VpnState.Connecting) Disconnect();
            else Connect();
        }

        public void Connect() {
            if (_state == VpnState.Connecting || _state == VpnState.Connected) return;
            if (!AppCtx.Session.IsLoggedIn()) { SetError("请先登录"); return; }
            Account acc = AppCtx.Account;
            // A null account skips this check, so only an account known not to be a member is
            // refused.
            if (acc != null && !acc.IsVip) { Interlocked.Exchange(ref _needVip, 1); SetError("请先开通会员"); return; }
            SetState(VpnState.Connecting);
            SetError("");
            // The incremented value is this attempt's token, which ConnectCore compares with
            // _attempt after each slow step.
            int attempt = Interlocked.Increment(ref _attempt);
            Task.Run(() => ConnectCore(attempt));
        }

        public void SelectLine(Line line) {
            if (line == null) return;
            AppCtx.SelectedLine = line;
            // If not connected, the line is only stored for the next connect; if connected, the
            // core is restarted on the new line.
            if (_state == VpnState.Connected) {
                SetState(VpnState.Connecting);
                int attempt = Interlocked.Increment(ref _attempt);
                Task.Run(() => {
                    try { _xray.Stop(); } catch { }
                    ConnectCore(attempt);
                });
            }
        }

        /// <summary>A disconnect or a newer connect bumps the attempt; this one then stops.</summary>
        private void ConnectCore(int attempt) {
            try {
                Line line = AppCtx.SelectedLine;
                string lineId = line != null ? line.Id : "0";
                ApiResult<ConnectInfo> r = _api.Connect(lineId);
                // Example: a connect holds token 5 and the user disconnects during the API call,
                // raising the counter to 6. Since 5 != 6, the result is dropped.
                if (attempt != Volatile.Read(ref _attempt)) return;
                if (!r.Ok || r.Data == null) {
                    _xray.Stop();
                    SystemProxy.DisableAndRestore();
                    Fail(string.IsNullOrEmpty(r.Message) ? "获取连接信息失败" : r.Message);
                    return;
                }
                ConnectInfo info = r.Data;
                // The server may hand back a different line than the one asked for, so the
                // selection is updated on the UI thread to match.
                if (line == null || info.LineId != line.Id) {
                    Line nl = new Line { Id = info.LineId, Name = info.LineName, CountryCode = info.CountryCode };
                    Dispatch.OnUi(delegate { AppCtx.SelectedLine = nl; });
                }
                string json = XrayConfigBuilder.Build(info);
                _xray.Start(json);
                SystemProxy.EnableLocalHttpProxy();
                // This check repeats because starting the core and proxy takes time; a stale
                // attempt undoes what it just set up.
                if (attempt != Volatile.Read(ref _attempt)) { _xray.Stop(); SystemProxy.DisableAndRestore(); return; }
                SetState(VpnState.Connected);
                try { _api.Ping(); } catch { }
                StartHeartbeat();
            } catch (Exception e) {
                _xray.Stop();
                SystemProxy.DisableAndRestore();
                Fail(string.IsNullOrEmpty(e.Message) ? "连接失败" : e.Message);
            }
        }

        public void Disconnect() {
            if (_state == VpnState.Disconnected || _state == VpnState.Disconnecting) return;
            // Incrementing first invalidates any running ConnectCore, so it cannot set the state
            // back to Connected.
            Interlocked.Increment(ref _attempt);
            StopHeartbeat();
            SetState(VpnState.Disconnecting);
            Task.Run(() => {
                // The proxy is restored and the state set to Disconnected even if stopping the
                // core throws.
                try { _xray.Stop(); }
                finally { SystemProxy.DisableAndRestore(); SetState(VpnState.Disconnected); }
            });
        }

        /// <summary>应用退出前静默断开。</summary>
        public void DisconnectQuietly() {
            Interlocked.Increment(ref _attempt);
            StopHeartbeat();
            try { _xray.Stop(); } finally {
                SystemProxy.DisableAndRestore();
                // The field is set directly, so StateChanged is not raised during exit.
                _state = VpnState.Disconnected;
            }
        }

        private void Fail(string msg) {
            StopHeartbeat();
            SetError(msg);
            SetState(VpnState.Disconnected);
        }

        private void StartHeartbeat() {
            StopHeartbeat();
            // The first ping comes after 60 seconds and then every 60. Ticks do nothing unless the
            // state is Connected, and ping errors are ignored.
            _heartbeat = new Timer(delegate {
                if (_state == VpnState.Connected) {
                    try { _api.Ping(); } catch { }
                }
            }, null, TimeSpan.FromSeconds(60), TimeSpan.FromSeconds(60));
        }

        private void StopHeartbeat() {
            Timer h = _heartbeat;
            _heartbeat = null;
            if (h != null) { try { h.Dispose(); } catch { } }
        }

        private void SetState(VpnState s) {
            _state = s;
            // The handler is copied so that a subscriber removed in the meantime cannot leave a
            // null to invoke.
            Action<VpnState> cb = StateChanged;
            if (cb != null) Dispatch.OnUi(delegate { cb(s); });
        }

        private void SetError(string msg) {
            Action<string> cb = ErrorRaised;
            if (cb != null) Dispatch.OnUi(delegate { cb(msg ?? ""); });
        }
    }
}
