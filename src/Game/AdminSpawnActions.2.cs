/*
 * Handles a spawn request. It checks the kind and quantity, finds the catalog entry by display
 * name or prefab resource path, and looks up the optional teammate in the current roster. It
 * succeeds only when SceneSpawning places at least one object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoomTools.Features.Players;

namespace RoomTools.Game;

internal static class AdminSpawnActions {
    internal static bool Execute(Photon.Realtime.Player sender, int kind, string name, string path, int quantity, int destination, int teammate, ManualLogSource logger) {
        if (!Enum.IsDefined(typeof(SpawnCatalog.Kind), kind) || quantity <= 0) {
            return false;
        }
        var entry = SpawnCatalog.Read((SpawnCatalog.Kind)kind)
            .FirstOrDefault(candidate => candidate.Name == name || candidate.Prefabs.Any(prefab => prefab.ResourcePath == path));
        if (entry == null) {
            return false;
        }
        var players = new List<PlayerSummary>();
        PlayerRoster.ReadInto(players);
        var target = players.FirstOrDefault(player => player.ActorNumber == teammate);
        // An actor number of zero or below means no teammate, so near stays null.
        PlayerSummary? near = target.ActorNumber <= 0 ? null : target;
        return SceneSpawning.Spawn(entry, quantity, (SceneSpawning.Destination)destination, near, logger).Item1 > 0;
    }
}
