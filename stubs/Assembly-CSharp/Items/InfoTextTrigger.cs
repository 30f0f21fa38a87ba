// Stand-in for the game's InfoTextTrigger: a prompt shown to the local player near it; the text's input
// tags (such as [grab]) are replaced by the action names.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class InfoTextTrigger : MonoBehaviour
{
    public float maxDistance = 2f;
    /// <summary>The prompt before it is fetched.</summary>
    public string infoText = string.Empty;
    /// <summary>What the player sees now; empty while out of reach.</summary>
    public string textShown = string.Empty;
    private bool active;
    private string infoTextLocalized;
    private bool localizedAssetFetched;
    private bool inputDisplayReplaceTagsFetched;

    public bool Active => active;

    /// <summary>Changes the prompt.</summary>
    internal void TextSet(string text)
    {
        if (text == infoText && localizedAssetFetched) return;
        infoText = text;
        localizedAssetFetched = false;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        Collider area = GetComponent<Collider>();
        Vector3 target = local ? (area && area.enabled ? area.ClosestPoint(local.transform.position) : transform.position) : Vector3.zero;
        active = local && !local.isDisabled && (local.transform.position - target).sqrMagnitude <= maxDistance * maxDistance;
        if (!active)
        {
            textShown = string.Empty;
            inputDisplayReplaceTagsFetched = false;
            return;
        }
        if (!localizedAssetFetched)
        {
            infoTextLocalized = infoText;
            localizedAssetFetched = true;
            inputDisplayReplaceTagsFetched = false;
        }
        if (!inputDisplayReplaceTagsFetched)
        {
            textShown = (infoTextLocalized ?? string.Empty).Replace("[grab]", "[" + InputKey.Grab + "]");
            inputDisplayReplaceTagsFetched = true;
        }
    }
}
