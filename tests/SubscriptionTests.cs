/*
 * Covers subscription metadata: expiry read from custom headers or from subscription-userinfo, the
 * display text for each expiry kind at a fixed time, building a status URI only for accepted
 * sources, and parsing a status reply into metadata and a bounded poll interval. Every Try method
 * is also tested on input it must refuse.
 */
using System;
using System.Net;
using System.Net.Http;
using Tortetix.Windows.Core;
using Xunit;

namespace Tortetix.Windows.Tests
{
    public class SubscriptionTests
    {
        /// <summary>
        /// The token is the last path segment and must be copied into the status query.
        /// </summary>
        private const string Source = "https://subscriptions.example:9443/sub/abcdefghijklmnopqrstuvwxyz0123456789ABCDEFG";

        [Fact]
        public void ReadsExpiryFromHeaders()
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK) { Content = new StringContent("") };
            // The kind is trimmed and lower-cased, so " Trial" becomes "trial", and the seconds
            // come from the access header.
            response.Headers.Add("X-Tortetix-Access-Until", "500");
            response.Headers.Add("X-Tortetix-Expiry-Kind", " Trial");
            SubscriptionMetadata structured = SubscriptionMetadata.FromResponse(response);
            Assert.Equal(new object[] { "trial", 500L }, new object[] { structured.ExpiryKind, structured.ExpiresAtSeconds });
            // A second kind header with a different value on the content makes the kind "unknown"
            // rather than picking one.
            response.Content.Headers.Add("X-Tortetix-Expiry-Kind", "balance");
            Assert.Equal("unknown", SubscriptionMetadata.FromResponse(response).ExpiryKind);
            // Among other keys, the expire entry gives a fixed expiry of 900.
            SubscriptionMetadata userinfo = SubscriptionMetadata.FromHeaders("upload=1; expire=900", null, null);
            Assert.Equal(new object[] { "fixed", 900L }, new object[] { userinfo.ExpiryKind, userinfo.ExpiresAtSeconds });
            // A duplicated expire key makes the kind "unknown".
            Assert.Equal("unknown", SubscriptionMetadata.FromHeaders("expire=900; expire=901", null, null).ExpiryKind);
            // Given an unknown kind, no time is kept; "+42" is refused even with a valid kind, and
            // a null response gives "unknown".
            Assert.Equal(0L, SubscriptionMetadata.FromHeaders("expire=900", null, "weekly").ExpiresAtSeconds);
            Assert.Equal(0L, SubscriptionMetadata.FromHeaders(null, "+42", "fixed").ExpiresAtSeconds);
            Assert.Equal("unknown", SubscriptionMetadata.FromResponse(null).ExpiryKind);
        }

        [Fact]
        public void DisplayTextFollowsKindAndTime()
        {
            // A fixed now of 1000000 s makes the text deterministic; an expiry equal to now counts
            // as expired.
            var now = DateTimeOffset.FromUnixTimeSeconds(1000000);
            Func<string, long, string> text = (kind, seconds) =>
                SubscriptionMetadata.DisplayText(new VpnProfile { ExpiryKind = kind, ExpiresAtSeconds = seconds }, now);
            Assert.StartsWith("Подписка до ", text("fixed", 2000000));
            Assert.StartsWith("Подписка истекла ", text("fixed", 1000000));
            Assert.StartsWith("Пробный доступ до ", text("trial", 2000000));
            // A balance expiry in the past gets its own past-tense prefix.
            Assert.StartsWith("Прогноз баланса был до ", text("balance", 10));
            Assert.Equal("Срок не передан — добавьте ссылку подписки", text("unknown", 2000000));
            // A profile with an import source but no kind gets a text of its own, different from
            // the unknown kind's, and a null profile gives an empty string.
            Assert.Equal("Срок подписки не указан", SubscriptionMetadata.DisplayText(new VpnProfile { ImportSource = Source }, now));
            Assert.Equal("", SubscriptionMetadata.DisplayText(null, now));
        }

        [Fact]
        public void StatusUriOnlyForAllowedSubscriptionHosts()
        {
            Uri status;
            // The host compares ignoring case, and the token moves from the path into the status
            // query.
            Assert.True(SubscriptionMetadata.TryGetStatusUri(Source.Replace("subscriptions", "SUBSCRIPTIONS"), out status));
            Assert.Equal("https://subscriptions.example:9443/api/android/status?token=abcdefghijklmnopqrstuvwxyz0123456789ABCDEFG", status.AbsoluteUri);
            Assert.False(SubscriptionMetadata.TryGetStatusUri(Source.Replace("subscriptions.example", "evil.example"), out status));
            // A token one character longer, another host, or plain http is refused, and status is
            // null after a refusal.
            Assert.False(SubscriptionMetadata.TryGetStatusUri(Source + "x", out status));
            Assert.False(SubscriptionMetadata.TryGetStatusUri(Source.Replace("https", "http"), out status));
            Assert.Null(status);
        }

        [Fact]
        public void ParsesStatusReply()
        {
            var response = new HttpResponseMessage(HttpStatusCode.OK);
            response.Headers.Add("subscription-userinfo", "expire=1900000000");
            SubscriptionMetadata metadata;
            int poll;
            // A requested poll of 5 comes back as 30, and the expiry comes from the
            // subscription-userinfo header.
            Assert.True(SubscriptionMetadata.TryParseStatus(response, "{\"active\":true,\"pollAfterSeconds\":5}", out metadata, out poll));
            Assert.Equal(new object[] { 30, 1900000000L }, new object[] { poll, metadata.ExpiresAtSeconds });
            // With active false, 1000 comes back as 300.
            Assert.True(SubscriptionMetadata.TryParseStatus(response, "{\"active\":false,\"pollAfterSeconds\":1000}", out metadata, out poll));
            Assert.Equal(300, poll);
            // The poll value sent as a string is not read as a number, and 60 is used.
            Assert.True(SubscriptionMetadata.TryParseStatus(response, "{\"active\":true,\"pollAfterSeconds\":\"90\"}", out metadata, out poll));
            Assert.Equal(60, poll);
            // false comes for a non-boolean active, broken JSON, a reply without the userinfo
            // header, or a 404 status, and metadata is then null.
            Assert.False(SubscriptionMetadata.TryParseStatus(response, "{\"active\":\"yes\"}", out metadata, out poll));
            Assert.False(SubscriptionMetadata.TryParseStatus(response, "{broken", out metadata, out poll));
            Assert.False(SubscriptionMetadata.TryParseStatus(new HttpResponseMessage(HttpStatusCode.OK), "{\"active\":true}", out metadata, out poll));
            Assert.False(SubscriptionMetadata.TryParseStatus(new HttpResponseMessage(HttpStatusCode.NotFound), "{\"active\":true}", out metadata, out poll));
            Assert.Null(metadata);
        }
    }
}
