// Stand-in for the game's CosmeticWorldObject: a cosmetic box of some rarity that players carry to an
// extraction point; extracted, it counts towards the round's cosmetic rewards (up to a limit); broken,
// it explodes and is lost. Its health shows as a ratio and it blinks when asked.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class CosmeticWorldObject : MonoBehaviour
{
    public enum BlinkType
    {
        Health,
        Extract,
    }

    [System.Serializable]
    public class BlinkSetup
    {
        public BlinkType type;
        public float duration = 1f;
    }

    public SemiFunc.Rarity rarity;
    public List<BlinkSetup> blinkSetups = new List<BlinkSetup>();
    public CosmeticWorldObjectHealth health;
    /// <summary>Set while the box stands inside an extraction point.</summary>
    private bool inExtraction;
    private float inExtractionTimer;
    /// <summary>The shown health ratio (0 to 1).</summary>
    private float healthAmountTarget = 1f;
    private bool exploding;
    private float explodeTimer;
    private BlinkType? blinking;
    private float blinkTimer;
    private NotValuableObject notValuableObject;
    private PhysGrabObject physGrabObject;
    private bool extracted;

    public bool InExtraction => inExtraction;

    private void Awake()
    {
        notValuableObject = GetComponent<NotValuableObject>();
        physGrabObject = GetComponent<PhysGrabObject>();
    }

    private void Start()
    {
        if (RoundDirector.instance && !RoundDirector.instance.cosmeticWorldObjects.Contains(this))
            RoundDirector.instance.cosmeticWorldObjects.Add(this);
    }

    private void OnDestroy()
    {
        if (RoundDirector.instance) RoundDirector.instance.cosmeticWorldObjects.Remove(this);
    }

    private void Update()
    {
        if (notValuableObject) HealthLogic();
        if (inExtractionTimer > 0f)
        {
            inExtractionTimer -= Time.deltaTime;
            if (inExtractionTimer <= 0f) inExtraction = false;
        }
        if (blinkTimer > 0f)
        {
            blinkTimer -= Time.deltaTime;
            if (blinkTimer <= 0f) blinking = null;
        }
        if (exploding && SemiFunc.IsMasterClientOrSingleplayer())
        {
            explodeTimer -= Time.deltaTime;
            if (explodeTimer <= 0f && physGrabObject && !physGrabObject.dead) physGrabObject.DestroyPhysGrabObject();
        }
    }

    /// <summary>Shows health as a ratio of the maximum.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void HealthLogic()
    {
        float ratio = notValuableObject.health / (float)notValuableObject.healthMax;
        healthAmountTarget = Mathf.Clamp01(ratio);
    }

    /// <summary>An extraction point holds the box this frame.</summary>
    internal void InExtractionSet()
    {
        inExtraction = true;
        inExtractionTimer = 0.25f;
    }

    /// <summary>Hands the box in: everyone counts the reward, then the master removes the box.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Extract()
    {
        if (extracted || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        extracted = true;
        PhotonView view = GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && view && view.ViewID != 0)
            view.RPC(nameof(ExtractRPC), RpcTarget.All);
        else
            ExtractRPC(default);
        if (physGrabObject) physGrabObject.DestroyPhysGrabObject();
        else Destroy(gameObject);
    }

    /// <summary>Counts the extracted box, unless the round already took its limit of boxes.</summary>
    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ExtractRPC(PhotonMessageInfo _info)
    {
        RoundDirector director = RoundDirector.instance;
        if (!director || director.cosmeticWorldObjectsExtracted.Count >= director.cosmeticWorldObjectsExtractedMax) return;
        if (CosmeticWorldObjectUI.instance) CosmeticWorldObjectUI.instance.Add(rarity);
        director.CosmeticWorldObjectExtracted(rarity);
    }

    [PunRPC]
    public void HealthUpdateRPC(float healthTarget, PhotonMessageInfo _info = default) => healthAmountTarget = healthTarget;

    /// <summary>The box has no health left: it explodes a second later (the master's call).</summary>
    internal void ExplodingSet()
    {
        PhotonView view = GetComponent<PhotonView>();
        if (PhotonNetwork.InRoom && view && view.ViewID != 0)
            view.RPC(nameof(ExplodingSetRPC), RpcTarget.All, true);
        else
            ExplodingSetRPC(true);
    }

    [PunRPC]
    public void ExplodingSetRPC(bool value, PhotonMessageInfo _info = default)
    {
        if (value && !exploding) explodeTimer = 1f;
        exploding = value;
    }

    private void BlinkStart(BlinkType type, bool force)
    {
        if (blinking.HasValue && !force) return;
        BlinkSetup setup = blinkSetups.Find(entry => entry != null && entry.type == type);
        if (setup == null) return;
        blinking = type;
        blinkTimer = setup.duration;
    }
}
