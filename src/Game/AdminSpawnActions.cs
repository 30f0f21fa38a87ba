/*
 * Checks a remote spawn request and passes it on to scene spawning. The kind must be a defined
 * catalog kind and the quantity must be positive. The catalog entry is matched by name or by any
 * of its prefab resource paths, and the teammate is looked up in the current roster by actor
 * number.
 */
using BepInEx.Logging;
using Photon.Realtime;
using System.Linq;

namespace RoomTools.Game;

internal static class AdminSpawnActions
{
    internal static bool Execute(
        Player sender,
        int kind,
        string name,
        string path,
        int quantity,
        int destination,
        int teammate,
        ManualLogSource logger)
    {
        if (!System.Enum.IsDefined(typeof(SpawnCatalog.Kind), kind) || quantity <= 0)
            return false;
        var entry = SpawnCatalog.Read((SpawnCatalog.Kind)kind).FirstOrDefault(candidate =>
            candidate.Name == name
            || candidate.Prefabs.Any(prefab => prefab.ResourcePath == path));
        if (entry is null)
            return false;

        var teammates = new System.Collections.Generic.List<PlayerSummary>();
        PlayerRoster.ReadInto(teammates);
        var selectedTeammate = teammates.FirstOrDefault(player => player.ActorNumber == teammate);
        // A teammate whose actor number is not positive is passed as null. The request counts as
        // done only when at least one object spawned.
        return SceneSpawning.Spawn(
            entry,
            quantity,
            (SceneSpawning.Destination)destination,
            selectedTeammate.ActorNumber > 0 ? selectedTeammate : null,
            logger).Spawned > 0;
    }
}
