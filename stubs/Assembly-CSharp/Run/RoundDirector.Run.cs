// The run's additions to the game's RoundDirector (Items/RoundDirector.cs): whether the level's extraction is complete, for the truck's departure.
public partial class RoundDirector
{
    internal bool AllExtractionPointsCompleted => allExtractionPointsCompleted;
}
