/*
 * Runs several probes side by side and returns the first non-null result; the others are
 * cancelled through a linked token. Null means every probe gave null.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;

namespace Tortetix.Windows.Core
{
    internal static class ProbeRace
    {
        public static async Task<string> FirstAsync(CancellationToken token, params Func<CancellationToken, Task<string>>[] probes)
        {
            using (CancellationTokenSource race = CancellationTokenSource.CreateLinkedTokenSource(token))
            {
                List<Task<string>> pending = probes.Select(probe => probe(race.Token)).ToList();
                try
                {
                    while (pending.Count > 0)
                    {
                        Task<string> finished = await Task.WhenAny(pending).ConfigureAwait(false);
                        pending.Remove(finished);
                        string result = await finished.ConfigureAwait(false);
                        if (result != null) return result;
                    }
                    return null;
                }
                finally
                {
                    race.Cancel();
                    // The losers are awaited so none is left running against a disposed token.
                    try { await Task.WhenAll(pending).ConfigureAwait(false); } catch (Exception) { }
                }
            }
        }
    }
}
