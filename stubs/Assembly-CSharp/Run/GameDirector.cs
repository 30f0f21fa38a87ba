// Stand-in for the game's GameDirector: the state of the current level (loading, intro, gameplay, outro), the list of the players' avatars in it, the local player's outro, and the team wipe that fails a run level.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;

public partial class GameDirector : MonoBehaviour
{
    public enum gameState
    {
        /// <summary>The level is being generated and the players spawned.</summary>
        Load,
        /// <summary>The intro: the loading screen plays the level animation.</summary>
        Start,
        /// <summary>Gameplay.</summary>
        Main,
        /// <summary>The level is over: each player's outro plays before the next scene loads.</summary>
        Outro,
        /// <summary>A menu level is shown.</summary>
        Menu,
        Shop,
        Leaderboard,
        /// <summary>The intro is over and the players have control: the gameplay state.</summary>
        Play = Main,
    }

    public static GameDirector instance;

    public gameState currentState = gameState.Load;

    /// <summary>Every player's avatar in the current level; avatars add themselves when they spawn.</summary>
    public List<PlayerAvatar> PlayerList = new List<PlayerAvatar>();

    /// <summary>Seconds an outro plays.</summary>
    public float outroTime = 1f;

    /// <summary>Seconds between a team wipe and the end of the level.</summary>
    public float deathTime = 2f;

    private float stateTimer;
    private bool outroSent;
    private float wipedTime = -1f;

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    /// <summary>A new level scene: the list starts empty and the level loads.</summary>
    internal void LevelLoad()
    {
        PlayerList.Clear();
        currentState = gameState.Load;
        stateTimer = 0f;
        wipedTime = -1f;
    }

    private void Update()
    {
        PlayerList.RemoveAll(avatar => !avatar);
        stateTimer += Time.deltaTime;
        switch (currentState)
        {
            case gameState.Load:
                if (LevelGenerator.Instance && LevelGenerator.Instance.Generated) SetState(gameState.Start);
                break;
            case gameState.Start:
                gameStateStart();
                break;
            case gameState.Main:
                TeamWipeCheck();
                break;
            case gameState.Outro:
                OutroUpdate();
                break;
        }
    }

    private void SetState(gameState state)
    {
        currentState = state;
        stateTimer = 0f;
        outroSent = false;
    }

    /// <summary>The intro: gameplay starts once the loading screen has played the level animation (menu
    /// levels have none).</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void gameStateStart()
    {
        if (currentState != gameState.Start) return;
        if (!SemiFunc.MenuLevel() && LoadingUI.instance && !LoadingUI.instance.LevelAnimationCompleted) return;
        SetState(gameState.Main);
    }

    /// <summary>Ends the level: the outro plays on every avatar, then RunManager loads the next scene.</summary>
    public void OutroStart()
    {
        if (currentState == gameState.Outro) return;
        SetState(gameState.Outro);
    }

    /// <summary>Once the outro has played here, the local player's avatar tells everyone its outro is done.</summary>
    private void OutroUpdate()
    {
        if (outroSent || stateTimer < outroTime) return;
        outroSent = true;
        PlayerAvatar local = SemiFunc.PlayerAvatarLocal();
        if (local && local.photonView && local.photonView.ViewID != 0) local.photonView.RPC("OutroDoneRPC", RpcTarget.All);
    }

    /// <summary>On the host of a run level, a team whose every player is dead fails the level after a
    /// moment.</summary>
    private void TeamWipeCheck()
    {
        if (!SemiFunc.RunIsLevel() || !SemiFunc.IsMasterClientOrSingleplayer() || !RunManager.instance || PlayerList.Count == 0)
        {
            wipedTime = -1f;
            return;
        }
        foreach (PlayerAvatar avatar in PlayerList)
        {
            if (!avatar.StandInIsDead)
            {
                wipedTime = -1f;
                return;
            }
        }
        if (wipedTime < 0f) wipedTime = Time.time;
        else if (Time.time - wipedTime >= deathTime)
        {
            wipedTime = -1f;
            RunManager.instance.ChangeLevel(false, true);
        }
    }
}
