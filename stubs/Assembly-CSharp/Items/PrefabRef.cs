// Stand-in for the game's PrefabRef: names a network prefab by its resource path and holds the loaded template.
using UnityEngine;

public partial class PrefabRef<T> where T : Object
{
    private T prefab;
    private string resourcePath;

    /// <summary>The path the prefab pool knows it by, e.g. "Items/Item Cart Medium".</summary>
    public string ResourcePath => resourcePath ?? string.Empty;

    /// <summary>The last part of the path.</summary>
    public string PrefabName
    {
        get
        {
            string path = ResourcePath;
            int slash = path.LastIndexOf('/');
            return slash < 0 ? path : path.Substring(slash + 1);
        }
    }

    public T Prefab => prefab;

    public bool IsValid() => prefab && !string.IsNullOrEmpty(resourcePath);

    public void SetPrefab(T asset, string path)
    {
        prefab = asset;
        resourcePath = path;
    }
}

public partial class PrefabRef : PrefabRef<GameObject>
{
}
