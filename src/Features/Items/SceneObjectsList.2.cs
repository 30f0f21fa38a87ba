/*
 * Builds a UI Toolkit panel listing live scene objects, either non-vehicle items or vehicles, with
 * a search box, an optional category dropdown, a count line and a virtualized row list. Refresh
 * reads a snapshot from SceneItems and drops destroyed or dead objects and the other kind; for
 * items it also drops cart contents. It refilters only when that snapshot differs from the last
 * one. Filter writes sorted, numbered display names into the list's source, and bound rows are
 * tracked so distance and layout updates touch only those. Row actions go through Run, which
 * either sends an admin request or applies the action locally, then notifies and refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using RoomTools.Features.Players;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Items
{
    internal sealed class SceneObjectsList : VisualElement
    {
        /// <summary>
        /// Index 0 has a null key, which Filter treats as no category filter; every other key is
        /// one that MatchesCategory tests. The dropdown index is used directly into this array and
        /// stored in the config, so reordering entries changes what saved values select.
        /// </summary>
        static readonly (string Key, string Label)[] Categories =
        [
            (null, "spawnAll"),
            ("sceneItemsEquipment", "sceneItemsEquipment"), ("sceneItemsValuables", "sceneItemsValuables"),
            ("sceneItemsOrbs", "sceneItemsOrbs"), ("sceneItemsCosmetics", "sceneItemsCosmetics"),
            ("spawnGuns", "spawnGuns"), ("spawnMelee", "spawnMelee"),
            ("spawnLaunchers", "spawnLaunchers"), ("spawnGrenades", "spawnGrenades"), ("spawnMines", "spawnMines"), ("spawnMedical", "spawnMedical"),
            ("itemBatteryTools", "itemBatteryTools"), ("spawnUpgrades", "spawnUpgrades"), ("itemBatteryDrones", "itemBatteryDrones"),
            ("spawnPower", "spawnPower")
        ];

        readonly UiText text;
        readonly ManualLogSource logger;
        readonly Action<string, bool> notify;
        readonly bool showVehicles;
        readonly TextField search;
        readonly DropdownField category;
        readonly Label count;
        readonly ListView list;
        /// <summary>
        /// Scratch buffer refilled on each Refresh; objects keeps the last accepted set so
        /// unchanged scenes skip filtering.
        /// </summary>
        readonly List<SceneItems.Entry> snapshot = [];
        readonly List<SceneItems.Entry> objects = [];
        /// <summary>
        /// The ListView's itemsSource, so it is changed in place and followed by RefreshItems.
        /// </summary>
        readonly List<(SceneItems.Entry Item, string Name)> filtered = [];
        /// <summary>
        /// Rows currently bound to data, added in BindRow and removed in UnbindRow.
        /// </summary>
        readonly HashSet<SceneObjectRow> visibleRows = [];
        bool compact;
        /// <summary>
        /// The local player's position while alive, else null; rows get it to show distances.
        /// </summary>
        Vector3? origin;

        /// <summary>
        /// Three 114px action buttons for vehicles (342) or four for items (456).
        /// </summary>
        int ActionWidth => (showVehicles ? 3 : 4) * 114;

        /// <summary>
        /// With 15 entries this is 14.
        /// </summary>
        internal static int MaximumCategoryIndex => Categories.Length - 1;

        internal SceneObjectsList(UiText text, ManualLogSource logger, Action<string, bool> notify, SceneItemProtection protection, ConfigEntry<int> categorySetting) : this(text, logger, notify, false, protection, categorySetting) { }

        /// <summary>
        /// Vehicle mode has no protection and no category setting, so category stays null.
        /// </summary>
        internal SceneObjectsList(UiText text, ManualLogSource logger, Action<string, bool> notify) : this(text, logger, notify, true, null, null) { }

        SceneObjectsList(UiText text, ManualLogSource logger, Action<string, bool> notify, bool vehicles, SceneItemProtection protection, ConfigEntry<int> categorySetting)
        {
            this.text = text;
            this.logger = logger;
            this.notify = notify;
            this.showVehicles = vehicles;
            // A flex row holds its column at the children's preferred width. Fill the page beside the
            // folding tab menu instead of leaving a fixed strip of empty space.
            style.flexGrow = 1; style.minHeight = 0;

            var listCard = UiStyle.MakeCard();
            // Only the row list scrolls, the controls stay in view, so this card holds the height.
            listCard.style.flexGrow = 1; listCard.style.flexBasis = 0; listCard.style.minHeight = 0; listCard.style.marginBottom = 0;
            Add(listCard);

            var rowControls = UiStyle.MakeActionRow();
            rowControls.style.flexShrink = 0;
            listCard.Add(rowControls);
            // A null setting means vehicle mode: search only.
            if (categorySetting == null)
            {
                search = SearchFilters.AddSearch(rowControls, text["sceneVehicleSearch"]);
                rowControls.style.marginBottom = 4;
            }
            else
            {
                (search, category) = SearchFilters.AddSearchAndCategory(rowControls, text["sceneItemSearch"], text["spawnCategory"], Categories.Select(entry => text[entry.Label]).ToList(), categorySetting.Value);
                // Math.Max keeps a -1 index (no selection) from being saved.
                category.RegisterValueChangedCallback(_ => { categorySetting.Value = Math.Max(0, category.index); ApplyFilter(); });
            }

            count = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
            count.style.flexShrink = 0; count.style.marginBottom = 6;
            listCard.Add(count);
            var columns = SceneObjectRow.MakeColumns(text, showVehicles, ActionWidth, true);
            listCard.Add(columns);

            list = new ListView
            {
                itemsSource = filtered,
                fixedItemHeight = 39,
                selectionType = SelectionType.None,
                makeItem = () => new SceneObjectRow(text, protection, Run, showVehicles, ActionWidth),
                bindItem = BindRow,
                unbindItem = UnbindRow
            };
            // List views default to a strip of about 200px. Let the row list take the panel height instead.
            list.style.flexGrow = 1; list.style.flexBasis = 0; list.style.minHeight = 0;
            ListControls.StyleListView(list);
            listCard.Add(list);
            // Items need 456 + 260 = 716px before the callback's flag stops stacking; vehicles
            // need 342 + 180 = 522px. Rows bound later read compact in BindRow, so only visible
            // rows need rearranging here.
            columns.FitToList(list, ActionWidth + (showVehicles ? 180 : 260), stacked =>
            {
                compact = stacked;
                foreach (var row in visibleRows)
                    row.Cells.Arrange(compact);
            });
            search.RegisterValueChangedCallback(_ => ApplyFilter());

            // Each time the panel is attached it rereads the scene.
            RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        }

        internal void Refresh()
        {
            SceneItems.ReadInto(snapshot);
            // The implicit Unity bool check drops destroyed objects as well as null ones.
            snapshot.RemoveAll(item => !item.Object || item.Object.dead || (item.Category == SceneItems.Kind.Vehicle) != showVehicles);
            // Cart contents are only read when there are items left to check.
            if (!showVehicles && snapshot.Count != 0)
            {
                var cargo = SceneItems.ReadCartContents();
                snapshot.RemoveAll(item => cargo.Contains(item.Object) || SceneItems.IsInCart(item.Object));
            }
            // Outside a readable scene, or when the player is not alive, origin is null.
            var player = SceneItems.CanRead ? SemiFunc.PlayerAvatarLocal() : null;
            origin = player && PlayerRoster.GetLife(player) == PlayerLife.Alive ? player.transform.position : null;
            // Only filter again when the scene objects changed.
            if (!objects.SequenceEqual(snapshot))
            {
                objects.Clear();
                objects.AddRange(snapshot);
                Filter();
            }
            // Runs even without a refilter, since CanRead can change the message.
            UpdateCount();
            // Visible rows show their measured distance without rebuilding the whole list.
            foreach (var row in visibleRows)
                row.Refresh(origin);
        }

        /// <summary>
        /// Clearing objects first makes Filter empty the list, so no stale rows remain.
        /// </summary>
        internal void Reset()
        {
            ResetConfirmation();
            snapshot.Clear(); objects.Clear(); origin = null; Filter(); UpdateCount();
        }

        // A search or filter change invalidates the displayed target. Dismissing the prompt preserves the
        // two-click contract without making RoomTools choose a new object on the user's behalf.
        void ResetConfirmation() => ConfirmationOverlay.Dismiss(this);

        /// <summary>
        /// Scrolls back to the top because the rows' positions shift after a new query.
        /// </summary>
        void ApplyFilter() { ResetConfirmation(); Filter(); UpdateCount(); list.Q<ScrollView>().scrollOffset = Vector2.zero; }

        /// <summary>
        /// The first four keys test the entry kind. Other keys only match plain items with a
        /// definition, mapped by item type; any type not listed counts as itemBatteryTools.
        /// </summary>
        static bool MatchesCategory(SceneItems.Entry item, string key) =>
            key == "sceneItemsEquipment" ? item.Category == SceneItems.Kind.Equipment
            : key == "sceneItemsValuables" ? item.Category == SceneItems.Kind.Valuable
            : key == "sceneItemsOrbs" ? item.Category == SceneItems.Kind.Orb
            : key == "sceneItemsCosmetics" ? item.Category == SceneItems.Kind.CosmeticBox
            : item.Category == SceneItems.Kind.Item && item.Definition is { } definition && key == (definition.itemType switch
            {
                SemiFunc.itemType.gun => "spawnGuns",
                SemiFunc.itemType.melee => "spawnMelee",
                SemiFunc.itemType.potion_instant => "spawnLaunchers",
                SemiFunc.itemType.grenade => "spawnGrenades",
                SemiFunc.itemType.mine => "spawnMines",
                SemiFunc.itemType.healthPack => "spawnMedical",
                SemiFunc.itemType.drone => "itemBatteryDrones",
                SemiFunc.itemType.item_upgrade or SemiFunc.itemType.player_upgrade => "spawnUpgrades",
                SemiFunc.itemType.power_crystal => "spawnPower",
                _ => "itemBatteryTools"
            });

        void Filter()
        {
            // A null search value is treated as an empty query, which matches everything.
            var query = search.value?.Trim() ?? string.Empty;
            // A null dropdown or index 0 gives a null key, meaning all categories.
            var selectedCategory = category is { index: > 0 } ? Categories[category.index].Key : null;
            var matches = new List<(SceneItems.Entry Item, string Name)>(objects.Count);
            foreach (var item in objects)
            {
                if (!item.Object || selectedCategory is not null && !MatchesCategory(item, selectedCategory)) continue;
                var name = text.SceneItemName(item);
                // Matches the shown localized name, the Unity object name or the definition's item
                // name; any one is enough.
                if (query.Length != 0 && !name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                    && !item.Object.name.Contains(query, StringComparison.OrdinalIgnoreCase)
                    && !(item.Definition && (item.Definition.itemName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false))) continue;
                matches.Add((item, name));
            }
            var rows = matches.OrderBy(row => row.Name, StringComparer.CurrentCultureIgnoreCase).ToArray();
            // Names shared by several rows are numbered in sort order, e.g. two "Gun" rows become
            // "Gun (1)" and "Gun (2)". The grouping is case-sensitive, so "gun" and "Gun" are not
            // numbered together.
            var repeated = rows.GroupBy(row => row.Name).Where(group => group.Count() > 1).ToDictionary(group => group.Key, _ => 0);
            for (var i = 0; i < rows.Length; i++)
                if (repeated.ContainsKey(rows[i].Name)) rows[i] = (rows[i].Item, $"{rows[i].Name} ({++repeated[rows[i].Name]})");
            // Avoid rebuilding unchanged rows on each scene refresh.
            if (!filtered.SequenceEqual(rows))
            {
                // Rows now sit at other indices, so an open confirmation could point at the wrong
                // object.
                ResetConfirmation();
                filtered.Clear(); filtered.AddRange(rows); list.RefreshItems();
            }
        }

        /// <summary>
        /// Shows an outside-scene message, an empty message, or the filtered count against the
        /// total.
        /// </summary>
        void UpdateCount() =>
            count.text = !SceneItems.CanRead ? text["sceneItemsOutside"]
            : filtered.Count == 0 ? (showVehicles ? text["sceneVehiclesEmpty"] : text["sceneItemsEmpty"])
            : text.Format(showVehicles ? "sceneVehiclesCount" : "sceneItemsCount", filtered.Count, objects.Count);

        /// <summary>
        /// The row gets the current layout mode and origin at bind time.
        /// </summary>
        void BindRow(VisualElement element, int index)
        {
            var row = (SceneObjectRow)element;
            var (item, name) = filtered[index];
            row.Bind(item, name, compact, origin);
            visibleRows.Add(row);
        }

        void UnbindRow(VisualElement element, int index)
        {
            var row = (SceneObjectRow)element;
            visibleRows.Remove(row);
            row.Unbind();
        }

        /// <summary>
        /// The admin path applies only when the action maps to a world action and the object has a
        /// nonzero PhotonView ID.
        /// </summary>
        void Run(PhysGrabObject obj, Func<PhysGrabObject, string> action, string success)
        {
            ResetConfirmation();
            // Hosts act directly. Admins request, and the host applies the movement.
            if (RoomAdmins.Instance is { CanRequest: true } admins
                && AdminWorldAction(action) is { } adminAction
                && obj.TryGetComponent<PhotonView>(out var view) && view.ViewID != 0)
            {
                var status = admins.SendWorld(view.ViewID, adminAction);
                // The status is a text key; only "adminRequestSent" is reported as success.
                notify(text[status], status == "adminRequestSent");
                return;
            }

            string error;
            try
            {
                // A null result means success; otherwise it is the text key of the error.
                error = action(obj);
                // Only logs if the object still exists after the action.
                if (error is null && obj) logger.LogInfo($"Scene item action {success}: {obj.name}.");
            }
            catch (Exception exception)
            {
                // Any exception is reported with this generic key.
                error = "sceneItemMoveUnavailable";
                logger.LogWarning($"Could not apply a scene item action: {exception}");
            }
            notify(text[error ?? success], error is null);
            // Refreshes so moved or deleted objects update at once.
            Refresh();
        }

        /// <summary>
        /// Matches the delegate's method name, so lambdas or other methods give null and run
        /// locally.
        /// </summary>
        static RoomAdmins.WorldAction? AdminWorldAction(Func<PhysGrabObject, string> action) => action.Method.Name switch
        {
            nameof(SceneItems.TryMoveToHost) => RoomAdmins.WorldAction.MoveToHost,
            nameof(SceneItems.TryMoveNear) => RoomAdmins.WorldAction.GoToPlayer,
            nameof(SceneItems.TryRecharge) => RoomAdmins.WorldAction.Recharge,
            nameof(SceneItems.TryRestoreValue) => RoomAdmins.WorldAction.RestoreValue,
            nameof(SceneItems.TryDeleteEquipment) => RoomAdmins.WorldAction.DeleteEquipment,
            _ => null
        };
    }
}
