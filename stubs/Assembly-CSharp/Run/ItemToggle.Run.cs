// The run's additions to the game's ItemToggle (Items/ItemToggle.cs): who switched the item, for the upgrade it gives.
public partial class ItemToggle
{
    /// <summary>The view ID of the avatar that last switched the item.</summary>
    internal int PlayerTogglePhotonID => playerTogglePhotonID;
}
