// Stand-in for the game's SurplusValuable: the money bag holding value that could not be delivered otherwise.
using UnityEngine;

public partial class SurplusValuable : MonoBehaviour
{
}
