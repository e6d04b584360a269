// Stand-in for the game's translations and constants (Vintagestory.API.Config).
using System;
using System.Collections.Generic;
using System.Globalization;

namespace Vintagestory.API.Config
{
    /// <summary>
    /// Translations come only from what code puts into Langs; the game's Lang instead loads them
    /// from each mod's language asset files.
    /// </summary>
    public static class Lang
    {
        /// <summary>Translations per language code; keys carry their domain ("alvolor:verva-x", "game:item-knife").</summary>
        public static readonly Dictionary<string, Dictionary<string, string>> Langs = new();
        public static string CurrentLocale { get; set; } = "en";

        static string Find(string langcode, string key)
        {
            if (key == null) return null;
            string full = key.Contains(':') ? key : "game:" + key;
            if (Langs.TryGetValue(langcode ?? CurrentLocale, out var d) || Langs.TryGetValue("en", out d))
                if (d.TryGetValue(full, out var s)) return s;
            return null;
        }
        static string Format(string s, object[] args)
        {
            if (args == null || args.Length == 0) return s;
            try { return string.Format(CultureInfo.InvariantCulture, s, args); } catch (FormatException) { return s; }
        }

        public static string Get(string key, params object[] args) => Format(Find(CurrentLocale, key) ?? key, args);
        public static string GetL(string langcode, string key, params object[] args) => Format(Find(langcode, key) ?? key, args);
        public static string GetIfExists(string key, params object[] args) => Find(CurrentLocale, key) is string s ? Format(s, args) : null;
    }

    public class GlobalConstants
    {
        public static int GeneralChatGroup = 0;
        public static string[] IgnoredStackAttributes = { "temperature", "toolMode", "renderVariant", "transitionstate" };
    }
}
