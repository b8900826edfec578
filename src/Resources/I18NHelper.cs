using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using Newtonsoft.Json;

namespace Shared.Client.Resources
{
    public static class I18NHelper
    {
        private const string DefaultLanguage = "en";
        private static readonly object Lock = new object();
        private static Dictionary<string, string> _defaultTable;
        private static Dictionary<string, string> _table;

        public static void SetLanguageFromLocale(string locale)
        {
            var language = LanguageOf(locale);
            // "en" needs no table because Localize falls back to the default one; a language
            // without a resource also ends with a null table.
            var table = language == DefaultLanguage ? null : LoadTable(language);

            lock (Lock)
            {
                _table = table;
            }
        }

        public static string Localize(string key)
        {
            if (key == null)
            {
                return null;
            }

            Dictionary<string, string> table;
            Dictionary<string, string> defaultTable;
            lock (Lock)
            {
                // Loaded once on first use; if the resource is missing an empty table is kept, so
                // the load is not retried.
                _defaultTable = _defaultTable ?? LoadTable(DefaultLanguage) ?? new Dictionary<string, string>();
                table = _table;
                defaultTable = _defaultTable;
            }

            if (table != null && table.TryGetValue(key, out var text) && text != null)
            {
                return text;
            }

            // Order is the chosen language, then "en", then the key itself, so a missing text
            // shows its key.
            return defaultTable.TryGetValue(key, out var defaultText) && defaultText != null ? defaultText : key;
        }

        private static string LanguageOf(string locale)
        {
            if (string.IsNullOrWhiteSpace(locale))
            {
                return DefaultLanguage;
            }

            // "pt_BR" and "pt-BR" both give "pt"; "-BR" gives an empty part and falls back to the
            // default.
            var language = locale.Trim().Split('-', '_')[0].ToLowerInvariant();
            return language.Length == 0 ? DefaultLanguage : language;
        }

        private static Dictionary<string, string> LoadTable(string language)
        {
            try
            {
                var assembly = typeof(I18NHelper).GetTypeInfo().Assembly;
                using (var stream = assembly.GetManifestResourceStream("Strings." + language + ".json"))
                {
                    if (stream == null)
                    {
                        return null;
                    }

                    using (var reader = new StreamReader(stream))
                    {
                        return JsonConvert.DeserializeObject<Dictionary<string, string>>(reader.ReadToEnd());
                    }
                }
            }
            catch (Exception)
            {
                // Any read or parse error counts as no table.
                return null;
            }
        }
    }
}
