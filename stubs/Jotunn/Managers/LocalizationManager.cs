// Stand-in for Jotunn's LocalizationManager: mods' translations, fed into the game's Localization and read by TryTranslate.
using System.Collections.Generic;
using Jotunn.Entities;

namespace Jotunn.Managers
{
    public class LocalizationManager
    {
        private const string DefaultLanguage = "English";

        private static LocalizationManager s_instance;
        public static LocalizationManager Instance => s_instance ??= new LocalizationManager();

        private readonly CustomLocalization m_localization = new CustomLocalization();

        /// <summary>The calling mod's localization (one shared table here).</summary>
        public CustomLocalization GetLocalization() => m_localization;

        /// <summary>
        /// The text of a "$token" (or bare token) in the game's language, then in English; the game's
        /// own table next; the word itself when nothing has it.
        /// </summary>
        public string TryTranslate(string word)
        {
            if (string.IsNullOrEmpty(word)) return word;
            string token = word.StartsWith("$") ? word.Substring(1) : word;
            string language = Language();
            if (m_localization.TryGet(language, token, out string text)) return text;
            if (language != DefaultLanguage && m_localization.TryGet(DefaultLanguage, token, out text)) return text;
            if (Localization.instance.TryTranslate(token, out string game)) return game;
            return word;
        }

        private static string Language()
        {
            string language = Localization.instance.GetSelectedLanguage();
            return string.IsNullOrEmpty(language) ? DefaultLanguage : language;
        }

        // Words of the game's language go straight into the game's table; English ones too unless
        // the language has its own word for the token.
        internal void OnTranslationsAdded(CustomLocalization loc, string language, Dictionary<string, string> words)
        {
            string current = Language();
            if (language != current && language != DefaultLanguage) return;
            foreach (var kv in words)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                string token = kv.Key.TrimStart('$');
                if (language != current && loc.TryGet(current, token, out _)) continue;
                Localization.instance.AddWord(token, kv.Value);
            }
        }
    }
}
