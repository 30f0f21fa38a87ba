/*
 * Adds extra item slots on the shop floor after the game gathers its shelf slots, but only on the
 * host or in singleplayer, in the shop, when ShopStock's multiplier is above one. PlanFloorStock
 * first works out which slot sizes are still needed: it matches the current target amounts against
 * the existing shelves. Then each shelf that is not in an extraction room gets a grid of floor
 * spots checked around it, turned to face the shelf's way. FindStockBlock takes the largest level
 * block from each grid, and the biggest block over all shelves wins. AddSlot then turns that block
 * into new ItemVolume objects appended to the shop's slot list.
 */
using HarmonyLib;
using System.Linq;
using UnityEngine;

namespace RoomTools.Game
{
    [HarmonyPatch(typeof(ShopManager), "GetAllItemVolumesInScene")]
    internal static class ShopFloorStock
    {
        /// <summary>
        /// Caps the planned sizes, so one call adds at most 24 slots.
        /// </summary>
        private const int FloorSlotLimit = 24;
        /// <summary>
        /// A radius of 3 gives a 7 by 7 grid of candidate spots per shelf.
        /// </summary>
        private const int GridRadius = 3;
        private const float SlotSpacing = 1.4f;
        /// <summary>
        /// Serves both as the largest floor height step allowed inside one block and as the lift
        /// applied to each accepted floor point.
        /// </summary>
        private const float MaximumHeightDifference = 0.2f;
        private static void Postfix(ShopManager __instance)
        {
            if (!ShopStock.UsesExtraFloorSpace || !SemiFunc.RunIsShop() || !SemiFunc.IsMasterClientOrSingleplayer() || !__instance.extractionPoint)
            {
                return;
            }

            // A snapshot with destroyed or null entries removed; slots added below do not join it,
            // so they neither seed grids nor block later spots.
            var shelves = __instance.itemVolumes.Where(slot => slot).ToArray();
            if (shelves.Length == 0)
            {
                return;
            }

            var sizes = PlanFloorStock(__instance, shelves);
            if (sizes.Length == 0)
            {
                return;
            }

            var spawns = Object.FindObjectsByType<SpawnPoint>(FindObjectsSortMode.None);
            var block = new System.Collections.Generic.List<Vector3>();
            var blockFacing = Quaternion.identity;
            var terrain = LayerMask.GetMask("Default");
            var roomLayers = LayerMask.GetMask("RoomVolume");
            // Flushes pending transform changes into the physics scene so the raycasts and overlap
            // checks below see current collider positions.
            Physics.SyncTransforms();
            RoomVolume room = null;
            var localPosition = default(Vector3);
            foreach (var shelf in shelves)
            {
                var center = shelf.transform;
                // Fills room with the shelf's room volume; every floor spot must later resolve to
                // this same room.
                if (!SemiFunc.GetRoomVolumeAtPosition(center.position, ref room, ref localPosition) || room.Extraction)
                {
                    continue;
                }

                var facing = Quaternion.Euler(0f, center.eulerAngles.y, 0f);
                var grid = new Vector3?[GridRadius * 2 + 1, GridRadius * 2 + 1];
                for (var column = 0; column < grid.GetLength(0); column++)
                {
                    for (var row = 0; row < grid.GetLength(1); row++)
                    {
                        // Row moves along the shelf's local x and column along local z, so offsets
                        // run from -4.2 to +4.2 units in 1.4 steps.
                        var offset = new Vector3(row - GridRadius, 0f, column - GridRadius) * SlotSpacing;
                        if (!TryGetFloorSpot(center.position + facing * offset, room, terrain, roomLayers, out var position))
                        {
                            continue;
                        }

                        // Rejects spots within 3 units of the extraction point, 1.5 of any spawn
                        // point or 1.4 of any existing shelf; a rejected spot stays null in the
                        // grid.
                        if ((__instance.extractionPoint.position - position).sqrMagnitude < 3f * 3f ||
                            spawns.Any(spawn => spawn && (spawn.transform.position - position).sqrMagnitude < 1.5f * 1.5f) ||
                            shelves.Any(slot => (slot.transform.position - position).sqrMagnitude < 1.4f * 1.4f))
                        {
                            continue;
                        }

                        grid[column, row] = position;
                    }
                }

                var candidate = FindStockBlock(grid, sizes.Length);
                // Only a strictly larger block replaces the best, so on a tie the earlier shelf's
                // block is kept.
                if (candidate.Count <= block.Count)
                {
                    continue;
                }

                block = candidate;
                blockFacing = facing;
                if (block.Count == sizes.Length)
                {
                    break;
                }
            }

            // FindStockBlock never returns more than sizes.Length points, so each point takes the
            // size at its index and any leftover sizes get no slot.
            for (var index = 0; index < block.Count; index++)
            {
                AddSlot(__instance, block[index], blockFacing, sizes[index]);
            }
            Debug.Log($"RoomTools shop floor slots: added={block.Count}, requested={sizes.Length}.");
        }

