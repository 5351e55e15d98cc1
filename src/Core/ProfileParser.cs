/*
 * Turns a single share link or a whole subscription body into checked VpnProfile objects. Parse
 * wraps ParseCore, which screens the raw text, splits the URI into host, port, credential, query
 * and fragment, then passes the query to ParseHysteria or ParseTlsProxy by scheme and ends with
 * Validate. ParseCandidates accepts a plain list of links or a Base64 encoding of one, runs each
 * line through Parse and keeps at most 256 profiles. Validate checks a finished profile on its own
 * terms, so a stored profile can be held to the same rules as a freshly parsed one. Rejections
 * raised here are FormatException objects carrying a user-facing message built by Error.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Net;
using System.Text;
using System.Text.RegularExpressions;

namespace Tortetix.Windows.Core
{
    public static class ProfileParser
    {
        /// <summary>
        /// Limit for one link, applied to both the UTF-16 character count and the UTF-8 byte count:
        /// 16 * 1024 = 16384.
        /// </summary>
        public const int MaxLinkLength = 16 * 1024;
        /// <summary>
        /// Limit for a whole subscription body, and separately for its Base64-decoded bytes: 2 *
        /// 1024 * 1024 = 2097152.
        /// </summary>
        public const int MaxSubscriptionLength = 2 * 1024 * 1024;

        /// <summary>
        /// Single-link entry point; a UriFormatException escaping the Uri members used in ParseCore
        /// becomes the same FormatException type that every other rejection uses.
        /// </summary>
        public static VpnProfile Parse(string text)
        {
            try
            {
                return ParseCore(text);
            }
            catch (UriFormatException)
            {
                throw Error("Некорректный адрес в ссылке конфигурации.");
            }
        }

        /// <summary>
        /// Character-level checks run on the raw string first, so Uri.TryCreate only receives text
        /// that already has no whitespace, control characters, backslashes or broken percent
        /// escapes.
        /// </summary>
        private static VpnProfile ParseCore(string text)
        {
            if (string.IsNullOrWhiteSpace(text)) throw Error("Вставьте ссылку конфигурации.");
            // Both counts matter because non-ASCII text takes more bytes than characters: 10000
            // Cyrillic characters pass the character limit but are 20000 UTF-8 bytes and fail.
            if (text.Length > MaxLinkLength || Encoding.UTF8.GetByteCount(text) > MaxLinkLength) throw Error("Ссылка конфигурации слишком длинная.");
            // Line breaks are stripped before the whitespace test, so a link wrapped across lines
            // still passes, while any space or tab inside it rejects the link.
            string raw = text.Trim().Replace("\r", "").Replace("\n", "");
            if (raw.Any(char.IsWhiteSpace) || raw.Any(char.IsControl) || raw.IndexOf('\\') >= 0)
                throw Error("Ссылка содержит недопустимые пробелы или символы. Используйте исходную ссылку.");
            // Every '%' must begin a two-hex-digit escape; both Uri.TryCreate and Decode are
            // reached only after this check.
            CheckEscapes(raw);
            Uri uri;
            if (!Uri.TryCreate(raw, UriKind.Absolute, out uri)) throw Error("Некорректная ссылка конфигурации.");
            string scheme = uri.Scheme.ToLowerInvariant();
            // hy2 is stored under the canonical name, so later branches and Validate only need to
            // test for hysteria2.
            if (scheme == "hy2") scheme = "hysteria2";
            if (scheme != "hysteria2" && scheme != "vless" && scheme != "trojan")
                throw Error("Поддерживаются ссылки Hysteria 2, VLESS и Trojan. Ссылку подписки импортируйте отдельно.");
            if (uri.AbsolutePath != "" && uri.AbsolutePath != "/")
                throw Error("Путь транспорта должен быть указан параметром path, а не после адреса сервера.");
            // IdnHost gives the ASCII (punycode) form of an internationalized name; the brackets
            // of an IPv6 literal are stripped so ValidHost and IPAddress.TryParse see a bare
            // address.
            string host = uri.IdnHost.Trim('[', ']');
            if (!ValidHost(host)) throw Error("Проверьте адрес VPN-сервера.");
            // Uri reports -1 when the link has no port and the scheme has no known default, which
            // falls back to 443; an explicit :0 is still caught by the range check.
            int port = uri.Port < 0 ? 443 : uri.Port;
            if (port < 1 || port > 65535) throw Error("Порт сервера должен быть от 1 до 65535.");
            // The user-info part before '@' is the password or UUID; it is percent-decoded before
            // the length (1 to 4096) and control-character checks.
            string credential = Decode(uri.UserInfo);
            if (credential.Length == 0 || credential.Length > 4096 || credential.Any(char.IsControl)) throw Error("В конфигурации отсутствует корректный ключ доступа.");
            Dictionary<string, string> query = Query(uri.Query);
            // The fragment after '#' is the display name; a blank one is replaced by a fixed
            // prefix plus the scheme in upper case, e.g. TROJAN.
            string name = Decode(uri.Fragment.TrimStart('#'));
            if (name.Any(char.IsControl) || name.Length > 120) throw Error("Название конфигурации содержит недопустимые символы или слишком длинное.");
            // sni/servername and insecure/allowInsecure are interchangeable spellings; Alias and
            // BooleanAlias reject a link that gives both with different values.
            var p = new VpnProfile
            {
                Protocol = scheme, Server = host, Port = port, Credential = credential,
                Name = string.IsNullOrWhiteSpace(name) ? "TORTETIX · " + scheme.ToUpperInvariant() : name,
                Sni = Alias(query, "sni", "servername"),
                AllowInsecure = BooleanAlias(query, "insecure", "allowInsecure"),
                Fingerprint = Get(query, "fp"),
                Alpn = ParseAlpn(Get(query, "alpn"))
            };
            // Without an explicit SNI the server host is used, so Sni is never empty past this
            // point.
            if (p.Sni.Length == 0) p.Sni = host;
            if (!ValidHost(p.Sni)) throw Error("Некорректное имя TLS-сервера (SNI).");
            IPAddress parsed;
            // SNI is stored in canonical form: IP literals as IPAddress prints them, names as
            // ASCII without a trailing dot, e.g. "example.com." becomes "example.com".
            p.Sni = IPAddress.TryParse(p.Sni, out parsed) ? parsed.ToString() : new IdnMapping().GetAscii(p.Sni.TrimEnd('.'));
            // The protocol branch fills the remaining fields and enforces which query keys that
            // protocol allows.
            if (scheme == "hysteria2") ParseHysteria(p, query);
            else ParseTlsProxy(p, query);
            // Runs the whole-profile rules that stored profiles are also checked against.
            Validate(p);
            return p;
        }

        /// <summary>
        /// Accepts plain text with one link per line or a standard or URL-safe Base64 encoding of
        /// such text, and returns between 1 and 256 profiles.
        /// </summary>
        public static List<VpnProfile> ParseCandidates(string text)
        {
            if (string.IsNullOrWhiteSpace(text) || text.Length > MaxSubscriptionLength || Encoding.UTF8.GetByteCount(text) > MaxSubscriptionLength) throw Error("Подписка пустая или превышает 2 МБ.");
            // A leading byte-order mark is dropped so the first link still matches at the start of
            // a line.
            string value = text.Trim().TrimStart('\uFEFF');
            // Multiline and case-insensitive: any line starting with a supported scheme marks the
            // body as plain text; otherwise the body is decoded as Base64.
            bool looksLikeLink = Regex.IsMatch(value, @"(?im)^\s*(hysteria2|hy2|vless|trojan)://");
            if (!looksLikeLink)
            {
                try
                {
                    // Whitespace is removed and the URL-safe characters '-' and '_' are mapped
                    // back to '+' and '/' before decoding.
                    string b64 = new string(value.Where(c => !char.IsWhiteSpace(c)).ToArray()).Replace('-', '+').Replace('_', '/');
                    // Padding is restored to a multiple of four: length 10 gets (4 - 10 % 4) % 4 =
                    // 2 '=' characters, length 12 gets none.
                    b64 = b64.PadRight(b64.Length + ((4 - b64.Length % 4) % 4), '=');
                    byte[] decodedBytes = Convert.FromBase64String(b64);
                    // Throwing FormatException sends oversized output to the same user message as
                    // malformed Base64.
                    if (decodedBytes.Length > MaxSubscriptionLength) throw new FormatException();
                    // The throwing UTF-8 decoder raises DecoderFallbackException on invalid byte
                    // sequences instead of substituting characters, so binary data is rejected
                    // rather than parsed.
                    value = new UTF8Encoding(false, true).GetString(decodedBytes).TrimStart('\uFEFF');
                }
                catch (Exception ex) when (ex is FormatException || ex is System.Text.DecoderFallbackException)
                {
                    throw Error("Подписка должна содержать ссылки конфигурации или их Base64-список.");
                }
            }
            var profiles = new List<VpnProfile>();
            // A body that is exactly one link, with a single scheme-like prefix anywhere in it,
            // goes straight to Parse so its specific error reaches the caller, unlike in the
            // per-line loop below.
            if (value.Length <= MaxLinkLength && Regex.IsMatch(value, @"\A(hysteria2|hy2|vless|trojan)://", RegexOptions.IgnoreCase)
                && Regex.Matches(value, @"(?i)[a-z][a-z0-9+.-]*://").Count == 1)
            {
                profiles.Add(Parse(value));
                return profiles;
            }
            // Blank lines and lines starting with '#' are skipped; a line that fails to parse is
            // dropped silently so one bad entry does not reject the whole list.
            foreach (string line in value.Split(new[] { '\r', '\n' }, StringSplitOptions.RemoveEmptyEntries))
            {
                string item = line.Trim();
                if (item.Length == 0 || item.StartsWith("#", StringComparison.Ordinal)) continue;
                try { profiles.Add(Parse(item)); }
                catch (FormatException) { }
                // Stops collecting at 256, the same ceiling ProfileSelection.Validate enforces.
                if (profiles.Count >= 256) break;
            }
            // When no line parsed but the text holds exactly one supported link, the whole text
            // goes through Parse again, so its result or its specific error is returned instead of
            // the generic message.
            if (profiles.Count == 0 && value.Length <= MaxLinkLength && Regex.Matches(value, "(?i)(hysteria2|hy2|vless|trojan)://").Count == 1) profiles.Add(Parse(value));
            else if (profiles.Count == 0) throw Error("В подписке нет поддерживаемых корректных конфигураций.");
            return profiles;
        }

        /// <summary>
        /// Parses as ParseCandidates(text) does, then lets the subscription metadata adjust each
        /// profile; null metadata leaves the profiles as parsed.
        /// </summary>
        public static List<VpnProfile> ParseCandidates(string text, SubscriptionMetadata metadata)
        {
            var profiles = ParseCandidates(text);
            if (metadata != null) foreach (VpnProfile p in profiles) metadata.ApplyTo(p);
            return profiles;
        }

        private static void ParseHysteria(VpnProfile p, Dictionary<string, string> q)
        {
            Known(q, "sni", "servername", "insecure", "allowInsecure", "alpn", "obfs", "obfs-password", "obfsPassword");
            string obfs = Get(q, "obfs");
            p.ObfsPassword = Alias(q, "obfs-password", "obfsPassword");
            if (obfs.Length != 0 && obfs != "salamander") throw Error("Этот вид маскировки Hysteria 2 не поддерживается.");
            if ((obfs == "salamander") != (p.ObfsPassword.Length > 0)) throw Error("Для маскировки Hysteria 2 нужны obfs=salamander и пароль маскировки.");
            // With no alpn given, Hysteria 2 defaults to h3.
            if (p.Alpn.Length == 0) p.Alpn = new[] { "h3" };
        }

        /// <summary>
        /// Handles VLESS and Trojan: settles security (TLS or REALITY) and transport (tcp, ws or
        /// grpc), then the fields each transport allows, rejecting any unsupported combination.
        /// </summary>
        private static void ParseTlsProxy(VpnProfile p, Dictionary<string, string> q)
        {
            Known(q, "sni", "servername", "insecure", "allowInsecure", "alpn", "fp", "security", "type", "host", "path", "serviceName", "mode", "headerType", "encryption", "flow", "pbk", "publicKey", "sid", "shortId");
            string security = Get(q, "security");
            // Trojan without a security key defaults to TLS; VLESS must name its security
            // explicitly.
            if (security.Length == 0 && p.Protocol == "trojan") security = "tls";
            if (security != "tls" && security != "reality") throw Error("Для VLESS и Trojan требуется явно настроенное защищённое соединение TLS или REALITY.");
            if (p.Protocol == "trojan" && security != "tls") throw Error("Для Trojan поддерживается TLS, но не REALITY.");
            string type = Get(q, "type");
            // A missing type or raw both mean tcp.
            if (type.Length == 0 || type == "raw") type = "tcp";
            if (type != "tcp" && type != "ws" && type != "grpc") throw Error("Поддерживаются транспорты TCP, WebSocket и gRPC. Эта ссылка использует другой транспорт.");
            p.Transport = type;
            string headerType = Get(q, "headerType");
            if (headerType.Length != 0 && headerType != "none") throw Error("Маскировка TCP-заголовков в этой конфигурации не поддерживается.");
            string mode = Get(q, "mode");
            // mode is accepted only as gun, and only with the grpc transport.
            if (mode.Length != 0 && (type != "grpc" || mode != "gun")) throw Error("Этот режим gRPC не поддерживается.");
            if (p.Protocol == "vless")
            {
                Guid uuid;
                // The credential must be a hyphenated 36-character UUID ("D" format) and not
                // Guid.Empty.
                if (!Guid.TryParseExact(p.Credential, "D", out uuid) || uuid == Guid.Empty) throw Error("В ссылке VLESS указан некорректный UUID.");
                string enc = Get(q, "encryption");
                if (enc.Length != 0 && enc != "none") throw Error("Этот режим шифрования VLESS не поддерживается.");
                p.Flow = Get(q, "flow");
                if (p.Flow.Length != 0 && p.Flow != "xtls-rprx-vision") throw Error("Этот режим потока VLESS не поддерживается.");
                if (p.Flow.Length != 0 && type != "tcp") throw Error("XTLS Vision поддерживается только с транспортом TCP.");
            }
            else if (Get(q, "encryption").Length != 0 || Get(q, "flow").Length != 0) throw Error("В ссылке Trojan указаны параметры другого протокола.");
            // REALITY requires tcp, a valid public key, a hex short ID of even length up to 16
            // digits, no insecure flag and an explicit SNI; the fingerprint defaults to chrome.
            if (security == "reality")
            {
                if (type != "tcp") throw Error("Для REALITY в этой версии поддерживается только TCP.");
                p.RealityPublicKey = Alias(q, "pbk", "publicKey");
                p.RealityShortId = Alias(q, "sid", "shortId");
                if (!ValidRealityKey(p.RealityPublicKey)) throw Error("Некорректный открытый ключ REALITY.");
                if (!Regex.IsMatch(p.RealityShortId, @"\A(?:[0-9a-fA-F]{2}){0,8}\z")) throw Error("Некорректный короткий идентификатор REALITY.");
                if (p.AllowInsecure) throw Error("Параметр insecure несовместим с REALITY.");
                if (p.Fingerprint.Length == 0) p.Fingerprint = "chrome";
                // The query is read again because p.Sni was already filled from the host when SNI
                // was missing, so it cannot show whether SNI was explicit.
                if (Alias(q, "sni", "servername").Length == 0) throw Error("Для REALITY необходимо имя сервера SNI.");
            }
            else if (Alias(q, "pbk", "publicKey").Length != 0 || Alias(q, "sid", "shortId").Length != 0) throw Error("Параметры REALITY указаны без security=reality.");
            p.HostHeader = Get(q, "host");
            // For gRPC the serviceName value is stored in Path, so Path holds the service name on
            // that transport.
            p.Path = type == "grpc" ? Get(q, "serviceName") : Get(q, "path");
            // An omitted WebSocket path becomes "/".
            if (type == "ws" && p.Path.Length == 0) p.Path = "/";
            if (type == "ws" && !p.Path.StartsWith("/", StringComparison.Ordinal)) throw Error("Путь WebSocket должен начинаться с косой черты.");
            if (type != "grpc" && Get(q, "serviceName").Length != 0) throw Error("Параметр serviceName допустим только для gRPC.");
            if (type == "grpc" && (Get(q, "path").Length != 0 || p.HostHeader.Length != 0)) throw Error("Для gRPC используйте serviceName и SNI; path и host не поддерживаются.");
            if (type == "tcp" && (p.Path.Length != 0 || p.HostHeader.Length != 0)) throw Error("Для обычного TCP параметры path и host не поддерживаются.");
        }

        /// <summary>
        /// Rejects a null profile or null fields instead of dereferencing them, re-checks every
        /// cross-field rule the parsers apply, then hands the profile to
        /// SubscriptionMetadata.Normalize.
        /// </summary>
        internal static void Validate(VpnProfile p)
        {
            if (p == null || !ValidHost(p.Server) || !ValidHost(p.Sni) || p.Port < 1 || p.Port > 65535) throw Error("Конфигурация сервера повреждена. Импортируйте её заново.");
            if (p.Protocol != "hysteria2" && p.Protocol != "vless" && p.Protocol != "trojan") throw Error("Протокол не поддерживается.");
            if (string.IsNullOrEmpty(p.Credential) || p.Credential.Length > 4096 || p.Credential.Any(char.IsControl)) throw Error("Некорректный ключ доступа.");
            if (p.Transport != "tcp" && p.Transport != "ws" && p.Transport != "grpc") throw Error("Транспорт не поддерживается.");
            foreach (string v in new[] { p.Name, p.Path, p.HostHeader, p.Flow, p.ObfsPassword, p.Fingerprint, p.RealityPublicKey, p.RealityShortId })
                if (v == null || v.Length > 4096 || v.Any(char.IsControl)) throw Error("Конфигурация содержит недопустимые параметры.");
            if (p.HostHeader.Any(char.IsWhiteSpace)) throw Error("Некорректный Host-заголовок.");
            // Membership is tested with case-sensitive string equality, so "Chrome" is rejected;
            // an empty fingerprint is allowed.
            string[] fps = { "chrome", "firefox", "edge", "safari", "ios", "android", "360", "qq", "random", "randomized" };
            if (p.Fingerprint.Length != 0 && !fps.Contains(p.Fingerprint)) throw Error("Этот отпечаток TLS не поддерживается.");
            // At most 8 ALPN entries, each 1 to 255 characters in the printable ASCII range 33 to
            // 126, so spaces are excluded.
            if (p.Alpn == null || p.Alpn.Length > 8 || p.Alpn.Any(s => string.IsNullOrEmpty(s) || s.Length > 255 || s.Any(c => c < 33 || c > 126))) throw Error("Некорректный список протоколов ALPN.");
            if (p.Protocol == "vless")
            {
                Guid uuid;
                if (!Guid.TryParseExact(p.Credential, "D", out uuid) || uuid == Guid.Empty) throw Error("Некорректный UUID VLESS.");
                if (p.Flow.Length != 0 && (p.Flow != "xtls-rprx-vision" || p.Transport != "tcp")) throw Error("Некорректный режим XTLS Vision.");
            }
            else if (p.Flow.Length != 0) throw Error("Параметры VLESS указаны для другого протокола.");
            if (p.Protocol == "hysteria2" && (p.Transport != "tcp" || p.Path.Length != 0 || p.HostHeader.Length != 0 || p.Fingerprint.Length != 0))
                throw Error("Параметры транспорта несовместимы с Hysteria 2.");
            if (p.Protocol != "hysteria2" && p.ObfsPassword.Length != 0) throw Error("Маскировка Hysteria 2 указана для другого протокола.");
            if (p.Transport == "ws" && !p.Path.StartsWith("/", StringComparison.Ordinal)) throw Error("Некорректный путь WebSocket.");
            if (p.Transport == "tcp" && (p.Path.Length != 0 || p.HostHeader.Length != 0)) throw Error("Некорректные параметры транспорта TCP.");
            if (p.Transport == "grpc" && p.HostHeader.Length != 0) throw Error("Host-заголовок gRPC не поддерживается.");
            // A short ID without a public key is invalid, while a public key with an empty short
            // ID is allowed.
            if (p.RealityPublicKey.Length == 0 && p.RealityShortId.Length != 0) throw Error("Короткий идентификатор REALITY указан без открытого ключа.");
            if (p.RealityPublicKey.Length != 0 && p.Fingerprint.Length == 0) throw Error("Для REALITY необходим отпечаток TLS.");
            // A non-empty public key marks a REALITY profile, which must be VLESS over tcp,
            // secure, with a valid key and short ID.
            if (p.RealityPublicKey.Length != 0 && (p.Protocol != "vless" || p.Transport != "tcp" || p.AllowInsecure || !ValidRealityKey(p.RealityPublicKey) || !Regex.IsMatch(p.RealityShortId, @"\A(?:[0-9a-fA-F]{2}){0,8}\z")))
                throw Error("Некорректные параметры REALITY.");
            SubscriptionMetadata.Normalize(p);
        }

        /// <summary>
        /// Accepts 43 URL-safe Base64 characters with an optional trailing '=', which must decode
        /// to exactly 32 bytes; one '=' is re-added so the decoder gets 43 + 1 = 44 characters, a
        /// multiple of four.
        /// </summary>
        private static bool ValidRealityKey(string key)
        {
            if (key == null || !Regex.IsMatch(key, @"\A[A-Za-z0-9_-]{43}=?\z")) return false;
            try { return Convert.FromBase64String(key.TrimEnd('=').Replace('-', '+').Replace('_', '/') + "=").Length == 32; }
            catch (FormatException) { return false; }
        }

        /// <summary>
        /// Accepts an IP literal or a DNS name whose ASCII labels are 1 to 63 letters, digits or
        /// inner hyphens; refusing '%' also excludes IPv6 zone suffixes.
        /// </summary>
        private static bool ValidHost(string host)
        {
            if (string.IsNullOrEmpty(host) || host.Length > 253 || host.Any(char.IsWhiteSpace) || host.Any(char.IsControl) || host.Contains("%")) return false;
            IPAddress ip;
            if (IPAddress.TryParse(host, out ip)) return true;
            // GetAscii throws ArgumentException for names it cannot map, which counts as invalid.
            try { host = new IdnMapping().GetAscii(host.TrimEnd('.')); }
            catch (ArgumentException) { return false; }
            return host.Split('.').All(label => Regex.IsMatch(label, @"\A[a-zA-Z0-9](?:[a-zA-Z0-9-]{0,61}[a-zA-Z0-9])?\z"));
        }

        /// <summary>
        /// Splits on commas without trimming, so "h2, http/1.1" yields " http/1.1", which Validate
        /// then rejects for its space.
        /// </summary>
        private static string[] ParseAlpn(string value) { return value.Length == 0 ? Array.Empty<string>() : value.Split(','); }
        /// <summary>
        /// Builds a case-insensitive map; each pair needs a non-empty key before '=', and a
        /// repeated key, even one differing only in case, rejects the link.
        /// </summary>
        private static Dictionary<string, string> Query(string value)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string part in value.TrimStart('?').Split('&'))
            {
                if (part.Length == 0) continue;
                int index = part.IndexOf('=');
                if (index < 1) throw Error("Некорректный параметр ссылки.");
                string k = Decode(part.Substring(0, index)), v = Decode(part.Substring(index + 1));
                if (result.ContainsKey(k)) throw Error("Ссылка содержит повторяющиеся параметры.");
                if (k.Length > 64 || k.Any(char.IsControl) || v.Any(char.IsControl)) throw Error("Некорректные параметры ссылки.");
                result.Add(k, v);
            }
            return result;
        }

        /// <summary>
        /// A missing key reads as "", which callers treat as not set.
        /// </summary>
        private static string Get(Dictionary<string, string> query, string key) { string value; return query.TryGetValue(key, out value) ? value : ""; }
        /// <summary>
        /// Two spellings of one setting: if both are non-empty they must match exactly
        /// (case-sensitive), and the non-empty one is returned.
        /// </summary>
        private static string Alias(Dictionary<string, string> query, string first, string second)
        {
            string a = Get(query, first), b = Get(query, second);
            if (a.Length != 0 && b.Length != 0 && a != b) throw Error("В ссылке указаны противоречивые параметры.");
            return a.Length == 0 ? b : a;
        }
        /// <summary>
        /// A flag that is present but empty is an error, two present flags must agree, and a flag
        /// absent under both names yields false.
        /// </summary>
        private static bool BooleanAlias(Dictionary<string, string> query, string first, string second)
        {
            if ((query.ContainsKey(first) && Get(query, first).Length == 0) || (query.ContainsKey(second) && Get(query, second).Length == 0)) throw Error("Параметр проверки TLS не может быть пустым.");
            bool a = ParseBoolean(Get(query, first)), b = ParseBoolean(Get(query, second));
            if (query.ContainsKey(first) && query.ContainsKey(second) && a != b) throw Error("Параметры проверки TLS противоречат друг другу.");
            return a || b;
        }
        /// <summary>
        /// Accepts only 0/1 and false/true (case-insensitive); empty reads as false and anything
        /// else is an error.
        /// </summary>
        private static bool ParseBoolean(string value)
        {
            if (value.Length == 0 || value == "0" || value.Equals("false", StringComparison.OrdinalIgnoreCase)) return false;
            if (value == "1" || value.Equals("true", StringComparison.OrdinalIgnoreCase)) return true;
            throw Error("Некорректный параметр проверки TLS.");
        }
        /// <summary>
        /// Whitelist check, case-insensitive, so an unsupported option rejects the link instead of
        /// being silently ignored.
        /// </summary>
        private static void Known(Dictionary<string, string> query, params string[] names)
        {
            var allowed = new HashSet<string>(names, StringComparer.OrdinalIgnoreCase);
            if (query.Keys.Any(key => !allowed.Contains(key))) throw Error("Ссылка содержит параметры, которые эта версия TORTETIX пока не поддерживает.");
        }
        /// <summary>
        /// "%2F" passes, while "%2" at the end of the text or "%G1" fails.
        /// </summary>
        private static void CheckEscapes(string text)
        {
            for (int i = 0; i < text.Length; i++)
                if (text[i] == '%' && (i + 2 >= text.Length || !Uri.IsHexDigit(text[i + 1]) || !Uri.IsHexDigit(text[i + 2]))) throw Error("В ссылке повреждено кодирование символов.");
        }
        /// <summary>
        /// UnescapeDataString decodes percent escapes only, so '+' stays a plus sign rather than
        /// becoming a space.
        /// </summary>
        private static string Decode(string text) { try { return Uri.UnescapeDataString(text); } catch (UriFormatException) { throw Error("В ссылке повреждено кодирование символов."); } }
        /// <summary>
        /// Every parser error is a FormatException, which the per-line loop in ParseCandidates
        /// relies on to skip bad entries.
        /// </summary>
        private static FormatException Error(string message) { return new FormatException(message); }
    }
}
