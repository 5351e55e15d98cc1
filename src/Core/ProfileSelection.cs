/*
 * Holds the imported server list and the user's pick, which is identified by a hash of key profile
 * fields; an empty SelectedId means automatic choice. Validate checks each profile with
 * ProfileParser.Validate and clears a pick whose profile is gone. WithProfiles uses that to carry
 * a pick into a refreshed list, and ManualChoiceWasRemoved compares the old and renewed selections
 * to detect a cleared pick. Fastest and FastestVerified choose the server for automatic mode from
 * probe results.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Security.Cryptography;
using System.Text;

namespace Tortetix.Windows.Core
{
    public sealed class ProfileSelection
    {
        public List<VpnProfile> Profiles { get; set; } = new List<VpnProfile>();
        public string SelectedId { get; set; } = "";

        public bool IsAuto { get { return string.IsNullOrEmpty(SelectedId); } }
        /// <summary>
        /// Falls back to the first profile when the ID is empty or not found, so it is null only
        /// for an empty list.
        /// </summary>
        public VpnProfile Preferred
        {
            get
            {
                return Profiles.FirstOrDefault(p => Id(p) == SelectedId) ?? Profiles.FirstOrDefault();
            }
        }

        public void Validate()
        {
            if (Profiles == null || Profiles.Count == 0 || Profiles.Count > 256)
                throw new FormatException("Список серверов пуст или слишком большой.");
            foreach (var p in Profiles) ProfileParser.Validate(p);
            // A pick whose profile is no longer in the list is reset to automatic rather than
            // treated as an error.
            if (!IsAuto && !Profiles.Any(p => Id(p) == SelectedId)) SelectedId = "";
        }

        public ProfileSelection WithProfiles(List<VpnProfile> updated)
        {
            var result = new ProfileSelection { Profiles = updated, SelectedId = SelectedId };
            result.Validate(); return result;
        }

        public bool ManualChoiceWasRemoved(ProfileSelection renewed)
        {
            return !IsAuto && renewed != null && renewed.IsAuto;
        }

        /// <summary>
        /// SHA-256 over protocol, lower-cased server, port, SNI and name joined by newlines,
        /// Base64-encoded; the credential is excluded, and renaming a server gives it a new ID.
        /// </summary>
        public static string Id(VpnProfile profile)
        {
            string raw = profile.Protocol + "\n" + profile.Server.ToLowerInvariant() + "\n" + profile.Port + "\n" + profile.Sni + "\n" + profile.Name;
            using (var sha = SHA256.Create()) return Convert.ToBase64String(sha.ComputeHash(Encoding.UTF8.GetBytes(raw)));
        }

        /// <summary>Select the lowest measured latency; returns null when no profile was measured.</summary>
        public static VpnProfile Fastest(IList<VpnProfile> profiles, IList<int> latency)
        {
            if (profiles.Count != latency.Count) throw new ArgumentException("Invalid measurement count");
            int best = -1;
            // A negative latency means not measured; ties keep the earlier profile, e.g. [80, -1,
            // 50, 50] picks index 2.
            for (int i = 0; i < profiles.Count; i++)
                if (latency[i] >= 0 && (best < 0 || latency[i] < latency[best])) best = i;
            return best >= 0 ? profiles[best] : null;
        }

        /// <summary>
        /// Prefers the lowest measured latency; if nothing was measured, returns the first profile
        /// whose probe is Verified, otherwise null.
        /// </summary>
        internal static VpnProfile FastestVerified(IList<VpnProfile> profiles, IList<ProbeMeasurement> results)
        {
            if (profiles.Count != results.Count) throw new ArgumentException("Invalid measurement count");
            var fastest = Fastest(profiles, results.Select(result => result.HasLatency ? result.Latency : -1).ToArray());
            if (fastest != null) return fastest;
            for (int i = 0; i < results.Count; i++) if (results[i].Verified) return profiles[i];
            return null;
        }
    }
}
