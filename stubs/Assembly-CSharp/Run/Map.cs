// Stand-in for the game's Map: the level's map, which the player's map tool shows (Active) and hides; its camera looks down on the level around the local player; it draws nothing.
using UnityEngine;

public partial class Map : MonoBehaviour
{
    public static Map Instance;

    /// <summary>How high above the local player the map camera looks down from.</summary>
    public const float CameraHeight = 20f;

    public bool Active;

    private Camera mapCamera;

    private void Awake()
    {
        Instance = this;
        var view = new GameObject("Dirt Finder Map Camera");
        view.transform.SetParent(transform, false);
        view.transform.rotation = Quaternion.Euler(90f, 0f, 0f);
        mapCamera = view.AddComponent<Camera>();
    }

    private void LateUpdate()
    {
        PlayerAvatar player = PlayerAvatar.instance;
        if (player && mapCamera) mapCamera.transform.position = player.transform.position + Vector3.up * CameraHeight;
    }

    private void OnDestroy()
    {
        if (Instance == this) Instance = null;
    }

    public void ActiveSet(bool active) => Active = active;
}
