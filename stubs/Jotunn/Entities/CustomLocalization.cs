// Stand-in for Jotunn's CustomLocalization: a mod's translations, per language, token -> text.
using System.Collections.Generic;
using Jotunn.Managers;

namespace Jotunn.Entities
{
    public class CustomLocalization
    {
        private readonly Dictionary<string, Dictionary<string, string>> m_map = new Dictionary<string, Dictionary<string, string>>();

        /// <summary>Adds (or replaces) translations of one language; tokens are given without "$".</summary>
        public void AddTranslation(string language, Dictionary<string, string> tokenValue)
        {
            if (string.IsNullOrEmpty(language) || tokenValue == null) return;
            if (!m_map.TryGetValue(language, out var words)) m_map[language] = words = new Dictionary<string, string>();
            foreach (var kv in tokenValue)
            {
                if (string.IsNullOrEmpty(kv.Key)) continue;
                words[kv.Key.TrimStart('$')] = kv.Value;
            }
            LocalizationManager.Instance.OnTranslationsAdded(this, language, tokenValue);
        }

        internal bool TryGet(string language, string token, out string text)
        {
            text = null;
            return m_map.TryGetValue(language, out var words) && words.TryGetValue(token, out text);
        }
    }
}
