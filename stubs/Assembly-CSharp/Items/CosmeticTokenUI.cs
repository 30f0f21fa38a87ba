// Stand-in for the game's CosmeticTokenUI: the HUD count of the local player's cosmetic draw tokens, refreshed by Setup.
using UnityEngine;

public partial class CosmeticTokenUI : MonoBehaviour
{
    public static CosmeticTokenUI instance;
    public int tokensShown;

    private void Awake()
    {
        instance = this;
        Setup();
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    public void Setup() => tokensShown = MetaManager.instance ? MetaManager.instance.cosmeticTokens.Count : 0;
}
