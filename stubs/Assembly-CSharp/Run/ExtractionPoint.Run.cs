// The run's additions to the game's ExtractionPoint (Items/ExtractionPoint.cs): the point's state and haul, for GameStandIn's description.
public partial class ExtractionPoint
{
    internal State StandInState => currentState;

    internal int StandInHaul => haulCurrent;
}
