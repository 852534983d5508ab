/*
 * Drives the login overlay as one panel whose content BuildUi rebuilds for the current mode: log
 * in, register or reset password. Each submit handler trims and checks its fields, showing the
 * first failing rule as a toast, then goes through Request, which allows one server call at a time
 * and runs the success action on the UI thread. Log in and register pass their reply to the main
 * window. In reset mode a send-code control starts a 60-second countdown on a shared timer that
 * keeps running across rebuilds. A successful reset returns to log-in mode with the email
 * pre-filled.
 */
using System;
using System.Text.RegularExpressions;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Threading;
using TeldaLio.App;
using TeldaLio.I18nNs;
using TeldaLio.Model;
using TeldaLio.Net;
using TeldaLio.Ui.Controls;

namespace TeldaLio.Ui.Views
{
    /// <summary>
    /// 登录浮层 —— 登录 / 注册 / 找回密码，三种模式共用一个面板。
    /// </summary>
    public class LoginView : ViewBase
    {
        enum Mode { Login, Register, Forgot }

        /// <summary>
        /// Applied only when registering: 4 to 20 letters, digits or underscores. "ab_1" passes;
        /// "abc" and "a-bc" fail. Logging in accepts any non-empty account or email.
        /// </summary>
        private static readonly Regex AccountRule = new Regex("^[A-Za-z0-9_]{4,20}$");
        private const int ResendSeconds = 60;

        private readonly StackPanel _body = new StackPanel();
        private Mode _mode = Mode.Login;
        /// <summary>
        /// Set while a request is in flight, so a second submit is ignored until it returns.
        /// </summary>
        private bool _busy;
        /// <summary>
        /// Seconds left before another code may be sent; 0 means sending is allowed. Neither
        /// BuildUi nor Reset clears it, so returning to reset mode mid-countdown shows the
        /// remaining seconds.
        /// </summary>
        private int _countdown;
        /// <summary>
        /// Created on the first countdown and reused after that, so its Tick handler is attached
        /// only once.
        /// </summary>
        private DispatcherTimer _timer;
        /// <summary>
        /// Exists only while reset mode is built. BuildUi nulls it first, so timer ticks in other
        /// modes update nothing.
        /// </summary>
        private TextBlock _sendText;

        /// <summary>
        /// Each build assigns only its own mode's fields; the others keep controls from an earlier
        /// build, or null. Every handler reads only the fields of the mode that shows its button.
        /// </summary>
        private Field _account, _pwd, _pwd2, _invite, _email, _code, _newPwd;

        public LoginView(MainWindow main) : base(main)
        {
            ScrollViewer scroll = new ScrollViewer
            {
                VerticalScrollBarVisibility = ScrollBarVisibility.Hidden,
                HorizontalScrollBarVisibility = ScrollBarVisibility.Disabled,
                Content = _body,
                Background = Theme.BgBrush,
            };
            _body.Margin = new Thickness(24, 20, 24, 24);
            Children.Add(scroll);
            // A language change rebuilds the panel in the current mode; typed values are dropped.
            I18n.Instance.LangChanged += BuildUi;
            BuildUi();
        }

        /// <summary>
        /// Called each time the overlay opens: log-in mode with empty fields.
        /// </summary>
        public void Reset()
        {
            // Returns to log-in mode with new empty fields; `_countdown` and `_busy` carry over
            // unchanged.
            _mode = Mode.Login;
            BuildUi();
        }

        private void SetMode(Mode m)
        {
            _mode = m;
            BuildUi();
        }