        /// <summary>
        /// Scans every filled cell as a top-left corner and grows a rectangle downward row by row,
        /// keeping the largest block found and returning as soon as it reaches limit points.
        /// </summary>
        private static System.Collections.Generic.List<Vector3> FindStockBlock(Vector3?[,] grid, int limit)
        {
            var width = grid.GetLength(0);
            var height = grid.GetLength(1);
            var block = new System.Collections.Generic.List<Vector3>(limit);
            for (var top = 0; top < width; top++)
            {
                for (var left = 0; left < height; left++)
                {
                    if (grid[top, left] is not Vector3 start)
                    {
                        continue;
                    }

                    // Starts with every cell to the end of the row; each later row can only shrink
                    // this width.
                    var depth = height - left;
                    for (var right = top; right < width && depth > 0; right++)
                    {
                        var available = 0;
                        while (available < depth)
                        {
                            if (grid[right, left + available] is not Vector3 point ||
                                Mathf.Abs(point.y - start.y) > MaximumHeightDifference)
                            {
                                break;
                            }

                            available++;
                        }

                        // The width becomes the run of filled cells within 0.2 height of the
                        // corner in this row, so every row from top to right has at least depth
                        // usable cells.
                        depth = available;
                        var count = Mathf.Min(limit, depth * (right - top + 1));
                        if (count <= block.Count)
                        {
                            continue;
                        }

                        block.Clear();
                        for (var index = 0; index < count; index++)
                        {
                            // Fills row by row; with depth 2 and count 3 the cells are (top,left),
                            // (top,left+1), (top+1,left), all checked above.
                            block.Add(grid[top + index / depth, left + index % depth]!.Value);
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
        /// Returns the slot sizes still needed: the existing shelves use up demand first, and what
        /// is left is limited to sizes that fit on the floor.
        /// </summary>
        private static SemiFunc.itemVolume[] PlanFloorStock(ShopManager shop, ItemVolume[] shelves)
        {
            var categories = new (System.Collections.Generic.Dictionary<SemiFunc.itemVolume, int> Counts, int Remaining)[]
            {
                CountCandidates(shop.potentialItems, shop.itemSpawnTargetAmount),
                CountCandidates(shop.potentialItemConsumables, shop.itemConsumablesAmount),
                CountCandidates(shop.potentialItemUpgrades, shop.itemUpgradesAmount),
                CountCandidates(shop.potentialItemHealthPacks, shop.itemHealthPacksAmount)
            };

            foreach (var shelf in shelves)
            {
                for (var category = 0; category < categories.Length; category++)
                {
                    var (counts, remaining) = categories[category];
                    // A shelf counts toward the first category that still has a target left and an
                    // unused candidate item of the shelf's size.
                    if (remaining <= 0 || !counts.TryGetValue(shelf.itemVolume, out var count) || count <= 0)
                    {
                        continue;
                    }

                    counts[shelf.itemVolume] = count - 1;
                    categories[category].Remaining = remaining - 1;
                    break;
                }
            }

            // Per category, repeats each floor-fitting size by its unused candidate count, trims
            // to the remaining target, then caps the total at FloorSlotLimit; a category with
            // target 3 and four unused small items yields three small entries.
            return categories
                .SelectMany(category => category.Counts
                    .Where(pair => FitsOnFloor(pair.Key))
                    .SelectMany(pair => Enumerable.Repeat(pair.Key, pair.Value)).Take(category.Remaining))
                .Take(FloorSlotLimit)
                .ToArray();
        }

        /// <summary>
        /// Counts candidate items per size, skipping null or destroyed entries, and pairs the
        /// counts with the category's target amount.
        /// </summary>
        private static (
            System.Collections.Generic.Dictionary<SemiFunc.itemVolume, int> Counts,
            int Remaining) CountCandidates(
                System.Collections.Generic.List<Item> items,
                int target) => (
                    items.Where(item => item).GroupBy(item => item.itemVolume).ToDictionary(group => group.Key, group => group.Count()),
                    target);

        private static void AddSlot(
            ShopManager shop,
            Vector3 position,
            Quaternion facing,
            SemiFunc.itemVolume size)
        {
            var host = new GameObject("RoomTools Shop Floor Slot");
            // Parented without keeping world position, then placed in world space, so the slot
            // follows the shop object but starts at the exact floor point.
            host.transform.SetParent(shop.transform, false);
            host.transform.SetPositionAndRotation(position, facing);

            var volume = host.AddComponent<ItemVolume>();
            volume.itemVolume = size;
            // Appending to itemVolumes puts the slot in the same list the postfix read its shelves
            // from.
            shop.itemVolumes.Add(volume);
        }

        /// <summary>
        /// Only these five sizes may be planned for floor slots; every other size is left out.
        /// </summary>
        private static bool FitsOnFloor(SemiFunc.itemVolume size) => size
            is SemiFunc.itemVolume.small
            or SemiFunc.itemVolume.medium
            or SemiFunc.itemVolume.power_crystal
            or SemiFunc.itemVolume.upgrade
            or SemiFunc.itemVolume.healthPack;

        private static bool TryGetFloorSpot(
            Vector3 candidate,
            RoomVolume room,
            int terrain,
            int roomLayers,
            out Vector3 position)
        {
            position = default;
            // Casts 3 units down from 0.25 above the grid point, on the Default layer only, and
            // ignores triggers; floors steeper than a normal y of 0.9 are rejected.
            if (!Physics.Raycast(candidate + Vector3.up * .25f, Vector3.down, out var floor,
                    3f, terrain, QueryTriggerInteraction.Ignore) ||
                floor.normal.y < .9f)
            {
                return false;
            }

            var support = floor.point + Vector3.up * .55f;
            RoomVolume supportRoom = null;
            var supportLocal = default(Vector3);
            // The spot 0.55 above the floor must lie in the shelf's room and have no extraction
            // room volume within 0.6 units. The box spans 0.1 to 1.0 above the floor, so the floor
            // itself does not count, but any solid collider in that space does.
            if (!SemiFunc.GetRoomVolumeAtPosition(support, ref supportRoom, ref supportLocal) ||
                supportRoom != room ||
                Physics.OverlapSphere(support, .6f, roomLayers, QueryTriggerInteraction.Collide).Any(collider =>
                    collider.GetComponentInParent<RoomVolume>() is { Extraction: true }) ||
                Physics.CheckBox(support, new Vector3(.55f, .45f, .55f), Quaternion.identity,
                    Physics.DefaultRaycastLayers, QueryTriggerInteraction.Ignore))
            {
                return false;
            }

            position = floor.point + Vector3.up * MaximumHeightDifference;
            return true;
        }
    }
}
