// Stand-in for the game's LocalizedAsset: a display name's entry in the game's string tables.
using UnityEngine;
using UnityEngine.Localization;

public partial class LocalizedAsset : ScriptableObject
{
    public LocalizedString stringReference;
}