        private void BuildUi()
        {
            I18n i = I18n.Instance;
            _body.Children.Clear();
            // Cleared before the rebuild; only the reset branch sets it again, through CodeRow.
            _sendText = null;
            if (_mode == Mode.Register)
            {
                _body.Children.Add(Widgets.HeaderClose(i.T("login_create_account"), Main.HideOverlay));
                _body.Children.Add(SpacerV(20));
                _account = AddField(i.T("login_field_account"), false);
                _pwd = AddField(i.T("login_field_pwd"), true);
                _pwd2 = AddField(i.T("login_field_pwd_confirm"), true);
                _invite = AddField(i.T("login_field_invite"), false);
                AddButton(i.T("login_register"), OnRegister);
                _body.Children.Add(Link(i.T("login_has_account"), delegate { SetMode(Mode.Login); }));
            }
            else if (_mode == Mode.Forgot)
            {
                _body.Children.Add(Widgets.HeaderClose(i.T("login_forgot_title"), Main.HideOverlay));
                TextBlock sub = Fonts.Regular(i.T("login_forgot_sub"), 13, Theme.MutedBrush);
                sub.TextWrapping = TextWrapping.Wrap;
                sub.Margin = new Thickness(2, 8, 2, 0);
                _body.Children.Add(sub);
                _body.Children.Add(SpacerV(20));
                _email = AddField(i.T("login_field_email"), false);
                // CodeRow also assigns `_code` and the send-code text block.
                _body.Children.Add(CodeRow(i.T("login_field_code")));
                _newPwd = AddField(i.T("login_field_new_pwd"), true);
                AddButton(i.T("login_submit_reset"), OnReset);
                _body.Children.Add(Link(i.T("login_has_account"), delegate { SetMode(Mode.Login); }));
            }
            else
            {
                _body.Children.Add(Widgets.HeaderClose(i.T("login_welcome_back"), Main.HideOverlay));
                _body.Children.Add(SpacerV(20));
                _account = AddField(i.T("login_field_account_or_email"), false);
                _pwd = AddField(i.T("login_field_pwd"), true);
                AddButton(i.T("login_login"), OnLogin);
                _body.Children.Add(Link(i.T("login_forgot"), delegate { SetMode(Mode.Forgot); }));
                _body.Children.Add(Link(i.T("login_no_account"), delegate { SetMode(Mode.Register); }));
            }
        }

        private static FrameworkElement SpacerV(double h)
        {
            return new Border { Height = h };
        }

        private Field AddField(string label, bool isPassword)
        {
            Field f = new Field(label, isPassword);
            _body.Children.Add(f);
            return f;
        }

        private void AddButton(string text, Action onClick)
        {
            Border b = Widgets.GradButton(text, onClick, true);
            b.Margin = new Thickness(0, 8, 0, 6);
            _body.Children.Add(b);
        }

        private FrameworkElement Link(string text, Action onClick)
        {
            TextBlock t = Fonts.Semi(text, 13.5, Theme.GoodBrush);
            t.HorizontalAlignment = HorizontalAlignment.Center;
            t.Margin = new Thickness(0, 12, 0, 0);
            return Widgets.OnClick(t, onClick);
        }

        /// <summary>
        /// The code field with the send-code control to its right, level with the input box.
        /// </summary>
        private FrameworkElement CodeRow(string label)
        {
            Grid g = new Grid();
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = new GridLength(1, GridUnitType.Star) });
            g.ColumnDefinitions.Add(new ColumnDefinition { Width = GridLength.Auto });
            _code = new Field(label, false);
            g.Children.Add(_code);

