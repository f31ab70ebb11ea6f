using System;
using System.Collections.Generic;
using System.IO;
using System.Text.RegularExpressions;
using Mafi.Localization;

namespace SexyCalendar
{
    /// <summary>
    /// Small language-pack translator. The mod-owned English UI text serves as
    /// stable localization keys.
    /// When no pack exists, or a key is absent, the English text is returned unchanged.
    /// </summary>
    internal static class ModTranslation
    {
        private static Dictionary<string, string> s_translations = new Dictionary<string, string>(StringComparer.Ordinal);
        private static string s_language = "en";
        private static bool s_initialized;

        internal static void Initialize(string modRootPath)
        {
            if (s_initialized) { return; }
            s_initialized = true;
            try
            {
                string language = LocalizationManager.CurrentLangInfo.CultureInfoId;
                // Traditional Chinese keeps its full tag; every other language is cut to its
                // two-letter prefix, so "pt-BR" loads pt.json.
                string seed = language.StartsWith("zh-Hant", StringComparison.OrdinalIgnoreCase)
                    ? "zh-Hant" : (language.Length >= 2 ? language.Substring(0, 2) : "en");
                s_language = seed;
                string folder = Path.Combine(modRootPath, "translations");
                string path = Path.Combine(folder, seed + ".json");
                // English is the fallback pack; with neither file present, Get returns its input
                // unchanged.
                if (!File.Exists(path)) { path = Path.Combine(folder, "en.json"); }
                if (File.Exists(path)) { s_translations = ParseJson(File.ReadAllText(path)); }
            }
            catch { s_translations.Clear(); }
        }

        internal static string Get(string englishText)
        {
            if (englishText == null) { return string.Empty; }
            string translated;
            return s_translations.TryGetValue(englishText, out translated) ? translated : englishText;
        }

        internal static string Format(string englishFormat, params object[] args)
        {
            // A translated format must use the same placeholders as the English one, or
            // string.Format throws.
            return string.Format(Get(englishFormat), args ?? Array.Empty<object>());
        }

        internal static LocStrFormatted AsModLoc(this string englishText)
        {
            return Get(englishText).AsLoc();
        }

        private static Dictionary<string, string> ParseJson(string json)
        {
            Dictionary<string, string> values = new Dictionary<string, string>(StringComparer.Ordinal);
            // Extracts every "key": "value" pair of strings anywhere in the text, so nesting is
            // ignored and a later duplicate key wins.
            MatchCollection matches = Regex.Matches(json, "\"((?:[^\"\\\\]|\\\\.)*)\"\\s*:\\s*\"((?:[^\"\\\\]|\\\\.)*)\"");
            foreach (Match match in matches)
            {
                values[Unescape(match.Groups[1].Value)] = Unescape(match.Groups[2].Value);
            }
            return values;
        }

        private static string Unescape(string value)
        {
            // Only the quote, backslash, newline and tab escapes are decoded, in one pass (so
            // "\\n" stays a backslash and an n); any other escape stays as written.
            return Regex.Replace(value, "\\\\([\"\\\\nt])", match => match.Groups[1].Value == "n" ? "\n"
                : match.Groups[1].Value == "t" ? "\t" : match.Groups[1].Value);
        }
    }
}
