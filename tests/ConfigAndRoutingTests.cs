/*
 * Tests the engine configuration builders and the helpers around them, mostly by parsing their
 * JSON output into dictionaries and ArrayLists and reading fields back. The cases cover the main
 * config, the argument checks, the multi-candidate selection probe, the game connection summary,
 * the health retry policy, country detection in server names, direct-service domain matching and
 * log redaction. Parse and List are shared by the tests, and List walks a key path down nested
 * objects.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Web.Script.Serialization;
using Tortetix.Windows.Core;
using Xunit;

namespace Tortetix.Windows.Tests
{
    public class ConfigAndRoutingTests
    {
        /// <summary>
        /// A 44-character secret, which Build accepts. The refusal test shows that a short secret,
        /// or this one with a trailing space, is rejected.
        /// </summary>
        private static readonly string Secret = new string('s', 44);

        private static Dictionary<string, object> Parse(string json)
        {
            // The limit is raised above the serializer's default of 2,097,152 characters, past
            // which Deserialize throws.
            return new JavaScriptSerializer { MaxJsonLength = 4 * 1024 * 1024 }.Deserialize<Dictionary<string, object>>(json);
        }

        private static List<Dictionary<string, object>> List(Dictionary<string, object> parent, params string[] path)
        {
            // Every name but the last selects a nested object, and the last names an array of
            // objects. For example, ("route", "rules") reads config["route"]["rules"]. A missing
            // key throws and fails the test.
            for (int i = 0; i < path.Length - 1; i++) parent = (Dictionary<string, object>)parent[path[i]];
            return ((ArrayList)parent[path[path.Length - 1]]).Cast<Dictionary<string, object>>().ToList();
        }

        [Fact]
        public void BuildsEngineConfigForProfileGamesAndIpv6()
        {
            VpnProfile profile = ProfileParser.Parse(AppStartTests.Vless);
            var config = Parse(SingBoxConfigBuilder.Build(profile, true, 20000, Secret, 20001));
            var proxy = List(config, "outbounds")[0];
            Assert.Equal(new object[] { "vless", "proxy", profile.Credential, "nl.example.net", 8443 },
                new object[] { proxy["type"], proxy["tag"], proxy["uuid"], proxy["server"], proxy["server_port"] });
            Assert.Equal("/ws", ((Dictionary<string, object>)proxy["transport"])["path"]);
            var health = List(config, "inbounds").Single(i => (string)i["tag"] == "local-health");
            Assert.Equal(new object[] { 20001, Secret }, new object[] { health["listen_port"], List(health, "users")[0]["password"] });
            var api = (Dictionary<string, object>)((Dictionary<string, object>)config["experimental"])["clash_api"];
            Assert.Equal(new object[] { "127.0.0.1:20000", Secret }, new object[] { api["external_controller"], api["secret"] });
            var rules = List(config, "route", "rules");
            // Exactly two route rules are expected to send vk.com by domain suffix to the direct
            // outbound. Without a game policy, no process rule and only two outbounds appear.
            Assert.Equal(2, rules.Count(r => r.ContainsKey("domain_suffix") && ((ArrayList)r["domain_suffix"]).Contains("vk.com") && (string)r["outbound"] == "direct"));
            Assert.DoesNotContain(rules, r => r.ContainsKey("process_path_regex"));
            Assert.Equal(2, List(config, "outbounds").Count);
            // The smart-routing flag does not change the configuration: listed services always go direct.
            Assert.Equal(SingBoxConfigBuilder.Build(profile, true, 20000, Secret, 20001), SingBoxConfigBuilder.Build(profile, false, 20000, Secret, 20001));

            var games = new GameBypassPolicy();
            // The root is given with forward slashes, a lower-case drive letter and a trailing
            // slash. The rule below shows it normalised to C:\Games\Foo\ inside a case-insensitive
            // regex that matches any .exe beneath it.
            Assert.True(games.AddRoot(@"c:/Games/Foo/"));
            // With a game policy and false as the last argument, the config gains the process
            // rule, an AAAA DNS rule, eight route rules to direct-ipv4, and that tag as the third
            // outbound.
            var withGames = Parse(SingBoxConfigBuilder.Build(profile, true, 20000, Secret, 20001, games, false));
            var gameRule = List(withGames, "route", "rules").Single(r => r.ContainsKey("process_path_regex"));
            Assert.Equal(@"(?i)^C:\\Games\\Foo\\.+\.exe$", ((ArrayList)gameRule["process_path_regex"])[0]);
            Assert.Contains(List(withGames, "dns", "rules"), r => r.ContainsKey("query_type") && (string)r["query_type"] == "AAAA");
            Assert.Equal(8, List(withGames, "route", "rules").Count(r => r.ContainsKey("outbound") && (string)r["outbound"] == "direct-ipv4"));
            Assert.Equal("direct-ipv4", List(withGames, "outbounds")[2]["tag"]);
        }

        [Fact]
        public void BuildRefusesBadPortsAndSecrets()
        {
            VpnProfile profile = ProfileParser.Parse(AppStartTests.Trojan);
            Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.Build(profile, true, 20000, Secret, 20000));
            Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.Build(profile, true, 80, Secret, 20001));
            Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.Build(profile, true, 20000, "short", 20001));
            Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.Build(profile, true, 20000, Secret + " ", 20001));
            Assert.Throws<ArgumentNullException>(() => SingBoxConfigBuilder.Build(profile, true, 20000, Secret, 20001, null));
        }

        [Fact]
        public void SelectionProbeGivesEachCandidateItsPortWithinLimits()
        {
            VpnProfile de = ProfileParser.Parse(AppStartTests.Trojan), nl = ProfileParser.Parse(AppStartTests.Vless);
            // Each candidate gets an inbound probe-N on the port at the same index and an outbound
            // candidate-N. The last route rule ties the last pair together. Port 65535 shows that
            // the top of the range is accepted.
            var probe = Parse(SingBoxConfigBuilder.BuildSelectionProbe(new[] { de, nl }, new[] { 30000, 65535 }, Secret));
            Assert.Equal(new object[] { "probe-0", 30000, "probe-1", 65535 },
                List(probe, "inbounds").SelectMany(i => new[] { i["tag"], i["listen_port"] }));
            Assert.Equal(new[] { "candidate-0", "candidate-1" }, List(probe, "outbounds").Select(o => (string)o["tag"]));
            Assert.Equal("candidate-1", List(probe, "route", "rules").Last()["outbound"]);
            // These calls are refused: no candidates, 17 candidates, fewer ports than profiles,
            // and one port given twice.
            Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.BuildSelectionProbe(new VpnProfile[0], new int[0], Secret));
            Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.BuildSelectionProbe(Enumerable.Repeat(de, 17).ToList(), Enumerable.Range(30000, 17).ToList(), Secret));
            Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.BuildSelectionProbe(new[] { de, nl }, new[] { 30000 }, Secret));
            Assert.Throws<ArgumentException>(() => SingBoxConfigBuilder.BuildSelectionProbe(new[] { de, nl }, new[] { 30000, 30000 }, Secret));
        }

        [Fact]
        public void SummarizesGameConnectionsByRoute()
        {
            var games = new GameBypassPolicy();
            games.AddRoot(@"C:\Games\Foo");
            // There are four connections: a game executable under the root going direct, one with
            // no processPath but with chains direct and proxy, one with metadata only, and a
            // process outside the root going through the proxy. The expected counts sum to five,
            // so one connection is counted in two of them.
            string json = "{\"connections\":["
                + "{\"metadata\":{\"processPath\":\"C:\\\\Games\\\\Foo\\\\bin\\\\foo.exe\",\"host\":\"\"},\"chains\":[\"direct\"]},"
                + "{\"metadata\":{\"processPath\":\"\",\"host\":\"api.steampowered.com\"},\"chains\":[\"direct\",\"proxy\"]},"
                + "{\"metadata\":{\"host\":\"who.easebar.com\"}},"
                + "{\"metadata\":{\"processPath\":\"C:\\\\Other\\\\x.exe\",\"host\":\"example.com\"},\"chains\":[\"proxy\"]}]}";
            Assert.Equal("gameRouteSnapshot=available\r\ngameConnectionsDirect=1\r\ngameConnectionsVpn=1\r\ngameConnectionsOther=1\r\ngameConnectionsNoProcess=2",
                GameRouteDiagnostics.Summarize(json, games));
            // A connection without metadata, text that is not JSON, and null all give unavailable
            // rather than an exception.
            Assert.Equal("gameRouteSnapshot=unavailable", GameRouteDiagnostics.Summarize("{\"connections\":[{\"chains\":[]}]}", games));
            Assert.Equal("gameRouteSnapshot=unavailable", GameRouteDiagnostics.Summarize("not json", games));
            Assert.Equal("gameRouteSnapshot=unavailable", GameRouteDiagnostics.Summarize(null, games));
            // With 4097 entries, the summary reports too-large instead of counting.
            string many = "{\"connections\":[" + string.Join(",", Enumerable.Repeat("{}", 4097)) + "]}";
            Assert.Equal("gameRouteSnapshot=too-large", GameRouteDiagnostics.Summarize(many, games));
        }

        [Fact]
        public void HealthDecisionsFollowFailuresAndRecovery()
        {
            var policy = new HealthCheckPolicy();
            // Tracing the six results: the first failure gives checking, retried after 250 ms.
            // Further failures give unavailable at 750 ms, then 2000 ms. A success gives connected
            // and confirmed at 10000 ms. The next failure after that gives rechecking at 250 ms,
            // then unavailable at 750 ms again. Revision grows by one on every Record.
            var decisions = new[] { false, false, false, true, false, false }.Select(policy.Record).ToList();
            Assert.Equal(new[] { "checking", "unavailable", "unavailable", "connected", "rechecking", "unavailable" }, decisions.Select(d => d.State));
            Assert.Equal(new[] { 250, 750, 2000, 10000, 250, 750 }, decisions.Select(d => d.RetryMilliseconds));
            Assert.Equal(new[] { 1, 2, 3, 4, 5, 6 }, decisions.Select(d => d.Revision));
            Assert.True(decisions[3].Confirmed);
            // Of these four cases, only equal first and third values together with a fourth value
            // below the second but not negative count as stale. A different third value, an equal
            // fourth value or -1 do not.
            Assert.True(HealthCheckPolicy.IsStale(5, 3, 5, 2));
            Assert.False(HealthCheckPolicy.IsStale(5, 3, 6, 2));
            Assert.False(HealthCheckPolicy.IsStale(5, 3, 5, 3));
            Assert.False(HealthCheckPolicy.IsStale(5, 3, 5, -1));
        }

        /// <summary>
        /// A flag emoji pair gives its country code. A name carrying the app's name and a code
        /// gives a Russian country name, with "| Backup" becoming "· резерв". Amsterdam alone is
        /// enough for NL and leaves the name unchanged. "DEV" is not read as DE. An empty name
        /// becomes "Сервер".
        /// </summary>
        [Theory]
        [InlineData("\U0001F1F3\U0001F1F1 Amsterdam", "NL", "Amsterdam")]
        [InlineData("\U0001F1EC\U0001F1E7 UK", "GB", "Великобритания")]
        [InlineData("TORTETIX DE | Backup", "DE", "Германия · резерв")]
        [InlineData("TORTETIX · NL", "NL", "Нидерланды")]
        [InlineData("Amsterdam Holland", "NL", "Amsterdam Holland")]
        [InlineData("DEV server", "", "DEV server")]
        [InlineData("", "", "Сервер")]
        public void CountryDisplayFindsCodeAndCleansName(string name, string code, string clean)
        {
            Assert.Equal(code, CountryDisplay.Code(name));
            Assert.Equal(clean, CountryDisplay.CleanName(name));
        }

        [Fact]
        public void DirectServicesMatchNamesAndSubdomainsOnly()
        {
            // A trailing dot and mixed case still match, and so do subdomains. myvk.com does not
            // match, since only whole labels count. Blank text and a 254-character name ending in
            // .ru are refused.
            Assert.True(DirectServices.MatchesDomain("ya.ru."));
            Assert.True(DirectServices.MatchesDomain("M.VK.com"));
            Assert.False(DirectServices.MatchesDomain("myvk.com"));
            Assert.False(DirectServices.MatchesDomain(" "));
            Assert.False(DirectServices.MatchesDomain(new string('a', 250) + ".ru"));
        }

        [Fact]
        public void RedactHidesSecretsAndLinks()
        {
            VpnProfile profile = ProfileParser.Parse("hysteria2://pass-word@hy.example.net:443?obfs=salamander&obfs-password=mask-word");
            // The credential, the obfs password and the API secret each get their own placeholder.
            // A share link is replaced as a whole, up to the next space. Null input gives an empty
            // string.
            string text = EngineFiles.Redact("auth pass-word obfs mask-word api " + Secret + " link trojan://x@y:1#z end", profile, Secret);
            Assert.Equal("auth [credential] obfs [obfs] api [api-secret] link [vpn-link] end", text);
            Assert.Equal("", EngineFiles.Redact(null, null, null));
        }
    }
}
