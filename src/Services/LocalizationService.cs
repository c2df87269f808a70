/*
 * Loads UI strings from key=value .ini files in a lang folder beside the executable. Load always
 * merges English first and then overlays the chosen language. Text therefore falls back from the
 * chosen language to English, and finally to the key itself. Current is a process-wide instance
 * that starts in English and is read by the other services when they build status text.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Linq;
using System.Text;
using RackLinkControlPanel.Models;

namespace RackLinkControlPanel.Services
{
    internal sealed class LocalizationService
    {
        public const string DefaultLanguageCode = "en";
        private static readonly Encoding Utf8NoBom = new UTF8Encoding(false);
        /// <summary>
        /// Built on first use of the class; its constructor calls Load, so the lang files are read
        /// at that point.
        /// </summary>
        public static readonly LocalizationService Current = new LocalizationService();

        /// <summary>
        /// Keys compare case-insensitively, here and in ReadIni.
        /// </summary>
        private readonly Dictionary<string, string> values =
            new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);

        public LocalizationService()
        {
            Load(DefaultLanguageCode);
        }

        public string LanguageCode { get; private set; } = DefaultLanguageCode;

        public string LangDir
        {
            get
            {
                return Path.Combine(
                    AppDomain.CurrentDomain.BaseDirectory,
                    "lang");
            }
        }

        public IList<LanguageOption> LoadLanguages()
        {
            // Without the folder, only English is offered. With an empty folder the list is empty,
            // and English appears only if en.ini exists.
            if (!Directory.Exists(LangDir))
            {
                return new[]
                {
                    new LanguageOption(DefaultLanguageCode, "English")
                };
            }

            var languages = new List<LanguageOption>();
            languages.AddRange(Directory
                .GetFiles(LangDir, "*.ini")
                .Select(path => new LanguageOption(
                    Path.GetFileNameWithoutExtension(path),
                    GetDisplayName(path)))
                .OrderBy(item => item.DisplayName, StringComparer.CurrentCultureIgnoreCase)
                .ThenBy(item => item.Code, StringComparer.OrdinalIgnoreCase));
            return languages;
        }

        public void Load(string languageCode)
        {
            // Clearing first drops keys of a previously loaded language that the new one lacks.
            values.Clear();
            MergeLanguage(DefaultLanguageCode);
            string normalized = NormalizeLanguageCode(languageCode);
            // Input that normalizes to nothing, such as null or "!!", falls back to English.
            if (normalized.Length == 0) normalized = DefaultLanguageCode;
            if (!normalized.Equals(DefaultLanguageCode, StringComparison.OrdinalIgnoreCase))
                MergeLanguage(normalized);
            LanguageCode = normalized;
        }

        public string Text(string key)
        {
            string value;
            // A missing key returns the key itself, so an untranslated entry shows as, for
            // example, status.running rather than blank.
            return values.TryGetValue(key, out value) ? value : key;
        }

        public string Format(string key, params object[] args)
        {
            // Placeholders follow string.Format; a translated string with a placeholder index
            // beyond the arguments throws FormatException.
            return string.Format(CultureInfo.InvariantCulture, Text(key), args);
        }

        public static string NormalizeLanguageCode(string value)
        {
            if (string.IsNullOrWhiteSpace(value)) return "";
            var builder = new StringBuilder();
            // Lower-cases the input and keeps only a-z, 0-9, '-' and '_'. For example, " PT-BR "
            // becomes "pt-br" and "..\fr" becomes "fr", so the result is a bare file name.
            string normalized = value.Trim().ToLowerInvariant();
            foreach (char character in normalized)
            {
                if ((character >= 'a' && character <= 'z') ||
                    (character >= '0' && character <= '9') ||
                    character == '-' || character == '_')
                {
                    builder.Append(character);
                }
            }
            return builder.ToString();
        }

        private void MergeLanguage(string languageCode)
        {
            string path = Path.Combine(
                LangDir,
                NormalizeLanguageCode(languageCode) + ".ini");
            // A missing file leaves the existing values in place rather than raising an error.
            if (!File.Exists(path)) return;
            foreach (KeyValuePair<string, string> item in ReadIni(path))
                values[item.Key] = item.Value;
        }

        private static string GetDisplayName(string path)
        {
            string displayName;
            // Parses the whole file just for the display key. A missing or blank value falls back
            // to the file name, so de.ini shows as de.
            if (!ReadIni(path).TryGetValue("display", out displayName) ||
                displayName.Trim().Length == 0)
            {
                return Path.GetFileNameWithoutExtension(path);
            }
            return displayName.Trim();
        }

        private static Dictionary<string, string> ReadIni(string path)
        {
            var result = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            foreach (string raw in File.ReadAllLines(path, Utf8NoBom))
            {
                string line = raw.Trim();
                // Lines starting with ';' or '#' are comments. Lines without '=' or starting with
                // it are skipped, including section headers such as [main].
                if (line.Length == 0 || line.StartsWith(";") || line.StartsWith("#")) continue;
                int separator = line.IndexOf('=');
                if (separator <= 0) continue;
                // Splits at the first '=', so values may contain '='; a repeated key keeps its
                // last value.
                result[line.Substring(0, separator).Trim()] = line.Substring(separator + 1).Trim();
            }
            return result;
        }
    }
}
