// Stand-in for PUN's prefab pool (Photon.Pun): IPunPrefabPool, and DefaultPool, whose ResourceCache the game
// stand-in fills with prefab templates by name (nothing is loaded from a Resources folder).
using System.Collections.Generic;
using UnityEngine;

namespace Photon.Pun
{
    public interface IPunPrefabPool
    {
        /// <summary>Returns an inactive instance; PhotonNetwork gives its views their IDs and then activates it.</summary>
        GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation);

        void Destroy(GameObject gameObject);
    }

    public class DefaultPool : IPunPrefabPool
    {
        public readonly Dictionary<string, GameObject> ResourceCache = new Dictionary<string, GameObject>();

        public GameObject Instantiate(string prefabId, Vector3 position, Quaternion rotation)
        {
            if (!ResourceCache.TryGetValue(prefabId, out GameObject prefab) || !prefab)
            {
                Debug.LogError($"DefaultPool failed to load \"{prefabId}\": no prefab of that name is registered.");
                return null;
            }
            bool wasActive = prefab.activeSelf;
            if (wasActive) prefab.SetActive(false);
            GameObject instance = Object.Instantiate(prefab, position, rotation);
            if (wasActive) prefab.SetActive(true);
            return instance;
        }

        public void Destroy(GameObject gameObject) => Object.Destroy(gameObject);
    }
}
