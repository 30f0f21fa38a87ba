// Stand-in for the game's cosmetic shop machine: a local player by it with a cosmetic token presses grab
// to spend the latest token on a cosmetic of the token's rarity not yet unlocked.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class CosmeticShopMachine : MonoBehaviour
{
    public enum State
    {
        Idle,
        Drawing,
    }

    public static CosmeticShopMachine instance;
    private InfoTextTrigger infoTextTrigger;
    private State stateCurrent = State.Idle;
    private float stateTimer;
    private bool stateImpulse = true;
    /// <summary>The cosmetic the last draw unlocked; -1 before any.</summary>
    public int lastDraw = -1;

    private void Awake()
    {
        instance = this;
        infoTextTrigger = GetComponentInChildren<InfoTextTrigger>(true);
    }

    private void OnDestroy()
    {
        if (instance == this) instance = null;
    }

    private void Update()
    {
        InfoTextTriggerLogic();
        switch (stateCurrent)
        {
            case State.Idle:
                StateIdle();
                break;
            case State.Drawing:
                stateTimer -= Time.deltaTime;
                if (stateTimer <= 0f) StateSet(State.Idle);
                break;
        }
    }

    private void StateSet(State state)
    {
        stateCurrent = state;
        stateImpulse = true;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void InfoTextTriggerLogic()
    {
        if (!infoTextTrigger) return;
        int tokens = MetaManager.instance ? MetaManager.instance.cosmeticTokens.Count : 0;
        infoTextTrigger.TextSet(stateCurrent != State.Idle ? "Drawing..."
            : tokens > 0 ? "[grab] Spend a cosmetic token (" + tokens + " left)" : "Extract cosmetic boxes to earn tokens");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void StateIdle()
    {
        if (stateImpulse)
        {
            stateImpulse = false;
            stateTimer = 0.5f;
            return;
        }
        stateTimer -= Time.deltaTime;
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (stateTimer > 0f || !infoTextTrigger || !infoTextTrigger.Active || !SemiFunc.InputDown(InputKey.Grab) || !local || local.isDisabled) return;
        MetaManager meta = MetaManager.instance;
        if (!meta || meta.cosmeticTokens.Count == 0) return;
        stateTimer = 1f;
        int rarity = meta.cosmeticTokens[meta.cosmeticTokens.Count - 1];
        List<int> candidates = meta.GetPossibleCosmetics((SemiFunc.Rarity)rarity, false);
        if (candidates.Count == 0) return;
        meta.cosmeticTokens.RemoveAt(meta.cosmeticTokens.Count - 1);
        lastDraw = candidates[SemiFunc.StandInRandom.Next(candidates.Count)];
        meta.cosmeticUnlocks.Add(lastDraw);
        meta.Save();
        stateTimer = 1.5f;
        StateSet(State.Drawing);
    }
}
