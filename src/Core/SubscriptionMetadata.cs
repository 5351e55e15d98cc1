/*
 * Reads a subscription's expiry time and kind from HTTP response headers or a status reply, stores
 * them on a profile and renders them as display text. Structured headers outrank the expire field
 * of subscription-userinfo. Seconds are kept within 1 to MaxUnixSeconds and kinds within balance,
 * trial and fixed, with 0 or unknown meaning no usable expiry. TryGetStatusUri turns a recognized
 * import link into a status address, and TryParseStatus reads the reply from it together with a
 * bounded poll interval.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

namespace Tortetix.Windows.Core
{
    public sealed class SubscriptionMetadata
    {
        /// <summary>
        /// The largest value DateTimeOffset.FromUnixTimeSeconds accepts, which DisplayText relies
        /// on.
        /// </summary>
        public const long MaxUnixSeconds = 253402300799;
        private const int MaxHeaderLength = 8192;
        /// <summary>
        /// Whole-string match of an https link to one of two hosts on port 9443 with /sub/ and a
        /// 43-character token of letters, digits, underscore or hyphen; scheme and host ignore
        /// case.
        /// </summary>
        private static readonly Regex SubscriptionSource = new Regex(
            @"\A(?i:https://(?<host>subscriptions\.example|203\.0\.113\.10)):9443/sub/(?<token>[A-Za-z0-9_-]{43})\z",
            RegexOptions.CultureInvariant);

        public long ExpiresAtSeconds { get; private set; }
        public string ExpiryKind { get; private set; } = "unknown";

        public static SubscriptionMetadata FromResponse(HttpResponseMessage response)
        {
            if (response == null) return new SubscriptionMetadata();
            return FromHeaders(Header(response, "subscription-userinfo"),
                Header(response, "X-Tortetix-Access-Until"), Header(response, "X-Tortetix-Expiry-Kind"));
        }

        public static SubscriptionMetadata FromHeaders(string userinfo, string accessUntil, string expiryKind)
        {
            string structuredKind = KnownKind(expiryKind);
            // Header gives "" for a duplicated or invalid header and null only when the header is
            // absent, so even a malformed structured header takes this branch and blocks the
            // subscription-userinfo fallback. Example: kind " Trial" with until "500" yields trial
            // at 500; kind "weekly" yields unknown and 0.
            if (accessUntil != null || expiryKind != null)
            {
                return new SubscriptionMetadata
                {
                    ExpiryKind = structuredKind,
                    ExpiresAtSeconds = structuredKind == "unknown" ? 0 : ParseSeconds(accessUntil)
                };
            }
            if (!ValidHeader(userinfo)) return new SubscriptionMetadata();
            string value = null;
            // Example: "upload=1; expire=900" yields fixed at 900. A second expire key makes the
            // result empty, and an unparsable value still yields fixed with 0 seconds, which
            // DisplayText treats as no expiry.
            foreach (string part in userinfo.Split(';'))
            {
                int equals = part.IndexOf('=');
                if (equals >= 0 &&
                    part.Substring(0, equals).Trim().Equals("expire", StringComparison.OrdinalIgnoreCase))
                {
                    if (value != null) return new SubscriptionMetadata();
                    value = part.Substring(equals + 1).Trim();
                }
            }
            if (value != null)
            {
                return new SubscriptionMetadata
                {
                    ExpiresAtSeconds = ParseSeconds(value),
                    ExpiryKind = "fixed"
                };
            }
            return new SubscriptionMetadata();
        }

        public void ApplyTo(VpnProfile profile)
        {
            if (profile == null) throw new ArgumentNullException("profile");
            profile.ExpiresAtSeconds = ExpiresAtSeconds;
            profile.ExpiryKind = ExpiryKind;
        }

        public static string DisplayText(VpnProfile profile)
        {
            return DisplayText(profile, DateTimeOffset.UtcNow);
        }

        internal static string DisplayText(VpnProfile profile, DateTimeOffset now)
        {
            if (profile == null) return "";
            string kind = KnownKind(profile.ExpiryKind);
            // Without a usable expiry, the message depends only on whether ImportSource parses as
            // an absolute https URI.
            if (profile.ExpiresAtSeconds <= 0 || profile.ExpiresAtSeconds > MaxUnixSeconds ||
                kind == "unknown")
            {
                Uri sourceUri;
                if (Uri.TryCreate(profile.ImportSource, UriKind.Absolute, out sourceUri) &&
                    sourceUri.Scheme == Uri.UriSchemeHttps)
                    return "Срок подписки не указан";
                return "Срок не передан — добавьте ссылку подписки";
            }
            DateTimeOffset offset = DateTimeOffset.FromUnixTimeSeconds(profile.ExpiresAtSeconds);
            string date = offset.UtcDateTime.ToLocalTime().ToString(
                "dd.MM.yyyy HH:mm", CultureInfo.GetCultureInfo("ru-RU"));
            // A time equal to now already counts as expired.
            bool expired = profile.ExpiresAtSeconds <= now.ToUnixTimeSeconds();
            if (kind == "balance")
                return (expired ? "Прогноз баланса был до " : "По текущему балансу — до ") + date;
            if (kind == "trial")
                return (expired ? "Пробный доступ завершён " : "Пробный доступ до ") + date;
            return (expired ? "Подписка истекла " : "Подписка до ") + date;
        }

        internal static void Normalize(VpnProfile profile)
        {
            // Seconds drop to 0 for an unknown kind, a negative value or one beyond
            // MaxUnixSeconds.
            profile.ExpiryKind = KnownKind(profile.ExpiryKind);
            if (profile.ExpiryKind == "unknown" || profile.ExpiresAtSeconds < 0 ||
                profile.ExpiresAtSeconds > MaxUnixSeconds)
                profile.ExpiresAtSeconds = 0;
        }

        public static bool TryGetStatusUri(string importSource, out Uri statusUri)
        {
            statusUri = null;
            // The length cap bounds regex input; the token's characters need no escaping in the
            // query string.
            if (string.IsNullOrEmpty(importSource) || importSource.Length > 200) return false;
            Match match = SubscriptionSource.Match(importSource);
            if (!match.Success) return false;
            statusUri = new Uri("https://" + match.Groups["host"].Value.ToLowerInvariant() +
                ":9443/api/android/status?token=" + match.Groups["token"].Value);
            return true;
        }

        public static bool TryParseStatus(
            HttpResponseMessage response, string body,
            out SubscriptionMetadata metadata, out int pollAfterSeconds)
        {
            metadata = null;
            pollAfterSeconds = 60;
            // pollAfterSeconds keeps its default of 60 whenever false is returned before the clamp
            // below.
            if (response == null || !response.IsSuccessStatusCode ||
                string.IsNullOrWhiteSpace(body) || body.Length > 65536)
                return false;
            try
            {
                JavaScriptSerializer serializer = new JavaScriptSerializer
                {
                    MaxJsonLength = 65536,
                    RecursionLimit = 16
                };
                var document = serializer.DeserializeObject(body) as Dictionary<string, object>;
                object active;
                // Only the type of active is checked; besides it, at least one expiry header must
                // exist, and a present but unusable one counts.
                if (document == null || !document.TryGetValue("active", out active) || !(active is bool))
                    return false;
                if (Header(response, "X-Tortetix-Access-Until") == null &&
                    Header(response, "X-Tortetix-Expiry-Kind") == null &&
                    Header(response, "subscription-userinfo") == null)
                    return false;
                object raw;
                // Only a JSON integer is used, clamped to 30..300: 5 becomes 30 and 1000 becomes
                // 300, while a string or fraction keeps 60.
                if (document.TryGetValue("pollAfterSeconds", out raw) && raw is int)
                    pollAfterSeconds = Math.Max(30, Math.Min(300, (int)raw));
                metadata = FromResponse(response);
                return true;
            }
            catch (ArgumentException) { }
            catch (InvalidOperationException) { }
            return false;
        }

        /// <summary>
        /// Returns null when the header is absent, "" when it is unusable, and otherwise its one
        /// value. A header found in both the response and content headers, more than one value, or
        /// a value failing ValidHeader gives ""; Take(2) is enough to tell one value from several.
        /// </summary>
        private static string Header(HttpResponseMessage response, string name)
        {
            bool primaryPresent = response.Headers.TryGetValues(name, out IEnumerable<string> primary);
            bool secondaryPresent = response.Content != null &&
                response.Content.Headers.TryGetValues(name, out IEnumerable<string> secondary);
            if (primaryPresent)
            {
                if (secondaryPresent)
                    return "";
                string[] values = primary.Take(2).ToArray();
                return values.Length == 1 && ValidHeader(values[0]) ? values[0] : "";
            }
            if (response.Content != null && response.Content.Headers.TryGetValues(name, out secondary))
            {
                string[] values = secondary.Take(2).ToArray();
                return values.Length == 1 && ValidHeader(values[0]) ? values[0] : "";
            }
            return null;
        }

        private static bool ValidHeader(string value)
        {
            return value != null && value.Length <= MaxHeaderLength &&
                !value.Any(c => char.IsControl(c) && c != '\t');
        }

        private static string KnownKind(string value)
        {
            if (!ValidHeader(value)) return "unknown";
            string normalized = value.Trim().ToLowerInvariant();
            return normalized == "balance" || normalized == "trial" || normalized == "fixed"
                ? normalized
                : "unknown";
        }

        private static long ParseSeconds(string value)
        {
            long parsed;
            // NumberStyles.None allows only digits after Trim: " 42 " yields 42, while "+42",
            // "4.2", 0 and values above MaxUnixSeconds yield 0.
            if (!ValidHeader(value) || !long.TryParse(value.Trim(), NumberStyles.None,
                CultureInfo.InvariantCulture, out parsed) ||
                parsed <= 0 || parsed > MaxUnixSeconds)
                return 0;
            return parsed;
        }
    }
}
