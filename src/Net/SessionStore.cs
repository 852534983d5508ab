/*
 * Keeps the login token in Prefs under one key. An empty token is stored by removing the key, and
 * IsLoggedIn only checks that a non-empty token exists.
 */
using TeldaLio.App;

namespace TeldaLio.Net
{
    /// <summary>会话存储（user_token）。对应手机端 SessionStore（SecurePrefs 明文存储）。</summary>
    public class SessionStore
    {
        private const string TokenKey = "user_token";

        public string GetToken() => Prefs.Get(TokenKey, "");

        public void SetToken(string token)
        {
            if (string.IsNullOrEmpty(token)) Prefs.Remove(TokenKey);
            else Prefs.Set(TokenKey, token);
        }

        public bool IsLoggedIn() => !string.IsNullOrEmpty(GetToken());

        public void Clear() => Prefs.Remove(TokenKey);
    }
}
