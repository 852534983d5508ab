/*
 * Builds the xray JSON config as text from the server's connect info. Two loopback inbounds, SOCKS
 * with UDP and HTTP, feed a VLESS over WebSocket outbound. Private IPs and a fixed domain list go
 * direct, and unmatched traffic takes the first outbound, the proxy. A dns block is added only
 * when a non-system resolver is selected.
 */
using System.Text;
using TeldaLio.App;
using TeldaLio.Model;
using TeldaLio.Net;

namespace TeldaLio.Vpn {
    public static class XrayConfigBuilder {
        public static string Build(ConnectInfo info) {
            int socksPort = AppVersion.SocksPort;
            int httpPort = AppVersion.HttpPort;
            string server = info.Server ?? "";
            string uuid = info.Uuid ?? "";
            // A null or empty path falls back to /proxy.
            string path = string.IsNullOrEmpty(info.Path) ? "/proxy" : info.Path;
            string security = info.Tls ? "tls" : "none";

            StringBuilder sb = new StringBuilder();
            sb.Append('{');
            sb.Append(@"""log"":{""loglevel"":""warning""},");
            string dnsJson = BuildDns();
            // When BuildDns returns null, the dns key and its trailing comma are both left out, so
            // the JSON stays valid.
            if (dnsJson != null) sb.Append(@"""dns"":").Append(dnsJson).Append(',');

            sb.Append(@"""inbounds"":[");
            sb.Append(@"{""tag"":""socks-in"",""port"":").Append(socksPort).Append(@",""listen"":""127.0.0.1"",""protocol"":""socks"",")
              .Append(@"""settings"":{""udp"":true,""auth"":""noauth""},")
              .Append(@"""sniffing"":{""enabled"":true,""destOverride"":[""http"",""tls""]}},");
            sb.Append(@"{""tag"":""http-in"",""port"":").Append(httpPort).Append(@",""listen"":""127.0.0.1"",""protocol"":""http"",")
              .Append(@"""settings"":{""allowTransparent"":false}}");
            sb.Append(@"],");

            sb.Append(@"""outbounds"":[");
            sb.Append(@"{""tag"":""proxy"",""protocol"":""vless"",""settings"":{""vnext"":[{")
              .Append(@"""address"":").Append(Json.Encode(server)).Append(',')
              .Append(@"""port"":").Append(info.Port).Append(',')
              .Append(@"""users"":[{""id"":").Append(Json.Encode(uuid)).Append(@",""encryption"":""none"",""level"":0}]")
              .Append(@"}]},");
            sb.Append(@"""streamSettings"":{""network"":""ws"",""security"":").Append(Json.Encode(security)).Append(',')
              .Append(@"""wsSettings"":{""path"":").Append(Json.Encode(path))
              .Append(@",""headers"":{""Host"":").Append(Json.Encode(server)).Append(@"}}");
            // Without TLS, the tlsSettings object is omitted and security stays none.
            if (info.Tls) {
                sb.Append(@",""tlsSettings"":{""serverName"":").Append(Json.Encode(server))
                  .Append(@",""allowInsecure"":").Append(info.Insecure ? "true" : "false")
                  .Append(@",""fingerprint"":""chrome""}");
            }
            sb.Append(@"}},");
            sb.Append(@"{""tag"":""direct"",""protocol"":""freedom""},");
            sb.Append(@"{""tag"":""block"",""protocol"":""blackhole""}");
            sb.Append(@"],");

            sb.Append(@"""routing"":{""domainStrategy"":""AsIs"",""rules"":[");
            // geoip:private sends LAN and loopback addresses direct.
            sb.Append(@"{""type"":""field"",""ip"":[""geoip:private""],""outboundTag"":""direct""},");
            sb.Append(@"{""type"":""field"",""domain"":[")
              .Append(@"""domain:storage-bucket.example"",")
              .Append(@"""domain:r2.dev"",")
              .Append(@"""domain:teldalio.example"",")
              .Append(@"""domain:calnetix-alt.example"",")
              .Append(@"""domain:calnetix.example""")
              .Append(@"],""outboundTag"":""direct""}");
            sb.Append(@"]}");
            sb.Append('}');
            return sb.ToString();
        }

        private static string BuildDns() {
            DnsOption opt = DnsManager.Selected();
            // Returns null, meaning no dns section, for the system option or for an option with no
            // primary server.
            if (opt == DnsManager.System || string.IsNullOrEmpty(opt.Primary)) return null;
            StringBuilder sb = new StringBuilder();
            sb.Append(@"{""servers"":[").Append(Json.Encode(opt.Primary));
            if (!string.IsNullOrEmpty(opt.Secondary)) sb.Append(',').Append(Json.Encode(opt.Secondary));
            // Only IPv4 addresses are resolved.
            sb.Append(@"],""queryStrategy"":""UseIPv4""}");
            return sb.ToString();
        }
    }
}
