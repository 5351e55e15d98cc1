/*
 * Mutable data holder for one engine reading (state text, traffic rates and totals, latency and
 * duration); new instances start with State "off" and with Latency and HealthRevision at -1.
 */
using System;

namespace Tortetix.Windows.Core
{
    public sealed class EngineSnapshot
    {
        public string State { get; set; } = "off";
        public string Detail { get; set; } = "";
        public long RxRate { get; set; }
        public long TxRate { get; set; }
        public long RxTotal { get; set; }
        public long TxTotal { get; set; }
        public int Latency { get; set; } = -1;
        public TimeSpan Duration { get; set; }
        public long Generation { get; set; }
        public int HealthRevision { get; set; } = -1;
    }
}
