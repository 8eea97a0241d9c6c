// Stand-in for Unity Localization: string tables read from the game's
// Resources/Localization/<table>.json ({"locale": {"key": "text"}}), smart arguments as {0}.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;

namespace UnityEngine.Localization
{
    public class Locale
    {
        /// <summary>
        /// Identifier is a plain string in this stub, whereas in Unity Localization it is a
        /// LocaleIdentifier struct.
        /// </summary>
        public string Identifier;
        public static Locale CreateLocale(string code) => new() { Identifier = code };
    }
}

namespace UnityEngine.Localization.Settings
{
    public static class LocalizationSettings
    {
        public static Locale SelectedLocale { get; set; } = Locale.CreateLocale("en");
        public static readonly LocalizedStringDatabase StringDatabase = new();
    }

    public class LocalizedStringDatabase
    {
        public string GetLocalizedString(string table, string key, IList<object> arguments = null)
        {
            var file = Path.Combine(AppContext.BaseDirectory, "Resources", "Localization", table + ".json");
            var tables = JsonSerializer.Deserialize<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(file));
            var entries = tables.TryGetValue(LocalizationSettings.SelectedLocale.Identifier, out var e) ? e : tables.Values.First();
            if (!entries.TryGetValue(key, out var text)) return $"No translation found for '{key}' in {table}";
            return arguments == null ? text : string.Format(text, arguments.ToArray());
        }
    }
}