            // Starts empty; UpdateSendText below fills in the label and colour for the current
            // countdown.
            _sendText = Fonts.Bold("", 13.5, Theme.GoodBrush);
            _sendText.HorizontalAlignment = HorizontalAlignment.Center;
            _sendText.VerticalAlignment = VerticalAlignment.Center;
            Border send = new Border
            {
                Height = 50,
                MinWidth = 112,
                CornerRadius = new CornerRadius(14),
                Background = Theme.SoftBrush,
                Padding = new Thickness(12, 0, 12, 0),
                Margin = new Thickness(10, 0, 0, 12),
                VerticalAlignment = VerticalAlignment.Bottom,
                Child = _sendText,
            };
            Widgets.OnClick(send, OnSendCode);
            Grid.SetColumn(send, 1);
            g.Children.Add(send);
            UpdateSendText();
            return g;
        }

        private void UpdateSendText()
        {
            if (_sendText == null) return;
            I18n i = I18n.Instance;
            // With 42 seconds left this shows the resend format with 42 in the faint colour; at 0
            // it shows the send-code text in the good colour.
            _sendText.Text = _countdown > 0 ? i.F("login_resend_fmt", _countdown) : i.T("login_send_code");
            _sendText.Foreground = _countdown > 0 ? Theme.FaintBrush : Theme.GoodBrush;
        }

        private void StartCountdown()
        {
            // Every start resets the count to the full 60 seconds and shows it at once, before the
            // first tick.
            _countdown = ResendSeconds;
            UpdateSendText();
            if (_timer == null)
            {
                _timer = new DispatcherTimer { Interval = TimeSpan.FromSeconds(1) };
                _timer.Tick += delegate
                {
                    _countdown--;
                    // Clamped at 0 and the timer stopped, so after 60 ticks the send-code label is
                    // back and no further ticks arrive.
                    if (_countdown <= 0) { _countdown = 0; _timer.Stop(); }
                    UpdateSendText();
                };
            }
            // Runs on every call, starting a new countdown whether the timer was just created or
            // stopped earlier.
            _timer.Start();
        }

        // ---------- 校验 ----------
        private bool Check(bool ok, string errKey)
        {
            if (!ok) Main.ShowToast(I18n.Instance.T(errKey));
            return ok;
        }

        /// <summary>
        /// Only requires a non-empty string containing "@": "a@" passes, and the server does the
        /// real check.
        /// </summary>
        private static bool IsEmail(string s)
        {
            return !string.IsNullOrEmpty(s) && s.Contains("@");
        }

        // ---------- 提交 ----------
        private void OnLogin()
        {
            // The account is trimmed but the password is not, so spaces around a password are sent
            // as typed.
            string account = _account.Value.Trim();
            string pwd = _pwd.Value;
            if (!Check(account.Length > 0, "login_err_account")) return;
            if (!Check(pwd.Length >= 6, "login_err_pwd")) return;
            Request(delegate { return AppCtx.Api.Login(account, pwd); }, Main.AfterLogin);
        }

        private void OnRegister()
        {
            string account = _account.Value.Trim();
            string pwd = _pwd.Value;
            string invite = _invite.Value.Trim();
            // The checks run in this order, so an invalid account is reported before any password
            // problem. The invite is trimmed and may be empty.
            if (!Check(AccountRule.IsMatch(account), "login_err_account")) return;
            if (!Check(pwd.Length >= 6, "login_err_pwd")) return;
            if (!Check(pwd == _pwd2.Value, "login_err_pwd_mismatch")) return;
            Request(delegate { return AppCtx.Api.Register(account, pwd, invite); }, Main.AfterLogin);
        }

        /// <summary>
        /// Every request runs off the UI thread, one at a time: success hands the data on, on the
        /// UI thread; failure shows the server's message.
        /// </summary>
        private void Request<T>(Func<ApiResult<T>> call, Action<T> onOk)
        {
            // The flag is shared by every request in the panel, so a send-code tap while a reset
            // is in flight is ignored without a toast.
            if (_busy) return;
            _busy = true;
            Main.Run(delegate
            {
                ApiResult<T> r = call();
                Dispatch.OnUi(delegate
                {
                    _busy = false;
                    // Success needs both Ok and data. When T is a value type the null test always
                    // passes; otherwise Ok with null data falls through to the toast.
                    if (r.Ok && r.Data != null) onOk(r.Data);
                    else Main.ShowToast(string.IsNullOrEmpty(r.Message) ? "-" : r.Message);
                });
            });
        }

        private void OnSendCode()
        {
            // Taps during the countdown do nothing. The countdown starts only after the server
            // accepts, so a failed send can be retried at once.
            if (_countdown > 0) return;
            string email = _email.Value.Trim();
            if (!Check(IsEmail(email), "login_err_email")) return;
            Request(delegate { return AppCtx.Api.SendEmailCode(email, "forgot"); }, delegate
            {
                Main.ShowToast(I18n.Instance.T("login_code_sent"));
                StartCountdown();
            });
        }

        private void OnReset()
        {
            string email = _email.Value.Trim();
            string code = _code.Value.Trim();
            string pwd = _newPwd.Value;
            if (!Check(IsEmail(email), "login_err_email")) return;
            if (!Check(code.Length > 0, "login_err_code")) return;
            if (!Check(pwd.Length >= 6, "login_err_pwd")) return;
            // On success SetMode must run before the email is written: it builds new log-in
            // fields, and writing first would fill a field that is then thrown away.
            Request(delegate { return AppCtx.Api.ForgotReset(email, code, pwd); }, delegate
            {
                Main.ShowToast(I18n.Instance.T("login_reset_ok"));
                SetMode(Mode.Login);
                _account.Value = email;
            });
        }
    }
}
