/*
 * Collects server probe results without waiting for slow ones: the first probe that finishes with
 * a latency opens a short settle window, and when it ends, results are returned in input order.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Tortetix.Windows.Core
{
    internal static class SelectionWindow
    {
        public static async Task<ProbeMeasurement[]> CollectAsync(
            Task<ProbeMeasurement>[] tasks, CancellationToken token, int settleMilliseconds = 750)
        {
            List<Task<ProbeMeasurement>> pending = tasks.ToList();
            Task settle = null;
            Task cancelled = Task.Delay(Timeout.Infinite, token);
            while (pending.Count > 0)
            {
                IEnumerable<Task> awaited = pending.Cast<Task>().Concat(new[] { cancelled });
                if (settle != null)
                    awaited = awaited.Concat(new[] { settle });
                Task first = await Task.WhenAny(awaited).ConfigureAwait(false);
                // Runs before the cast below, because cancelled completes only when the token is
                // cancelled and is not a probe task.
                token.ThrowIfCancellationRequested();
                if (first == settle)
                    break;
                Task<ProbeMeasurement> finished = (Task<ProbeMeasurement>)first;
                pending.Remove(finished);
                try
                {
                    ProbeMeasurement result = await finished.ConfigureAwait(false);
                    // Example with the 750 ms default: probes done at 100, 400 and 2000 ms set a
                    // deadline at 850 ms, so the third becomes Failed.
                    if (settle == null && result != null && result.HasLatency)
                        settle = Task.Delay(settleMilliseconds, token);
                }
                catch (Exception)
                {
                    // The candidate stays unmeasured.
                }
            }
            token.ThrowIfCancellationRequested();
            // Faulted, unfinished or null results become Failed; unfinished tasks keep running.
            return tasks.Select(task => task.Status == TaskStatus.RanToCompletion && task.Result != null
                ? task.Result : ProbeMeasurement.Failed()).ToArray();
        }
    }
}
