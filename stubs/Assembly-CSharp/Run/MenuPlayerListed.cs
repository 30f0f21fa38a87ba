// Stand-in for the game's MenuPlayerListed: one row of the lobby's player list: the player's avatar and name, and the crown row; every frame the row takes its place in the list.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class MenuPlayerListed : MonoBehaviour
{
    /// <summary>The height of a row in the list.</summary>
    public const float RowSpacing = 32f;

    private PlayerAvatar playerAvatar;
    /// <summary>The name label's rectangle; its text is nameText.</summary>
    private RectTransform playerName;
    public string nameText = string.Empty;
    /// <summary>The row that only shows the host's crown.</summary>
    public bool forceCrown;
    public int listIndex;

    public PlayerAvatar PlayerAvatar => playerAvatar;

    /// <summary>Not part of the game: a row for an avatar under a list, at a place in it.</summary>
    internal static MenuPlayerListed StandInCreate(RectTransform list, PlayerAvatar avatar, int index)
    {
        RectTransform row = MenuManager.StandInRect(list, "Player " + (index + 1), Vector2.zero, new Vector2(400f, RowSpacing), new Vector2(0f, 1f));
        row.anchorMin = row.anchorMax = new Vector2(0f, 1f);
        MenuManager.StandInRect(row, "Panel", new Vector2(0f, RowSpacing), new Vector2(400f, RowSpacing), new Vector2(0f, 1f));
        MenuPlayerListed listed = row.gameObject.AddComponent<MenuPlayerListed>();
        listed.playerAvatar = avatar;
        listed.playerName = MenuManager.StandInRect(row, "Name", new Vector2(8f, 4f), new Vector2(300f, 24f), new Vector2(0f, 0f));
        listed.nameText = avatar ? avatar.playerName : string.Empty;
        listed.listIndex = index;
        return listed;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Update()
    {
        if (playerAvatar) nameText = playerAvatar.playerName;
        transform.localPosition = new Vector3(0f, -RowSpacing * listIndex, 0f);
    }
}
