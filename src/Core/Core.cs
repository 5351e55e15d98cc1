/*
 * Derives a two-letter country code from a server name and rebuilds a display name around it. It
 * also decides whether a host name falls under a fixed list of domains whose traffic bypasses the
 * tunnel. Engine files listed in an embedded JSON manifest are copied into a data directory, with
 * each file's SHA-256 checked on the source, the copy and the destination. Credentials and proxy
 * links are masked in text. The classes share no state; the outside dependencies are
 * ProfileStore.SecureDirectory and the VpnProfile fields.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.RegularExpressions;
using System.Threading;
using System.Web.Script.Serialization;

namespace Tortetix.Windows.Core
{
    internal static class CountryDisplay
    {
        private static readonly Regex RegionalFlag = new Regex(
            @"\uD83C[\uDDE6-\uDDFF]\uD83C[\uDDE6-\uDDFF]",
            RegexOptions.CultureInvariant);

        /// <summary>
        /// Keys are codes that Code can return, and the first entry of each array is the label
        /// CleanName shows. When a name contains words from several countries, enumeration order
        /// decides which one wins.
        /// </summary>
        private static readonly Dictionary<string, string[]> Names =
            new Dictionary<string, string[]>
            {
                ["NL"] = new[] { "Нидерланды", "Netherlands", "Holland" },
                ["DE"] = new[] { "Германия", "Germany" },
                ["GB"] = new[] { "Великобритания", "United Kingdom", "Britain", "Лондон", "London" },
                ["RO"] = new[] { "Румыния", "Romania" },
                ["RU"] = new[] { "Россия", "Russia" }
            };

        public static string Code(string name)
        {
            // Tries three sources in order: a flag emoji, then a standalone code token, then any
            // listed name as a substring. Null, empty or unmatched input returns an empty string.
            if (string.IsNullOrEmpty(name))
                return "";

            var flag = RegionalFlag.Match(name);
            if (flag.Success)
            {
                // Each indicator maps to a letter by its offset from U+1F1E6, the indicator for A.
                // For example, the indicators for N and L give 13 and 11, hence "NL". The second
                // indicator starts at index 2 because the first takes two chars. Any flag is
                // accepted, not only the listed countries.
                int first = char.ConvertToUtf32(flag.Value, 0) - 0x1F1E6;
                int second = char.ConvertToUtf32(flag.Value, 2) - 0x1F1E6;
                string code = new string(new[] { (char)('A' + first), (char)('A' + second) });
                return code == "UK" ? "GB" : code;
            }

            // The code must stand alone, bounded by the start or end of the name or by a space, |,
            // /, _, · or -. For example, "DE-1" yields DE, while "DEV" does not match.
            var token = Regex.Match(name,
                @"(?:^|[\s|/_·-])(NL|DE|GB|UK|RO|RU)(?=$|[\s|/_·-])",
                RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            if (token.Success)
            {
                string code = token.Groups[1].Value.ToUpperInvariant();
                return code == "UK" ? "GB" : code;
            }

            // A plain substring test, so for example "Amsterdam Holland" gives NL.
            foreach (var item in Names)
                foreach (var word in item.Value)
                    if (name.IndexOf(word, StringComparison.OrdinalIgnoreCase) >= 0)
                        return item.Key;

            return "";
        }

        public static string CleanName(string name)
        {
            // Blank input gets the same fallback label as a name that cleans down to nothing.
            if (string.IsNullOrWhiteSpace(name))
                return "Сервер";

            string code = Code(name);
            string value = RegionalFlag.Replace(name, "").Replace("\uFE0F", "").Trim();
            if (code != "")
            {
                // For GB both spellings are removed, since Code maps UK to GB. Other codes are
                // escaped before entering the pattern, and the alphanumeric lookarounds keep the
                // code from being cut out of a longer word.
                string flags = code == "GB" ? "GB|UK" : Regex.Escape(code);
                value = Regex.Replace(value,
                    "(?<![A-Za-z0-9])(?:" + flags + ")(?![A-Za-z0-9])",
                    "",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
                // This prefix is stripped only when a country was found, and only after the code
                // removal, so it matches at the start of what remains.
                value = Regex.Replace(value, @"^TORTETIX[\s|/_·-]*", "",
                    RegexOptions.CultureInvariant | RegexOptions.IgnoreCase);
            }
            // Drops a trailing | or · with its spaces, then collapses whitespace and trims
            // separator characters from both ends. For example, "DE | Backup" loses the code,
            // becomes " | Backup" and then "Backup".
            value = Regex.Replace(value, @"\s*[|·]\s*(?=$)", "");
            value = Regex.Replace(value, @"\s+", " ").Trim(' ', '|', '·', '-', '/', '_');

            string[] names;
            // An empty code is not a key, so names without a known country keep their cleaned
            // text. Otherwise an empty value gives just the country label, and "Backup" gives the
            // label plus a backup suffix. A value equal to any of that country's words, such as
            // "Holland" for NL, collapses to the first label.
            if (Names.TryGetValue(code, out names))
            {
                if (value == "" || value.Equals("Backup", StringComparison.OrdinalIgnoreCase))
                    return names[0] + (value == "" ? "" : " · резерв");
                foreach (string item in names)
                    if (value.Equals(item, StringComparison.OrdinalIgnoreCase))
                        return names[0];
            }

            return value == "" ? "Сервер" : value;
        }
    }

    /// <summary>
    /// Домены сервисов, трафик к которым направляется напрямую, минуя VPN.
    /// </summary>
    internal static class DirectServices
    {
        public const string Revision = "20261122";

        /// <summary>
        /// Each entry matches itself and every subdomain through MatchesDomain.
        /// </summary>
        public static readonly string[] Domains =
        {
            "vk.com", "vk.ru", "vk.me", "vkuseraudio.net", "vkuserphoto.ru", "userapi.com",
            "yandex.ru", "yandex.com", "ya.ru", "yastatic.net", "yandex.net",
            "ozon.ru", "ozonusercontent.com", "ozone.ru",
            "wildberries.ru", "wb.ru", "wbbasket.ru", "avito.ru", "avito.st",
            "sberbank.ru", "sber.ru", "sberbank.com",
            "tbank.ru", "tinkoff.ru", "alfabank.ru", "vtb.ru",
            "gosuslugi.ru", "mos.ru", "nalog.gov.ru", "ok.ru", "mail.ru", "mycdn.me",
            "rutube.ru", "dzen.ru", "2gis.ru", "2gis.com", "kinopoisk.ru",

            // Финансы и банки
            "gazprombank.ru", "mkb.ru", "nspk.ru",

            "mts.ru",

            // Операторы связи, государственные сервисы и магазины приложений
            "megafon.ru", "rt.ru", "nalog.ru", "gu-st.ru", "sfr.gov.ru", "pfr.gov.ru", "fss.ru",
            "fssp.gov.ru", "rosreestr.gov.ru", "rosreestr.ru", "dom.gosuslugi.ru",
            "rustore.ru", "vkvideo.ru", "vkvideo.com", "wbstatic.net",

            // Остальные российские платформы и онлайн-магазины
            "sovcombank.ru", "halvacard.ru", "raiffeisen.ru", "rshb.ru",
            "psbank.ru", "pochtabank.ru", "uralsib.ru", "bspb.ru", "rencredit.ru",
            "akbars.ru", "cbr.ru", "ozonbank.ru", "megamarket.ru", "lamoda.ru",
            "detmir.ru", "dns-shop.ru", "citilink.ru", "mvideo.ru", "eldorado.ru",
            "vseinstrumenti.ru", "petrovich.ru", "goldapple.ru", "lemanapro.ru",

            // Региональный и социальный периметр
            "mosreg.ru", "rostrud.gov.ru", "trudvsem.ru", "gibdd.ru", "pochta.ru",
            "rzd.ru", "t2.ru", "yota.ru",

            // Игры и игровые платформы
            "steampowered.com", "steamcommunity.com", "steamcontent.com", "steamstatic.com",
            "steamserver.net", "steamusercontent.com", "steam-chat.com", "valvesoftware.com",
            "dota2.com", "counter-strike.net", "steamcdn-a.akamaihd.net",
            "steamuserimages-a.akamaihd.net", "epicgames.com", "epicgames.dev",
            "epicgamescdn.com", "battle.net", "battlenet.com", "blizzard.com",
            "blzstatic.com", "blz-contentstack.com", "rockstargames.com", "rsg.sc",
            "rockstarcdn.com", "ubisoft.com", "ubi.com", "ubisoftconnect.com",
            "ea.com", "origin.com", "gog.com", "gog-statics.com", "riotgames.com",
            "riotcdn.net", "valorant.com", "playvalorant.com", "leagueoflegends.com",
            "marvelrivals.com", "x20na.update.easebar.com", "cc.easebar.com",

            // Прочие порталы
            "yandex.kz", "yandex.by", "yandex.uz", "yandex.com.tr", "ebs.ru", "zakupki.gov.ru"
        };

        /// <summary>
        /// Проверка домена без обращения к DNS.
        /// </summary>
        public static bool MatchesDomain(string host)
        {
            // Rejects blank names and anything over 254 characters before scanning. A trailing dot
            // from a fully qualified name is removed, so "ya.ru." matches.
            if (string.IsNullOrWhiteSpace(host) || host.Length > 254)
                return false;
            host = host.TrimEnd('.');
            // Suffix matches need a leading dot, so "myvk.com" does not match "vk.com" while
            // "m.vk.com" does. The scan is linear over the whole list.
            foreach (string item in Domains)
                if (host.Equals(item, StringComparison.OrdinalIgnoreCase) ||
                    host.EndsWith("." + item, StringComparison.OrdinalIgnoreCase))
                    return true;
            return false;
        }
    }

    internal static class EngineFiles
    {
        /// <summary>
        /// Копирует файлы движка в каталог данных по одному файлу, сверяя SHA-256 с манифестом.
        /// </summary>
        public static string Prepare(string dataDirectory, CancellationToken token = default(CancellationToken))
        {
            // The manifest is a JSON object mapping a relative file name to its expected SHA-256
            // as hex. The same value is checked against the destination, the source and the
            // temporary copy.
            Dictionary<string, string> manifest;
            using (Stream source = Assembly.GetExecutingAssembly().GetManifestResourceStream("Tortetix.Windows.EngineManifest"))
            using (var reader = new StreamReader(source))
                manifest = new JavaScriptSerializer().Deserialize<Dictionary<string, string>>(reader.ReadToEnd());

            // Sources come from an Engine folder beside the application. The destination folder is
            // passed to ProfileStore.SecureDirectory before any file is written.
            string directory = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "Engine");
            string outputDirectory = Path.Combine(dataDirectory, "Engine-1.14.0-aad0ede0");
            ProfileStore.SecureDirectory(outputDirectory);

            foreach (var item in manifest)
            {
                token.ThrowIfCancellationRequested();
                string source = Path.Combine(directory, item.Key);
                string output = Path.Combine(outputDirectory, item.Key);

                // A destination that already hashes correctly is left untouched, so repeated calls
                // copy only what is missing or different. The source is hashed only when a copy is
                // needed.
                if (IsMatching(output, item.Value, token))
                    continue;

                // A missing, linked or altered source stops the whole run with an IOException.
                // Files already handled earlier in the loop stay in place.
                if (!IsMatching(source, item.Value, token))
                    throw new IOException("Файлы движка отсутствуют или изменены. Распакуйте полный архив TORTETIX заново.");

                // A destination that is a reparse point also fails IsMatching. Rather than replace
                // it, the run stops here.
                if (File.Exists(output) && (File.GetAttributes(output) & FileAttributes.ReparsePoint) != 0)
                    throw new IOException("Файл движка не должен быть ссылкой.");

                // The copy goes to a uniquely named temporary file in the same folder, and
                // CreateNew refuses to overwrite an existing file. The finally block deletes that
                // file after any failure or cancellation.
                string temporary = output + "." + Guid.NewGuid().ToString("N") + ".tmp";
                try
                {
                    using (var input = new FileStream(source, FileMode.Open, FileAccess.Read, FileShare.Read))
                    using (var copy = new FileStream(temporary, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        byte[] buffer = new byte[65536];
                        int count;
                        while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                        {
                            token.ThrowIfCancellationRequested();
                            copy.Write(buffer, 0, count);
                        }
                    }

                    // The copy is hashed again before it replaces the destination, so a
                    // destination is only swapped for content that matches the manifest.
                    if (!IsMatching(temporary, item.Value, token))
                        throw new IOException("Ошибка проверки копии движка.");

                    token.ThrowIfCancellationRequested();
                    // File.Replace swaps an existing file in place, and File.Move handles a first
                    // install. After either one, the temporary path is gone, so the finally block
                    // has nothing to delete.
                    if (File.Exists(output))
                        File.Replace(temporary, output, null);
                    else
                        File.Move(temporary, output);
                }
                finally
                {
                    if (File.Exists(temporary))
                        File.Delete(temporary);
                }
            }

            // This path is built without checking that the manifest lists that file.
            return Path.Combine(outputDirectory, "sing-box.exe");
        }

        private static bool IsMatching(
            string path,
            string expected,
            CancellationToken token)
        {
            // Returns false instead of throwing for a missing file or a reparse point. Otherwise
            // it hashes in 64 KB blocks, checking for cancellation on each block.
            if (!File.Exists(path) || (File.GetAttributes(path) & FileAttributes.ReparsePoint) != 0)
                return false;

            using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
            using (SHA256 digest = SHA256.Create())
            {
                byte[] buffer = new byte[65536];
                int count;
                while ((count = input.Read(buffer, 0, buffer.Length)) > 0)
                {
                    token.ThrowIfCancellationRequested();
                    digest.TransformBlock(buffer, 0, count, null, 0);
                }
                token.ThrowIfCancellationRequested();
                digest.TransformFinalBlock(buffer, 0, 0);

                // BitConverter gives dash-separated uppercase pairs, so removing the dashes yields
                // the 64-character hex form. The comparison ignores case, so a lowercase manifest
                // value also matches.
                return BitConverter.ToString(digest.Hash)
                    .Replace("-", "")
                    .Equals(expected, StringComparison.OrdinalIgnoreCase);
            }
        }

        public static string Redact(string value, VpnProfile profile, string secret)
        {
            string text = value ?? "";
            if (profile != null && !string.IsNullOrEmpty(profile.Credential)) text = text.Replace(profile.Credential, "[credential]");
            if (profile != null && !string.IsNullOrEmpty(profile.ObfsPassword)) text = text.Replace(profile.ObfsPassword, "[obfs]");
            if (!string.IsNullOrEmpty(secret)) text = text.Replace(secret, "[api-secret]");
            return Regex.Replace(text, @"(?i)(?:hysteria2|hy2|vless|trojan)://\S+", "[vpn-link]");
        }
    }
}
