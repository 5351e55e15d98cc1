/*
 * One imported server as ProfileParser fills it and ProfileStore keeps it. Text fields start empty
 * and Transport starts as tcp, so a stored profile missing a field still passes
 * ProfileParser.Validate; ExpiryKind starts as unknown, which means no known expiry.
 */
namespace Tortetix.Windows.Core
{
    public sealed class VpnProfile
    {
        public string Protocol { get; set; } = "";
        public string Server { get; set; } = "";
        public int Port { get; set; }
        public string Credential { get; set; } = "";
        public string Name { get; set; } = "";
        public string Sni { get; set; } = "";
        public bool AllowInsecure { get; set; }
        public string Fingerprint { get; set; } = "";
        public string[] Alpn { get; set; } = new string[0];
        public string ObfsPassword { get; set; } = "";
        public string Transport { get; set; } = "tcp";
        public string Flow { get; set; } = "";
        public string RealityPublicKey { get; set; } = "";
        public string RealityShortId { get; set; } = "";
        public string HostHeader { get; set; } = "";
        public string Path { get; set; } = "";
        public long ExpiresAtSeconds { get; set; }
        public string ExpiryKind { get; set; } = "unknown";
        /// <summary>The subscription URL the profile came from, or "" for a pasted link.</summary>
        public string ImportSource { get; set; } = "";
    }
}
