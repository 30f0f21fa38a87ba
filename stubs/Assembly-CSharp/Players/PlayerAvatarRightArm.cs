// Stand-in for the game's PlayerAvatarRightArm: the arm of an avatar's body that holds the grab beam.
using UnityEngine;

public partial class PlayerAvatarRightArm : MonoBehaviour
{
}
