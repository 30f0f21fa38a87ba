// Stand-in for the game's RunManagerPUN: the run manager's network view, through which the master tells the other clients the next level.
using Photon.Pun;

public partial class RunManagerPUN : MonoBehaviourPun
{
    [PunRPC]
    private void UpdateLevelRPC(string _levelName, int _levelsCompleted, bool _gameOver, PhotonMessageInfo _info)
    {
        if (!SemiFunc.MasterOnlyRPC(_info) || !RunManager.instance) return;
        RunManager.instance.UpdateLevel(_levelName, _levelsCompleted, _gameOver);
    }
}
