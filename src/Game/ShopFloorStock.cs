/*
 * After the game collects its shop item volumes, the host adds extra floor volumes so that scaled
 * stock has room to spawn. PlanFloorStock works out how many more items of each size the category
 * targets still need once existing shelves are counted, and caps that list. For each usable shelf,
 * a grid of floor cells aligned to the shelf's yaw is probed with TryGetFloorSpot. Cells too close
 * to the extraction point, spawn points or shelves are dropped, and FindStockBlock picks the
 * largest level rectangle. The best block across all shelves becomes new ItemVolume objects
 * appended to the shop's list.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;

namespace RoomTools.Game;

/// <summary>Adds only shelf slots that fit in the current open area.</summary>
[HarmonyPatch(typeof(ShopManager), nameof(ShopManager.GetAllItemVolumesInScene))]
internal static class ShopFloorStock
{
    /// <summary>
    /// Upper bound on planned floor items across all categories, applied after each category's own
    /// limit.
    /// </summary>
    private const int FloorSlotLimit = 24;
    /// <summary>
    /// With radius 3 the grid is 7 by 7 cells, and at 1.4 units spacing it reaches 4.2 units out
    /// from the shelf along each axis.
    /// </summary>
    private const int GridRadius = 3;
    private const float SlotSpacing = 1.4f;
    /// <summary>
    /// Largest height gap allowed inside one block, and also the height above the floor hit at
    /// which slots are placed.
    /// </summary>
    private const float MaximumHeightDifference = .2f;

    private static void Postfix(ShopManager __instance)
    {
        // The extraction point is read later for the distance test, so without it the whole pass
        // is skipped.
        if (!ShopStock.UsesExtraFloorSpace || !SemiFunc.RunIsShop() ||
            !SemiFunc.IsMasterClientOrSingleplayer() || !__instance.extractionPoint)
        {
            return;
        }

        // Drops destroyed or null entries; the same array later serves as the obstacle set for the
        // 1.4 unit spacing test.
        var shelves = __instance.itemVolumes.Where(slot => slot).ToArray();
        if (shelves.Length == 0)
        {
            return;
        }

        // Each entry is the size of one slot still wanted, so its length is the most slots this
        // pass can add.
        SemiFunc.itemVolume[] stock = PlanFloorStock(__instance, shelves);
        if (stock.Length == 0)
        {
            return;
        }

        var spawns = UnityEngine.Object.FindObjectsByType<SpawnPoint>(
            FindObjectsSortMode.None);
        var newSpots = new List<Vector3>();
        var facing = Quaternion.identity;
        int groundMask = LayerMask.GetMask("Default");
        int roomLayers = LayerMask.GetMask("RoomVolume");
        // Flushes pending transform changes so the raycasts and overlap checks below see current
        // collider positions.
        Physics.SyncTransforms();

        foreach (var shelf in shelves)
        {
            var transform = shelf.transform;
            // Shelves outside any room volume, or inside the extraction room, are not used as
            // anchors.
            if (!SemiFunc.GetRoomVolumeAtPosition(transform.position, out var room,
                    out var _) || room.Extraction)
            {
                continue;
            }

            var shelfFacing = Quaternion.Euler(0f, transform.eulerAngles.y, 0f);
            const int SlotDiameter = GridRadius * 2 + 1;
            var grid = new Vector3?[SlotDiameter, SlotDiameter];
            for (int z = 0; z < SlotDiameter; z++)
            {
                for (int x = 0; x < SlotDiameter; x++)
                {
                    // x and z run 0..6, so offsets run from -3 to 3 cells; rotating by the shelf
                    // yaw keeps grid rows aligned with the shelf.
                    var offset = new Vector3(x - GridRadius, 0f,
                        z - GridRadius) * SlotSpacing;
                    if (!TryGetFloorSpot(transform.position + shelfFacing * offset,
                            room, groundMask, roomLayers, out var position))
                    {
                        continue;
                    }

                    var extraction = __instance.extractionPoint.position - position;
                    extraction.y = 0f;
                    // These are squared distances: a cell is ruled out if it is within 3 units of
                    // the extraction point horizontally, within 1.5 units of a spawn point at any
                    // height, or within 1.4 units of an existing shelf.
                    if (extraction.sqrMagnitude < 9f ||
                        spawns.Any(spawn => spawn &&
                            (spawn.transform.position - position)
                                .sqrMagnitude < 2.25f) ||
                        shelves.Any(slot => (slot.transform.position - position)
                            .sqrMagnitude < SlotSpacing * SlotSpacing))
                    {
                        continue;
                    }

                    grid[z, x] = position;
                }
            }

            var block = FindStockBlock(grid, stock.Length);
            // Only a strictly larger block replaces the current best, so on a tie the earlier
            // shelf wins; a block that fills the whole request ends the search.
            if (block.Count > newSpots.Count)
            {
                newSpots = block;
                facing = shelfFacing;
                if (block.Count == stock.Length)
                {
                    break;
                }
            }
        }

        // One cluster keeps the reward visibly connected to the shelf it expands.
        for (int i = 0; i < newSpots.Count; i++)
        {
            // FindStockBlock never returns more than stock.Length spots, so stock[i] is always in
            // range, and sizes are assigned in plan order.
            AddSlot(__instance, newSpots[i], facing, stock[i]);
        }

        UnityEngine.Debug.Log(
            $"RoomTools shop floor slots: added={newSpots.Count}, " +
            $"requested={stock.Length}.");
    }

    /// <summary>
    /// Treats every filled cell as the top-left corner of a rectangle that grows row by row. Each
    /// new row keeps or narrows the width, counting only filled cells within
    /// MaximumHeightDifference of the corner's height. Cells are taken row-major, so with width 3,
    /// two rows and a limit of 5, the block is the three cells of the first row plus two of the
    /// second. Returns early at the limit; otherwise it returns the largest block found, which is
    /// empty for an empty grid.
    /// </summary>
    private static List<Vector3> FindStockBlock(Vector3?[,] grid, int limit)
    {
        int rows = grid.GetLength(0);
        int columns = grid.GetLength(1);
        var block = new List<Vector3>(limit);
        for (int row = 0; row < rows; row++)
        {
            for (int column = 0; column < columns; column++)
            {
                if (grid[row, column] is not { } start)
                {
                    continue;
                }

                int width = columns - column;
                for (int depth = row; depth < rows && width > 0; depth++)
                {
                    int fitted = 0;
                    while (fitted < width &&
                           grid[depth, column + fitted] is { } spot &&
                           Mathf.Abs(spot.y - start.y) <=
                               MaximumHeightDifference)
                    {
                        fitted++;
                    }

                    width = fitted;
                    int amount = Mathf.Min(limit, width * (depth - row + 1));
                    // Only a strictly larger block rebuilds the list; a width of 0 gives an amount
                    // of 0, and the depth loop then stops on its width check.
                    if (amount <= block.Count)
                    {
                        continue;
                    }

                    block.Clear();
                    for (int index = 0; index < amount; index++)
                    {
                        block.Add(grid[row + index / width,
                            column + index % width]!.Value);
                    }

                    if (block.Count == limit)
                    {
                        return block;
                    }
                }
            }
        }

        return block;
    }

    /// <summary>
    /// Each category pairs a count of candidate items per size with its target amount. A shelf uses
    /// up one candidate of its size from the first category that still has target left and a
    /// candidate of that size. For example, a target of 6 with four small candidates, after two
    /// small shelves, leaves small=2 and remaining 4, which yields two small entries. The result is
    /// then capped at FloorSlotLimit overall.
    /// </summary>
    private static SemiFunc.itemVolume[] PlanFloorStock(ShopManager shop,
        ItemVolume[] shelves)
    {
        // The game numbers category targets before it chooses concrete prefabs,
        // so this count follows its possible outcomes.
        var categories = new[]
        {
            CountCandidates(shop.potentialItems, shop.itemSpawnTargetAmount),
            CountCandidates(shop.potentialItemConsumables, shop.itemConsumablesAmount),
            CountCandidates(shop.potentialItemUpgrades, shop.itemUpgradesAmount),
            CountCandidates(shop.potentialItemHealthPacks, shop.itemHealthPacksAmount)
        };

        // Existing shelves conserve their guaranteed results, including their
        // grid slots. Only unplanned categories may add new grid items.
        foreach (var shelf in shelves)
        {
            for (int category = 0; category < categories.Length; category++)
            {
                var (counts, remaining) = categories[category];
                if (remaining <= 0 ||
                    !counts.TryGetValue(shelf.itemVolume, out int count) ||
                    count <= 0)
                {
                    continue;
                }

                counts[shelf.itemVolume] = count - 1;
                categories[category].remaining--;
                break;
            }
        }

        return categories.SelectMany(category => category.counts
            .Where(pair => FitsOnFloor(pair.Key))
            .SelectMany(pair => Enumerable.Repeat(pair.Key, pair.Value))
            .Take(category.remaining))
            .Take(FloorSlotLimit)
            .ToArray();
    }

    /// <summary>
    /// Null items are skipped, and each listed item adds one to its size, so two entries of the
    /// same size count as 2.
    /// </summary>
    private static (Dictionary<SemiFunc.itemVolume, int> counts, int remaining)
        CountCandidates(List<Item> items, int target) => (items
            .Where(item => item)
            .GroupBy(item => item.itemVolume)
            .ToDictionary(group => group.Key, group => group.Count()), target);

    private static void AddSlot(ShopManager shop, Vector3 position,
        Quaternion facing, SemiFunc.itemVolume size)
    {
        // The slot is parented under the shop but placed in world coordinates. It is appended to
        // the same itemVolumes list the shelves were read from.
        var slot = new GameObject("RoomTools Shop Floor Slot");
        slot.transform.SetParent(shop.transform, false);
        slot.transform.SetPositionAndRotation(position, facing);

        var volume = slot.AddComponent<ItemVolume>();
        volume.itemVolume = size;
        shop.itemVolumes.Add(volume);
    }

    /// <summary>
    /// Any size not listed here is never planned for a floor slot.
    /// </summary>
    private static bool FitsOnFloor(SemiFunc.itemVolume size) => size switch
    {
        SemiFunc.itemVolume.small => true,
        SemiFunc.itemVolume.medium => true,
        SemiFunc.itemVolume.power_crystal => true,
        SemiFunc.itemVolume.upgrade => true,
        SemiFunc.itemVolume.healthPack => true,
        _ => false
    };

    /// <summary>
    /// The candidate needs near-flat ground, with a normal y of at least 0.9, within 3 units below
    /// a point 0.25 above it on the given layers. The point 0.55 above that floor must lie in the
    /// same room volume. No extraction room volume may touch a 0.6 radius sphere there.
    /// </summary>
    private static bool TryGetFloorSpot(Vector3 candidate, RoomVolume room,
        int terrain, int roomLayers, out Vector3 position)
    {
        position = default;
        // Approach from above so only the visible floor can be nearer than a wall.
        if (!Physics.Raycast(candidate + Vector3.up * .25f, Vector3.down,
                out var floor, 3f, terrain, QueryTriggerInteraction.Ignore) ||
            floor.normal.y < .9f)
        {
            return false;
        }

        // The check box is 1.1 wide and spans from 0.1 to 1.0 above the floor, so the floor itself
        // never blocks it but shelves, walls and props do.
        var sample = floor.point + Vector3.up * .55f;
        if (!SemiFunc.GetRoomVolumeAtPosition(sample, out var sampleRoom, out var _) ||
            sampleRoom != room ||
            Physics.OverlapSphere(sample, .6f, roomLayers,
                QueryTriggerInteraction.Collide).Any(collider =>
                    collider.GetComponentInParent<RoomVolume>() is { } found &&
                    found.Extraction) ||
            Physics.CheckBox(sample, new Vector3(.55f, .45f, .55f),
                Quaternion.identity, Physics.DefaultRaycastLayers,
                QueryTriggerInteraction.Ignore))
        {
            return false;
        }

        // The returned point sits 0.2 above the floor hit, not on it.
        position = floor.point + Vector3.up * MaximumHeightDifference;
        return true;
    }
}
