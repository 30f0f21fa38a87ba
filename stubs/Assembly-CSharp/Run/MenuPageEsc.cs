// Stand-in for the game's MenuPageEsc: the pause page in a level: a microphone level row for each other player in the room, and the buttons to resume and to leave the game.
using System.Collections.Generic;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

public partial class MenuPageEsc : MenuPage
{
    private readonly Dictionary<Player, MenuSliderPlayerMicGain> playerMicGainSliders = new Dictionary<Player, MenuSliderPlayerMicGain>();
    private RectTransform sliderList;

    protected override void Awake()
    {
        base.Awake();
        headerText = "Paused";
        sliderList = MenuManager.StandInRect(transform, "Player Sliders", new Vector2(280f, 430f), new Vector2(400f, 320f), new Vector2(0f, 1f));
        Button("Resume", "Resume", new Vector2(380f, 40f), () => MenuManager.instance.PageCloseAll());
        Button("Leave", "Leave Game", new Vector2(600f, 40f), LeaveGame);
    }

    private void LateUpdate()
    {
        var others = new List<Player>(PhotonNetwork.InRoom ? PhotonNetwork.PlayerListOthers : new Player[0]);
        foreach (Player player in new List<Player>(playerMicGainSliders.Keys))
        {
            if (others.Contains(player) && !player.IsInactive) continue;
            if (playerMicGainSliders[player]) Destroy(playerMicGainSliders[player].gameObject);
            playerMicGainSliders.Remove(player);
        }
        foreach (Player player in others)
        {
            if (player.IsInactive || playerMicGainSliders.ContainsKey(player)) continue;
            RectTransform row = MenuManager.StandInRect(sliderList, "Mic " + player.NickName, Vector2.zero, new Vector2(400f, 32f), new Vector2(0f, 1f));
            MenuSliderPlayerMicGain slider = row.gameObject.AddComponent<MenuSliderPlayerMicGain>();
            slider.Setup(this, player);
            playerMicGainSliders[player] = slider;
        }
        int index = 0;
        foreach (MenuSliderPlayerMicGain slider in playerMicGainSliders.Values)
            ((RectTransform)slider.transform).anchoredPosition = new Vector2(0f, 320f - 32f * index++);
    }

    /// <summary>Leaves the room (or, alone, the run) for the main menu.</summary>
    private static void LeaveGame()
    {
        MenuManager.instance.PageCloseAll();
        if (PhotonNetwork.InRoom) PhotonNetwork.LeaveRoom();
        else if (RunManager.instance) RunManager.instance.ChangeLevel(false, false, RunManager.ChangeLevelType.MainMenu);
    }
}
