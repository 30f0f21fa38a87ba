// Stand-in for the game's DataDirector: the persistent settings of a session, here the name asked for the room to create, and the check that deletes the save of a lost run.
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class DataDirector : MonoBehaviour
{
    public static DataDirector instance;

    /// <summary>The name the local player gave the room to create.</summary>
    private string networkServerName = string.Empty;

    public string NetworkServerName => networkServerName;

    private void Awake() => StandInSingleton.Claim(ref instance, this);

    public void NetworkServerNameSet(string name) => networkServerName = name ?? string.Empty;

    /// <summary>Deletes the current save when the run is lost: at game over, or when the game is left from
    /// the arena.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SaveDeleteCheck(bool _gameOver)
    {
        if (!StatsManager.instance || !SemiFunc.IsMasterClientOrSingleplayer()) return;
        if (!_gameOver && !SemiFunc.RunIsArena()) return;
        StatsManager.instance.SaveFileDelete(StatsManager.instance.SaveFileCurrent);
    }
}
