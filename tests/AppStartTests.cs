/*
 * Checks three start-up paths. Repeated window close requests run the shutdown and the dispose
 * only once, then close. Importing a second link keeps a manual server pick until the picked
 * profile is dropped. Empty or malformed share links throw FormatException with a message. The two
 * link constants are reused by ConfigAndRoutingTests.
 */
using System;
using System.Collections.Generic;
using System.Threading.Tasks;
using Tortetix.Windows;
using Tortetix.Windows.Core;
using Xunit;

namespace Tortetix.Windows.Tests
{
    public class AppStartTests
    {
        internal const string Trojan = "trojan://secret-password@de.example.net:443?sni=de.example.net#DE%20Frankfurt";
        internal const string Vless = "vless://6f1c9b1e-2a0e-4f6c-9a59-0d3c2b7f4e11@nl.example.net:8443?security=tls&type=ws&path=%2Fws#NL%20Amsterdam";

        [Fact]
        public async Task CloseRunsShutdownOnceAndIgnoresRepeat()
        {
            var coordinator = new WindowCloseCoordinator();
            var release = new TaskCompletionSource<bool>();
            var closed = new TaskCompletionSource<bool>();
            int shutdowns = 0, disposals = 0;
            Func<Task> shutdown = () => { shutdowns++; return release.Task; };
            // The dispatch delegate runs its action inline, so dispose and close run on whichever
            // thread continues the shutdown task.
            coordinator.Request(shutdown, () => disposals++, action => action(), () => closed.SetResult(true));
            // Made while the first request is still pending, this call returns at once. If it ran,
            // shutdowns would reach 2 and the second SetResult on closed would throw.
            coordinator.Request(shutdown, () => disposals++, action => action(), () => closed.SetResult(true));
            Assert.True(coordinator.Pending);
            Assert.False(coordinator.Ready);
            // Completing the shutdown task lets the continuation run dispose and close, which
            // completes closed.Task.
            release.SetResult(true);
            await closed.Task;
            Assert.True(coordinator.Ready);
            Assert.Equal(1, shutdowns);
            Assert.Equal(1, disposals);
        }

        [Fact]
        public void ImportOfTwoLinksKeepsManualPick()
        {
            // The same calls MainViewModel's import makes for each pasted link.
            var first = new ProfileSelection().WithProfiles(new List<VpnProfile> { ProfileParser.Parse(Trojan) });
            first.SelectedId = ProfileSelection.Id(first.Profiles[0]);
            var second = first.WithProfiles(new List<VpnProfile> { first.Profiles[0], ProfileParser.Parse(Vless) });
            Assert.Equal(2, second.Profiles.Count);
            Assert.Equal(first.SelectedId, second.SelectedId);
            Assert.False(first.ManualChoiceWasRemoved(second));
            // Keeping only the second profile drops the one picked manually, which
            // ManualChoiceWasRemoved reports.
            var replaced = second.WithProfiles(new List<VpnProfile> { second.Profiles[1] });
            Assert.True(second.ManualChoiceWasRemoved(replaced));
        }

        [Theory]
        [InlineData("")]
        [InlineData("trojan://secret@bad host:443")]
        [InlineData("ss://abc@example.net:443")]
        public void EmptyOrMalformedLinkGivesMessage(string link)
        {
            var error = Assert.Throws<FormatException>(() => ProfileParser.Parse(link));
            Assert.False(string.IsNullOrWhiteSpace(error.Message));
        }
    }
}
