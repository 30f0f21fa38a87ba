// Stand-in for the game's DebugCommandHandler: only the kinds of work-in-progress features that
// GameManager can switch on.
using UnityEngine;

public partial class DebugCommandHandler : MonoBehaviour
{
    public enum WIPTypes
    {
        Cosmetics,
    }
}
