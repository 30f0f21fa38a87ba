// Stand-in for the game's ValuableDiscoverGraphic: the kinds of discovery marker.
using UnityEngine;

public partial class ValuableDiscoverGraphic : MonoBehaviour
{
    public enum State
    {
        Discover,
        Reminder,
        Bad,
    }

    public State state;
}
