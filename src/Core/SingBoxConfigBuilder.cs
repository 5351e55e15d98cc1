/*
 * Turns a validated VpnProfile into a sing-box JSON configuration. It has a proxy outbound from
 * the profile, a TUN inbound capturing system traffic, an authenticated loopback mixed inbound,
 * DNS servers, and ordered route rules that send games, DirectServices domains and private
 * addresses directly and everything else through the proxy. BuildSelectionProbe calls Build per
 * candidate and keeps only its proxy outbound, so both outputs share one outbound format. Obj
 * builds every JSON object from alternating keys and values.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;

namespace Tortetix.Windows.Core
{
    public static class SingBoxConfigBuilder
    {
        private static readonly string[] YandexSearchHosts =
        {
            "ya.ru", "www.ya.ru", "yandex.ru", "www.yandex.ru"
        };

        public static string Build(VpnProfile profile, bool smartRouting, int apiPort, string apiSecret, int proxyPort)
        {
            return Build(profile, smartRouting, apiPort, apiSecret, proxyPort, new GameBypassPolicy());
        }

        public static string Build(VpnProfile profile, bool smartRouting, int apiPort, string apiSecret,
            int proxyPort, GameBypassPolicy games, bool directIpv6Available = true)
        {
            ProfileParser.Validate(profile);
            // Ports must be 1024 to 65535 and must differ, since one hosts the control API and the
            // other the local mixed inbound.
            if (apiPort < 1024 || apiPort > 65535 || proxyPort < 1024 || proxyPort > 65535 || proxyPort == apiPort)
                throw new ArgumentException("Некорректные локальные порты движка.");
            // The secret must be 32 to 256 printable ASCII characters without spaces; it serves
            // both as the control API secret and as the local inbound's password.
            if (string.IsNullOrEmpty(apiSecret) || apiSecret.Length < 32 || apiSecret.Length > 256 ||
                apiSecret.Any(c => c < '!' || c > '~'))
                throw new ArgumentException("Не создан защищённый ключ локального управления.");

            Dictionary<string, object> outbound = Obj(
                "type", profile.Protocol,
                "tag", "proxy",
                "server", profile.Server,
                "server_port", profile.Port,
                "connect_timeout", "12s",
                "domain_resolver", Obj("server", "bootstrap", "strategy", "prefer_ipv4"));
            // VLESS takes its credential as uuid; every other protocol gets it as password.
            outbound.Add(profile.Protocol == "vless" ? "uuid" : "password", profile.Credential);
            Dictionary<string, object> tls = Obj(
                "enabled", true,
                "server_name", profile.Sni,
                "insecure", profile.AllowInsecure);
            // TLS is always on; ALPN, uTLS and REALITY blocks appear only when the profile fills
            // those fields.
            if (profile.Alpn.Length > 0) tls.Add("alpn", profile.Alpn);
            if (profile.Fingerprint != "") tls.Add("utls", Obj("enabled", true, "fingerprint", profile.Fingerprint));
            if (profile.RealityPublicKey != "")
                tls.Add("reality", Obj("enabled", true, "public_key", profile.RealityPublicKey,
                    "short_id", profile.RealityShortId));
            outbound.Add("tls", tls);
            if (profile.Flow != "") outbound.Add("flow", profile.Flow);
            if (profile.Protocol == "hysteria2" && profile.ObfsPassword != "")
                outbound.Add("obfs", Obj("type", "salamander", "password", profile.ObfsPassword));
            // Any transport other than ws or grpc adds no transport block; grpc uses Path as its
            // service name.
            if (profile.Transport == "ws")
            {
                Dictionary<string, object> transport = Obj("type", "ws", "path", profile.Path);
                if (profile.HostHeader != "") transport.Add("headers", Obj("Host", profile.HostHeader));
                outbound.Add("transport", transport);
            }
            else if (profile.Transport == "grpc")
            {
                outbound.Add("transport", Obj("type", "grpc", "service_name", profile.Path));
            }

            // The proxy outbound must be able to resolve its server from a fixed
            // bootstrap resolver. Otherwise, sing-box may ask a DNS server through
            // the proxy to resolve that same proxy hostname, creating a resolver loop.
            List<object> rules = new List<object>();
            // Rules are checked in order: resolve and sniff only enrich the connection and
            // matching continues, while the first route or hijack-dns match ends it. Traffic
            // entering through local-health is resolved by the remote resolver and sent to the
            // proxy before any bypass rule applies.
            rules.Add(Obj(
                "inbound", "local-health",
                "action", "resolve",
                "server", "remote",
                "strategy", "prefer_ipv4",
                "timeout", "2s",
                "disable_cache", true));
            rules.Add(Obj("inbound", "local-health", "action", "route", "outbound", "proxy"));
            // Every connection to port 53 is answered by the built-in DNS, which follows
            // routingDns.
            rules.Add(Obj("port", 53, "action", "hijack-dns"));
            List<object> routingDns = new List<object>();
            // Without direct IPv6, AAAA queries for DirectServices domains get an empty NOERROR
            // answer, leaving clients only IPv4 addresses for them.
            if (!directIpv6Available)
            {
                routingDns.Add(Obj(
                    "domain_suffix", DirectServices.Domains,
                    "query_type", "AAAA",
                    "action", "predefined",
                    "rcode", "NOERROR"));
            }

            if (games == null)
                throw new ArgumentNullException("games");
            string[] gameProcessPatterns = games.ProcessPathPatterns;
            // Game executables matched by path go direct and their DNS uses the local bootstrap
            // resolver; with no patterns, both rules are omitted.
            if (gameProcessPatterns.Length > 0)
            {
                rules.Add(Obj("inbound", "tun-in", "process_path_regex", gameProcessPatterns,
                    "action", "route", "outbound", "direct"));
                routingDns.Add(Obj("process_path_regex", gameProcessPatterns,
                    "action", "route", "server", "bootstrap"));
            }
            // Game and direct-service names are resolved by the local system resolver; any other
            // name falls to the remote resolver, whose queries leave through the proxy.
            routingDns.Add(Obj("domain_suffix", GameBypassPolicy.DnsDomains,
                "action", "route", "server", "bootstrap"));
            routingDns.Add(Obj("domain", GameBypassPolicy.ExactDomains,
                "action", "route", "server", "bootstrap"));
            routingDns.Add(Obj("domain_suffix", DirectServices.Domains,
                "action", "route", "server", "bootstrap"));
            rules.Add(Obj("inbound", "tun-in",
                "domain_suffix", GameBypassPolicy.DnsDomains, "action", "route", "outbound", "direct"));
            rules.Add(Obj("inbound", "tun-in",
                "domain", GameBypassPolicy.ExactDomains, "action", "route", "outbound", "direct"));
            rules.Add(Obj("ip_is_private", true, "action", "route", "outbound", "direct"));
            // These rules target direct-ipv4, which is only defined when directIpv6Available is
            // false, so they must stay under the same condition.
            if (!directIpv6Available)
                AddYandexIpv4Rules(rules);
            rules.Add(Obj("inbound", "tun-in", "domain_suffix", DirectServices.Domains,
                "action", "route", "outbound", "direct"));
            // Sniffing reads the HTTP Host or TLS server name on ports 80, 443 and 8443 for up to
            // 100 ms. The direct rules repeated after it catch connections whose domain is known
            // only from sniffing, while those before it rely on the reverse_mapping set in the dns
            // section.
            rules.Add(Obj("inbound", "tun-in", "network", "tcp", "port", new[] { 80, 443, 8443 },
                "action", "sniff", "sniffer", new[] { "http", "tls" }, "timeout", "100ms"));
            if (!directIpv6Available)
                AddYandexIpv4Rules(rules);
            rules.Add(Obj("inbound", "tun-in",
                "domain_suffix", DirectServices.Domains, "action", "route", "outbound", "direct"));
            rules.Add(Obj("inbound", "tun-in", "domain_suffix", GameBypassPolicy.DnsDomains,
                "action", "route", "outbound", "direct"));
            rules.Add(Obj("inbound", "tun-in", "domain", GameBypassPolicy.ExactDomains,
                "action", "route", "outbound", "direct"));

            // Only when direct IPv6 is missing does the outbounds list gain direct-ipv4, whose
            // resolver returns IPv4 addresses only. The clash API listens on loopback at apiPort,
            // with apiSecret as its secret.
            Dictionary<string, object> configuration = Obj(
                "log", Obj("level", "warn", "timestamp", true, "disabled", false),
                "dns", Obj(
                    "servers", new object[] {
                        Obj("type", "local", "tag", "bootstrap"),
                        Obj("type", "udp", "tag", "remote", "server", "1.1.1.1", "server_port", 53, "detour", "proxy")
                    },
                    "rules", routingDns,
                    "final", "remote",
                    "strategy", "prefer_ipv4",
                    "reverse_mapping", true),
                "inbounds", new object[] {
                    Obj("type", "tun", "tag", "tun-in", "interface_name", "TORTETIX",
                        "address", new[] { "172.19.0.1/30", "fdfe:dcba:9876::1/126" },
                        "mtu", 1280, "auto_route", true, "strict_route", true,
                        "dns_mode", "hijack", "stack", "mixed"),
                    Obj("type", "mixed", "tag", "local-health", "listen", "127.0.0.1",
                        "listen_port", proxyPort,
                        "users", new object[] { Obj("username", "tortetix", "password", apiSecret) })
                },
                "outbounds", directIpv6Available ? new object[] {
                    outbound,
                    Obj("type", "direct", "tag", "direct", "domain_resolver", "bootstrap")
                } : new object[] {
                    outbound,
                    Obj("type", "direct", "tag", "direct", "domain_resolver", "bootstrap"),
                    Obj("type", "direct", "tag", "direct-ipv4",
                        "domain_resolver", Obj("server", "bootstrap", "strategy", "ipv4_only"))
                },
                "route", Obj(
                    "rules", rules,
                    "auto_detect_interface", true,
                    "default_domain_resolver", Obj("server", "bootstrap", "strategy", "prefer_ipv4"),
                    "final", "proxy"),
                "experimental", Obj("clash_api", Obj(
                    "external_controller", "127.0.0.1:" + apiPort,
                    "secret", apiSecret,
                    "access_control_allow_origin", new[] { "http://127.0.0.1" },
                    "access_control_allow_private_network", false)));
            return new JavaScriptSerializer { MaxJsonLength = 1024 * 1024 }.Serialize(configuration);
        }

        /// <summary>
        /// Each listed host gets a rule for IPv6 connections on ports 80 and 443 that replaces the
        /// destination with the host name and dials it through direct-ipv4, so the connection
        /// leaves as IPv4 to the same name.
        /// </summary>
        private static void AddYandexIpv4Rules(List<object> rules)
        {
            foreach (string host in YandexSearchHosts)
                rules.Add(Obj("inbound", "tun-in", "ip_version", 6, "domain", host,
                    "port", new[] { 80, 443 }, "action", "route",
                    "override_address", host, "outbound", "direct-ipv4"));
        }

        /// <summary>
        /// Tests up to 16 candidates in one configuration: candidate i gets its own authenticated
        /// mixed inbound on ports[i], its own DNS server routed through its outbound, and rules
        /// that send that inbound only to that outbound.
        /// </summary>
        public static string BuildSelectionProbe(
            IList<VpnProfile> profiles, IList<int> ports, string secret)
        {
            if (profiles == null || profiles.Count == 0 || profiles.Count > 16 ||
                profiles.Count != ports.Count)
                throw new ArgumentException("Некорректный список проверки серверов.");
            JavaScriptSerializer serializer = new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 };
            List<object> inbounds = new List<object>();
            List<object> outbounds = new List<object>();
            List<object> rules = new List<object>();
            List<object> dnsServers = new List<object>();
            dnsServers.Add(Obj("type", "local", "tag", "bootstrap"));
            HashSet<int> usedPorts = new HashSet<int>();
            for (int i = 0; i < profiles.Count; i++)
            {
                if (!usedPorts.Add(ports[i]))
                    throw new ArgumentException("Порты проверки должны различаться.");
                // Build demands a control port different from the proxy port, so a 65535 that is
                // not used in the output is passed, or 65534 when ports[i] is 65535; Build's range
                // and secret checks still apply. The output is parsed back and only outbounds[0],
                // the proxy outbound, is kept.
                Dictionary<string, object> configuration = serializer.Deserialize<Dictionary<string, object>>(
                    Build(profiles[i], false, ports[i] == 65535 ? 65534 : 65535, secret, ports[i]));
                var profileOutbounds = (System.Collections.ArrayList)configuration["outbounds"];
                Dictionary<string, object> outbound = (Dictionary<string, object>)profileOutbounds[0];
                string outboundTag = "candidate-" + i;
                // Tags must be unique across candidates; the outbound's resolver still names
                // bootstrap, which this configuration also defines.
                outbound["tag"] = outboundTag;
                outbounds.Add(outbound);
                string dnsTag = "probe-dns-" + i;
                dnsServers.Add(Obj("type", "udp", "tag", dnsTag,
                    "server", "1.1.1.1", "server_port", 53, "detour", outboundTag));
                inbounds.Add(Obj("type", "mixed", "tag", "probe-" + i, "listen", "127.0.0.1",
                    "listen_port", ports[i], "users", new object[] {
                        Obj("username", "tortetix", "password", secret)
                    }));
                rules.Add(Obj("inbound", "probe-" + i, "action", "resolve",
                    "server", dnsTag, "strategy", "prefer_ipv4", "timeout", "2s", "disable_cache", true));
                rules.Add(Obj("inbound", "probe-" + i, "action", "route", "outbound", outboundTag));
            }
            // No TUN inbound exists here, so only traffic sent to the probe ports is handled;
            // anything unmatched falls to candidate-0.
            return serializer.Serialize(Obj(
                "log", Obj("disabled", true),
                "dns", Obj("servers", dnsServers, "final", "bootstrap"),
                "inbounds", inbounds,
                "outbounds", outbounds,
                "route", Obj("rules", rules, "auto_detect_interface", true,
                    "default_domain_resolver", "bootstrap", "final", "candidate-0")));
        }

        /// <summary>
        /// Keys must be strings and unique, since Dictionary.Add throws on a repeat; an odd
        /// argument count throws IndexOutOfRangeException. Example: Obj("type", "ws", "path", "/x")
        /// gives two entries.
        /// </summary>
        private static Dictionary<string, object> Obj(params object[] fields)
        {
            Dictionary<string, object> result = new Dictionary<string, object>();
            for (int i = 0; i < fields.Length; i += 2)
                result.Add((string)fields[i], fields[i + 1]);
            return result;
        }
    }
}
