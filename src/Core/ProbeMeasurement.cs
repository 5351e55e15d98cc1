/*
 * The result of probing one server for automatic selection: a latency in milliseconds, or -1 when
 * none was measured, and whether an HTTPS reply through that server was seen at all.
 */
namespace Tortetix.Windows.Core
{
    internal sealed class ProbeMeasurement
    {
        public ProbeMeasurement(int latency, bool verified) { Latency = latency; Verified = verified; }
        public int Latency { get; private set; }
        public bool Verified { get; private set; }
        public bool HasLatency { get { return Latency >= 0; } }
        public static ProbeMeasurement Failed() { return new ProbeMeasurement(-1, false); }
    }
}
