// Stand-in for the game's Localization: replaces $tokens in text from a word table (filled by Jotunn's LocalizationManager).
using System.Collections.Generic;
using System.Text;

public class Localization
{
    private static Localization m_instance;

    public static Localization instance => m_instance ?? (m_instance = new Localization());

    private readonly Dictionary<string, string> m_translations = new Dictionary<string, string>();
    private readonly string m_language = "English";

    public string GetSelectedLanguage() => m_language;

    /// <summary>Adds or replaces the text of a token (the key without its '$').</summary>
    public void AddWord(string key, string value)
    {
        if (string.IsNullOrEmpty(key)) return;
        if (key[0] == '$') key = key.Substring(1);
        m_translations[key] = value;
    }

    /// <summary>The text of a token, without its '$'; false if the table lacks it.</summary>
    public bool TryTranslate(string word, out string translated)
    {
        if (word != null && word.StartsWith("$")) word = word.Substring(1);
        return m_translations.TryGetValue(word ?? "", out translated);
    }

    /// <summary>Replaces every $token that the table holds; unknown tokens are left as they are.</summary>
    public string Localize(string text)
    {
        if (string.IsNullOrEmpty(text) || text.IndexOf('$') < 0) return text;
        var sb = new StringBuilder(text.Length);
        int i = 0;
        while (i < text.Length)
        {
            char c = text[i];
            if (c == '$')
            {
                int end = i + 1;
                while (end < text.Length && (char.IsLetterOrDigit(text[end]) || text[end] == '_')) end++;
                string key = text.Substring(i + 1, end - i - 1);
                if (key.Length > 0 && m_translations.TryGetValue(key, out string value))
                {
                    sb.Append(value);
                    i = end;
                    continue;
                }
            }
            sb.Append(c);
            i++;
        }
        return sb.ToString();
    }

    /// <summary>Localizes the text, then puts the localized words in for $1, $2 …</summary>
    public string Localize(string text, params string[] words)
    {
        string result = Localize(text);
        if (words == null) return result;
        for (int i = words.Length - 1; i >= 0; i--)
            result = result.Replace("$" + (i + 1), Localize(words[i]));
        return result;
    }
}
