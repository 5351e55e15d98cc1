/*
 * Pins the rules of the profile parser and the selection model. Share links for hysteria2, VLESS
 * and Trojan must map onto VpnProfile fields with their defaults, and any broken rule raises
 * FormatException. Subscriptions are read as plain lines or as unpadded URL-safe Base64. Further
 * facts cover validation of stored profiles, decoding of both stored-state versions, how a new
 * profile list keeps or drops a manual pick, picking the fastest profile, and a window that
 * gathers probe results in input order.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using Tortetix.Windows.Core;
using Xunit;

namespace Tortetix.Windows.Tests
{
    public class ProfileRulesTests
    {
        /// <summary>
        /// Passed as the pbk parameter and expected back unchanged in RealityPublicKey.
        /// </summary>
        private const string RealityKey = "AQIDBAUGBwgJCgsMDQ4PEBESExQVFhcYGRobHB0eHyA";
        /// <summary>
        /// A comment line, two supported links and an ss link; only DE and NL are expected back, so
        /// in a batch the unsupported line is skipped rather than failing the whole text.
        /// </summary>
        private const string Subscription = "# servers\ntrojan://pw1@de.example.net:443#DE\nss://not-supported@x.example:1\n"
            + "vless://6f1c9b1e-2a0e-4f6c-9a59-0d3c2b7f4e11@nl.example.net:443?security=tls#NL\n";

        [Fact]
        public void ParsesEachProtocolsShareLink()
        {
            // The hy2 scheme becomes "hysteria2", Sni falls back to the server host and Alpn
            // defaults to h3.
            VpnProfile hysteria = ProfileParser.Parse("hy2://pass@hy.example.net:8443?obfs=salamander&obfs-password=mask#HY");
            Assert.Equal(new object[] { "hysteria2", "hy.example.net", 8443, "pass", "mask", "hy.example.net", "HY" },
                new object[] { hysteria.Protocol, hysteria.Server, hysteria.Port, hysteria.Credential, hysteria.ObfsPassword, hysteria.Sni, hysteria.Name });
            Assert.Equal(new[] { "h3" }, hysteria.Alpn);
            // Without a port or fragment, the expected defaults are port 443, tcp transport,
            // chrome fingerprint and a generated name.
            VpnProfile vless = ProfileParser.Parse("vless://6f1c9b1e-2a0e-4f6c-9a59-0d3c2b7f4e11@nl.example.net?security=reality&sni=cdn.example.com&pbk="
                + RealityKey + "&sid=ab12&flow=xtls-rprx-vision");
            Assert.Equal(new object[] { 443, "tcp", "chrome", RealityKey, "ab12", "xtls-rprx-vision", "cdn.example.com", "TORTETIX · VLESS" },
                new object[] { vless.Port, vless.Transport, vless.Fingerprint, vless.RealityPublicKey, vless.RealityShortId, vless.Flow, vless.Sni, vless.Name });
            // %40 decodes to @ in the credential, the gRPC serviceName lands in Path, alpn splits
            // on commas, and Sni falls back to the host.
            VpnProfile trojan = ProfileParser.Parse("trojan://p%40ss@tr.example.net:443?type=grpc&serviceName=svc&alpn=h2,http/1.1#TR");
            Assert.Equal(new object[] { "p@ss", "grpc", "svc", "tr.example.net" }, new object[] { trojan.Credential, trojan.Transport, trojan.Path, trojan.Sni });
            Assert.Equal(new[] { "h2", "http/1.1" }, trojan.Alpn);
            // A ws transport without a path gets "/".
            Assert.Equal("/", ProfileParser.Parse("trojan://pw@tr.example.net:443?type=ws").Path);
        }

        [Fact]
        public void ParsesSubscriptionAsPlainLinesAndAsBase64()
        {
            var plain = ProfileParser.ParseCandidates(Subscription);
            Assert.Equal(new[] { "DE", "NL" }, plain.Select(p => p.Name));
            // Stripping padding and swapping + and / for - and _ gives the URL-safe unpadded form,
            // which the parser must still accept.
            string base64 = Convert.ToBase64String(Encoding.UTF8.GetBytes(Subscription)).TrimEnd('=').Replace('+', '-').Replace('/', '_');
            // The expiry from this header is stamped onto every parsed profile as a fixed expiry.
            var decoded = ProfileParser.ParseCandidates(base64, SubscriptionMetadata.FromHeaders("expire=1900000000", null, null));
            Assert.Equal(new[] { "DE", "NL" }, decoded.Select(p => p.Name));
            Assert.All(decoded, p => Assert.Equal(new object[] { 1900000000L, "fixed" }, new object[] { p.ExpiresAtSeconds, p.ExpiryKind }));
            // A text whose only link is unsupported leaves no candidates, which is an error.
            Assert.Throws<FormatException>(() => ProfileParser.ParseCandidates("ss://only@x.example:1\n# nothing else"));
            Assert.Throws<FormatException>(() => ProfileParser.ParseCandidates("not base64 at all!"));
            // One bad link on its own gives its specific error, not the generic one.
            var single = Assert.Throws<FormatException>(() => ProfileParser.ParseCandidates("vless://bad-uuid@nl.example.net:443?security=tls"));
            Assert.Contains("UUID", single.Message);
        }

        /// <summary>
        /// Each link differs from an accepted form in one detail: a missing security setting,
        /// REALITY on Trojan, obfs without its password, a path without a path transport, two
        /// conflicting SNI names, a path in the URI itself, an uppercase fingerprint, or REALITY
        /// without sni and sid.
        /// </summary>
        [Theory]
        [InlineData("vless://6f1c9b1e-2a0e-4f6c-9a59-0d3c2b7f4e11@nl.example.net:443")]
        [InlineData("trojan://pw@tr.example.net:443?security=reality")]
        [InlineData("hysteria2://pw@hy.example.net:443?obfs=salamander")]
        [InlineData("trojan://pw@tr.example.net:443?path=/x")]
        [InlineData("trojan://pw@tr.example.net:443?sni=a.example&servername=b.example")]
        [InlineData("trojan://pw@tr.example.net:443/path")]
        [InlineData("trojan://pw@tr.example.net:443?fp=Chrome")]
        [InlineData("vless://6f1c9b1e-2a0e-4f6c-9a59-0d3c2b7f4e11@nl.example.net:443?security=reality&pbk=" + RealityKey)]
        public void RejectsInvalidLinks(string link)
        {
            Assert.Throws<FormatException>(() => ProfileParser.Parse(link));
        }

        [Fact]
        public void ValidateHoldsStoredProfilesToTheParserRules()
        {
            // Validate runs on a profile changed after parsing: an unknown transport throws, while
            // an unknown expiry kind is reset to "unknown" with zero seconds instead of throwing.
            VpnProfile stored = ProfileParser.Parse(AppStartTests.Trojan);
            stored.Transport = "quic";
            Assert.Throws<FormatException>(() => ProfileParser.Validate(stored));
            stored = ProfileParser.Parse(AppStartTests.Trojan);
            stored.ExpiryKind = "weekly";
            stored.ExpiresAtSeconds = 500;
            ProfileParser.Validate(stored);
            Assert.Equal(new object[] { "unknown", 0L }, new object[] { stored.ExpiryKind, stored.ExpiresAtSeconds });
        }

        [Fact]
        public void DecodesStoredStateOfBothVersions()
        {
            var json = new JavaScriptSerializer();
            VpnProfile profile = ProfileParser.Parse(AppStartTests.Vless);
            // As ProfileStore.Load reads it: the stored JSON text back into StoredProfile.
            Func<ProfileStore.StoredProfile, ProfileSelection> roundTrip = state =>
                ProfileStore.DecodeState(json.Deserialize<ProfileStore.StoredProfile>(json.Serialize(state)));
            // Version 1 holds one Profile; it decodes to an automatic selection whose preferred
            // profile has the same Id and keeps fields such as Path.
            ProfileSelection first = roundTrip(new ProfileStore.StoredProfile { Version = 1, Profile = profile });
            Assert.True(first.IsAuto);
            Assert.Equal(ProfileSelection.Id(profile), ProfileSelection.Id(first.Preferred));
            Assert.Equal(profile.Path, first.Preferred.Path);
            // Version 2 holds a whole selection, so both profiles and the selected Id come back.
            ProfileSelection second = roundTrip(new ProfileStore.StoredProfile { Version = 2, Selection = new ProfileSelection {
                Profiles = new List<VpnProfile> { profile, ProfileParser.Parse(AppStartTests.Trojan) }, SelectedId = ProfileSelection.Id(profile) } });
            Assert.Equal(ProfileSelection.Id(profile), second.SelectedId);
            Assert.Equal(2, second.Profiles.Count);
            // Version 2 without a Selection decodes to null, while an unknown version or a null
            // state throws IOException.
            Assert.Null(ProfileStore.DecodeState(new ProfileStore.StoredProfile { Version = 2 }));
            Assert.Throws<IOException>(() => ProfileStore.DecodeState(new ProfileStore.StoredProfile { Version = 3 }));
            Assert.Throws<IOException>(() => ProfileStore.DecodeState(null));
            // Port 0 breaks the parser rules, and decoding validates stored profiles, so the round
            // trip throws FormatException.
            profile.Port = 0;
            Assert.Throws<FormatException>(() => roundTrip(new ProfileStore.StoredProfile { Version = 1, Profile = profile }));
        }

        [Fact]
        public void WithProfilesKeepsOrClearsTheManualPick()
        {
            VpnProfile de = ProfileParser.Parse(AppStartTests.Trojan), nl = ProfileParser.Parse(AppStartTests.Vless);
            var picked = new ProfileSelection { Profiles = new List<VpnProfile> { de, nl }, SelectedId = ProfileSelection.Id(nl) };
            // The new list still holds nl, so the manual pick survives.
            Assert.Equal(ProfileSelection.Id(nl), picked.WithProfiles(new List<VpnProfile> { nl }).SelectedId);
            // The new list lacks nl, so the selection turns automatic with the first profile
            // preferred, and ManualChoiceWasRemoved is true only across that change, not from an
            // automatic selection to itself.
            ProfileSelection cleared = picked.WithProfiles(new List<VpnProfile> { de });
            Assert.True(cleared.IsAuto);
            Assert.Same(de, cleared.Preferred);
            Assert.True(picked.ManualChoiceWasRemoved(cleared));
            Assert.False(cleared.ManualChoiceWasRemoved(cleared));
            // An empty list and a list of 257 entries both throw.
            Assert.Throws<FormatException>(() => picked.WithProfiles(new List<VpnProfile>()));
            Assert.Throws<FormatException>(() => picked.WithProfiles(Enumerable.Repeat(de, 257).ToList()));
        }

        [Fact]
        public void FastestPrefersLowestLatencyThenFirstVerified()
        {
            VpnProfile[] profiles = { ProfileParser.Parse(AppStartTests.Trojan), ProfileParser.Parse(AppStartTests.Vless),
                ProfileParser.Parse("trojan://pw@c.example.net:443"), ProfileParser.Parse("trojan://pw@d.example.net:443") };
            // -1 marks a failed probe; 50 is lowest, and of the two 50s the earlier, index 2,
            // wins.
            Assert.Same(profiles[2], ProfileSelection.Fastest(profiles, new[] { 80, -1, 50, 50 }));
            Assert.Null(ProfileSelection.Fastest(profiles, new[] { -1, -1, -1, -1 }));
            // A latency array shorter than the profile array is an argument error.
            Assert.Throws<ArgumentException>(() => ProfileSelection.Fastest(profiles, new[] { 1 }));
            // No entry has a latency, so the first verified one, index 1, wins; after that a
            // verified entry with 900 ms beats verified entries without a latency even though it
            // comes later.
            var unmeasured = new[] { ProbeMeasurement.Failed(), new ProbeMeasurement(-1, true), new ProbeMeasurement(-1, true), ProbeMeasurement.Failed() };
            Assert.Same(profiles[1], ProfileSelection.FastestVerified(profiles, unmeasured));
            unmeasured[3] = new ProbeMeasurement(900, true);
            Assert.Same(profiles[3], ProfileSelection.FastestVerified(profiles, unmeasured));
            Assert.Null(ProfileSelection.FastestVerified(profiles, Enumerable.Repeat(ProbeMeasurement.Failed(), 4).ToList()));
        }

        [Fact]
        public async Task SelectionWindowSettlesAfterFirstLatencyAndKeepsInputOrder()
        {
            // slow never completes; the other probes fault, finish after 20 ms and 60 ms, or yield
            // null.
            var slow = new TaskCompletionSource<ProbeMeasurement>();
            Task<ProbeMeasurement>[] probes = {
                slow.Task,
                Task.FromException<ProbeMeasurement>(new IOException()),
                Delayed(20, new ProbeMeasurement(120, true)),
                Delayed(60, new ProbeMeasurement(40, true)),
                Task.FromResult<ProbeMeasurement>(null)
            };
            // With a 300 ms window the 60 ms result is still collected. The pending, faulted and
            // null probes each become latency -1, and results follow input order, not completion
            // order.
            ProbeMeasurement[] results = await SelectionWindow.CollectAsync(probes, CancellationToken.None, 300);
            Assert.Equal(new[] { -1, -1, 120, 40, -1 }, results.Select(r => r.Latency));
            using (var cancelled = new CancellationTokenSource())
            {
                // Cancelling while slow is pending makes the collection throw
                // OperationCanceledException.
                Task<ProbeMeasurement[]> collecting = SelectionWindow.CollectAsync(new[] { slow.Task }, cancelled.Token);
                cancelled.Cancel();
                await Assert.ThrowsAnyAsync<OperationCanceledException>(() => collecting);
            }
        }

        private static async Task<ProbeMeasurement> Delayed(int milliseconds, ProbeMeasurement result)
        {
            await Task.Delay(milliseconds);
            return result;
        }
    }
}
