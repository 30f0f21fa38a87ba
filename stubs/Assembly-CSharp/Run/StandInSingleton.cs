// Not part of the game: the one-instance start that the stand-in's managers share.
using UnityEngine;

internal static class StandInSingleton
{
    /// <summary>Keeps <paramref name="self"/> as the instance for the whole run; a second copy destroys its object and gives false.</summary>
    internal static bool Claim<T>(ref T instance, T self) where T : MonoBehaviour
    {
        if (instance && instance != self)
        {
            Object.Destroy(self.gameObject);
            return false;
        }
        instance = self;
        Object.DontDestroyOnLoad(self.gameObject);
        return true;
    }
}
