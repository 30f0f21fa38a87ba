// Stand-in for the game's LocalizationManager: the game's languages (by locale code) and the one chosen, English unless set.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Localization;

public partial class LocalizationManager : MonoBehaviour
{
    public static LocalizationManager instance;

    /// <summary>The languages the game offers, by locale code.</summary>
    public Dictionary<string, LanguageAsset> Locales = new Dictionary<string, LanguageAsset>();

    public LanguageAsset ActiveLocale;

    private void Awake()
    {
        if (!StandInSingleton.Claim(ref instance, this)) return;
        foreach (string code in new[] { "en-US", "zh-CN" })
        {
            var language = ScriptableObject.CreateInstance<LanguageAsset>();
            language.name = code;
            language.LocaleReference = Locale.CreateLocale(code);
            Locales[code] = language;
        }
        ActiveLocale = Locales["en-US"];
    }

    /// <summary>Chooses a language by its locale code; false when the game has none of that code.</summary>
    public bool LanguageSet(string code)
    {
        if (!Locales.TryGetValue(code, out LanguageAsset language)) return false;
        ActiveLocale = language;
        return true;
    }
}
