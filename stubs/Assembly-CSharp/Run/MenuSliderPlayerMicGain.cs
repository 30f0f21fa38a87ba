// Stand-in for the game's MenuSliderPlayerMicGain: a pause page row with one other player's microphone level, which GameManager keeps by the player's account.
using Photon.Realtime;
using UnityEngine;

public partial class MenuSliderPlayerMicGain : MonoBehaviour
{
    public Player player;
    public MenuSlider menuSlider;

    /// <summary>The account the level is kept under: the player's Steam ID (Photon user ID).</summary>
    private string PlayerId => player != null ? player.UserId : null;

    internal void Setup(MenuPage page, Player owner)
    {
        player = owner;
        menuSlider = gameObject.AddComponent<MenuSlider>();
        menuSlider.parentPage = page;
        if (GameManager.instance && !string.IsNullOrEmpty(PlayerId)) menuSlider.value = GameManager.instance.PlayerMicrophoneSettingGet(PlayerId);
        menuSlider.onChange = gain =>
        {
            if (GameManager.instance && !string.IsNullOrEmpty(PlayerId)) GameManager.instance.PlayerMicrophoneSettingSet(PlayerId, gain);
        };
    }
}
