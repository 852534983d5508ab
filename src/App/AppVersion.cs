/*
 * Fixed app identity, version numbers and the SOCKS and HTTP ports the local proxy core listens
 * on.
 */
namespace TeldaLio.App {
    public static class AppVersion {
        public const string Name = "最强VPN";
        public const string Version = "3.0.10";
        public const int VersionCode = 310;
        public const string Website = "https://teldalio.example";
        public const int SocksPort = 10808;
        public const int HttpPort = 10809;
    }
}
