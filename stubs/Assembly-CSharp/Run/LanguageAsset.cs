// Stand-in for the game's language asset: one language of the game and the engine locale it uses.
using UnityEngine;
using UnityEngine.Localization;

public partial class LanguageAsset : ScriptableObject
{
    public Locale LocaleReference;
}
