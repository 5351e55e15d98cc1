/*
 * Exercises three core helpers: a race that returns the first non-null probe result and cancels
 * the rest, a child-process wrapper that reports exit codes and ends a process that ignores its
 * stop request, and a latency metric that gives -1 when its local proxy cannot be reached. The
 * process facts start shell commands by absolute path and either poll Running or await StopAsync
 * before DisposeAndWait.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using Tortetix.Windows.Core;
using Xunit;

namespace Tortetix.Windows.Tests
{
    public class CoreClassesTests
    {
        [Fact]
        public async Task ProbeRaceReturnsFirstNonNullAndCancelsTheRest()
        {
            // The third probe can only finish through its token, so this flag proves FirstAsync
            // cancels the losers once the 50 ms probe returns "second"; the 10 ms probe's null
            // does not count as a win.
            bool loserCancelled = false;
            string result = await ProbeRace.FirstAsync(CancellationToken.None,
                async token => { await Task.Delay(10); return null; },
                async token => { await Task.Delay(50); return "second"; },
                async token =>
                {
                    try { await Task.Delay(10000, token); return "late"; }
                    catch (OperationCanceledException) { loserCancelled = true; throw; }
                });
            Assert.Equal("second", result);
            Assert.True(loserCancelled);
            // With one probe that yields null there is no winner, and the race gives null rather
            // than throwing.
            Assert.Null(await ProbeRace.FirstAsync(CancellationToken.None, token => Task.FromResult<string>(null)));
        }

        [Fact]
        public async Task OwnedProcessReportsExitCodeAndStops()
        {
            var exiting = new OwnedProcess();
            exiting.Start("/bin/sh", "-c \"exit 3\"", "/");
            while (exiting.Running) await Task.Delay(20);
            Assert.True(exiting.DisposeAndWait());
            Assert.Equal(3, exiting.ExitCode);
            Assert.False(exiting.Running);

            var asked = new OwnedProcess();
            asked.Start("/bin/sleep", "30", "/");
            Assert.True(asked.Running);
            Assert.True(await asked.StopAsync());
            Assert.False(asked.Running);
            Assert.True(asked.DisposeAndWait());
        }

        [Fact]
        public async Task OwnedProcessKillsWhatIgnoresTheRequest()
        {
            var deaf = new OwnedProcess();
            // The shell sets SIGINT to ignored and then execs sleep, which keeps that setting, so
            // StopAsync's request is ignored and it returns false; DisposeAndWait must still end
            // the process.
            deaf.Start("/bin/sh", "-c \"trap '' INT; exec sleep 30\"", "/");
            // Gives the shell time to install the trap before the stop request arrives.
            await Task.Delay(300);
            Assert.False(await deaf.StopAsync());
            Assert.True(deaf.DisposeAndWait());
            Assert.False(deaf.Running);
        }

        [Fact]
        public async Task WarmHttpsMetricGivesMinusOneWhenProxyRefuses()
        {
            // Nothing listens on a port just freed, so the proxy connection is refused.
            int port = VpnEngine.FreePort();
            Assert.Equal(-1, await WarmHttpsMetric.MeasureAsync(port, "secret", "https://example.invalid/", CancellationToken.None));
        }
    }
}
