/*
 * Checks the JSON that XrayConfigBuilder.Build makes from a ConnectInfo and the current DnsManager
 * choice by parsing it back and reading fields by path. The DNS choice is shared static state, so
 * each test leaves it at System.
 */
using TeldaLio.Model;
using TeldaLio.Net;
using TeldaLio.Vpn;
using Xunit;

namespace TeldaLio.Tests
{
    public class XrayConfigTests
    {
        /// <summary>
        /// Connection details stay fixed; only the TLS flag differs between tests.
        /// </summary>
        private static ConnectInfo Info(bool tls)
        {
            return new ConnectInfo { Server = "node.test", Port = 8443, Uuid = "u-1", Path = "/ws", Tls = tls };
        }

        [Fact]
        public void ChosenDnsAndConnectInfoGoIntoTheConfig()
        {
            try
            {
                // The cloudflare choice supplies both DNS servers checked below, in this order.
                DnsManager.Set(DnsManager.FromId("cloudflare"));
                Json cfg = Json.Parse(XrayConfigBuilder.Build(Info(true)));
                Assert.False(cfg.IsNull);
                Assert.Equal("1.1.1.1", cfg["dns"]["servers"].At(0).Str());
                Assert.Equal("1.0.0.1", cfg["dns"]["servers"].At(1).Str());

                Json proxy = cfg["outbounds"].At(0);
                Assert.Equal("vless", proxy["protocol"].Str());
                Json vnext = proxy["settings"]["vnext"].At(0);
                Assert.Equal("node.test", vnext["address"].Str());
                Assert.Equal(8443, vnext["port"].Int());
                Assert.Equal("u-1", vnext["users"].At(0)["id"].Str());
                Json stream = proxy["streamSettings"];
                Assert.Equal("ws", stream["network"].Str());
                Assert.Equal("/ws", stream["wsSettings"]["path"].Str());
                Assert.Equal("tls", stream["security"].Str());
                // With TLS on, the server name sent in the handshake is the node address itself.
                Assert.Equal("node.test", stream["tlsSettings"]["serverName"].Str());
                // The second inbound is fixed at 10809 whatever the connect info holds.
                Assert.Equal(10809, cfg["inbounds"].At(1)["port"].Int());
            }
            finally { DnsManager.Set(DnsManager.System); }
        }

        [Fact]
        public void SystemDnsAndNoTlsLeaveTheirBlocksOut()
        {
            // Setting null selects the System entry, and with System chosen Build writes no dns
            // block at all.
            DnsManager.Set(null);
            Assert.Same(DnsManager.System, DnsManager.Selected());
            Json cfg = Json.Parse(XrayConfigBuilder.Build(Info(false)));
            Assert.False(cfg.Has("dns"));
            Json stream = cfg["outbounds"].At(0)["streamSettings"];
            Assert.Equal("none", stream["security"].Str());
            Assert.False(stream.Has("tlsSettings"));
            // An id that is no longer listed falls back to the system default.
            Assert.Same(DnsManager.System, DnsManager.FromId("gone"));
        }
    }
}
