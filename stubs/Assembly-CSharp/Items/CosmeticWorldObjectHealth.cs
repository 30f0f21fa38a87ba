// Stand-in for the game's cosmetic box health display: the face it is shown on.
using UnityEngine;

public partial class CosmeticWorldObjectHealth : MonoBehaviour
{
    public Transform forwardTransform;
}
