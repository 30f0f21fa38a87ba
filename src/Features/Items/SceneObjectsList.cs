/*
 * Lists live scene objects in a UI Toolkit panel, either equipment and valuables or vehicles
 * depending on the constructor, and runs per-row actions on them. Refresh reads the scene into a
 * snapshot and prunes it, then re-runs Filter only when the object set changed, and always passes
 * the player's position to the bound rows. Filter applies the kind tab, the category and the
 * search text, sorts by name and numbers duplicates, and swaps the ListView source only when the
 * result differs. Row buttons call Run, which either asks the host through RoomAdmins or runs the
 * action locally, then refreshes.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using BepInEx.Logging;
using Photon.Pun;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Items;

// Scene objects / Active vehicles, stacked like the spawn catalogue: a search box and (for
// items) an equipment/valuables tab plus a category.
internal sealed class SceneObjectsList : VisualElement
{
    /// <summary>
    /// Order matters: dropdown index i (from 1) maps to EquipmentKinds[i - 1], because index 0 is
    /// the "All" entry that Choices puts first.
    /// </summary>
    private static readonly string[] EquipmentKinds =
    {
        "spawnGuns", "spawnMelee", "spawnLaunchers", "spawnGrenades", "spawnMines",
        "spawnMedical", "itemBatteryTools", "spawnUpgrades", "itemBatteryDrones", "spawnPower",
    };

    private static readonly string[] ValuableKinds =
        { "sceneItemsValuables", "sceneItemsOrbs", "sceneItemsCosmetics" };

    private readonly UiText text;
    private readonly ManualLogSource logger;
    private readonly Action<string, bool> notify;
    private readonly bool showVehicles;
    private readonly ConfigEntry<int> categorySetting;
    private readonly ConfigEntry<int> kindSetting;
    private readonly TextField search;
    private readonly DropdownField category;
    private readonly Label count;
    private readonly ListView list;
    private readonly List<SceneItems.Entry> snapshot = new();
    private readonly List<SceneItems.Entry> objects = new();
    private readonly List<(SceneItems.Entry Item, string Display)> filtered = new();
    private readonly HashSet<SceneObjectRow> visibleRows = new();
    private bool compact;
    private bool valuables;
    /// <summary>
    /// Current dropdown group; it must always match the valuables flag, which SwitchKind and the
    /// constructor keep in step.
    /// </summary>
    private string[] subCategories = EquipmentKinds;
    /// <summary>
    /// Count of objects in the current tab before category and search filtering; UpdateCount uses
    /// it as the item total.
    /// </summary>
    private int kindTotal;
    /// <summary>
    /// Local player's position, or null when no living local player could be read; it is passed to
    /// rows on bind and refresh.
    /// </summary>
    private Vector3? origin;

    /// <summary>
    /// Action column width: 3 × 114 = 342 for vehicles, 4 × 114 = 456 for items.
    /// </summary>
    private int ActionWidth => ((showVehicles ? 3 : 4) * 114);

    /// <summary>
    /// Largest valid dropdown index across both groups (10 here), since the "All" entry at 0 shifts
    /// every kind up by one.
    /// </summary>
    internal static int MaximumCategoryIndex => Math.Max(EquipmentKinds.Length, ValuableKinds.Length);

    internal SceneObjectsList(UiText text, ManualLogSource logger, Action<string, bool> notify,
        SceneItemProtection protection, ConfigEntry<int> categorySetting, ConfigEntry<int> kindSetting)
        : this(text, logger, notify, false, protection, categorySetting, kindSetting)
    {
    }

    internal SceneObjectsList(UiText text, ManualLogSource logger, Action<string, bool> notify)
        : this(text, logger, notify, true, null, null, null)
    {
    }

    private SceneObjectsList(UiText text, ManualLogSource logger, Action<string, bool> notify, bool vehicles,
        SceneItemProtection protection, ConfigEntry<int> categorySetting, ConfigEntry<int> kindSetting)
    {
        this.text = text;
        this.logger = logger;
        this.notify = notify;
        showVehicles = vehicles;
        this.categorySetting = categorySetting;
        this.kindSetting = kindSetting;

        style.flexGrow = 1;
        style.minHeight = 0;
        SectionCard card = new SectionCard(null, null);
        card.style.flexGrow = 1;
        card.style.flexBasis = 0;
        card.style.minHeight = 0;
        card.style.marginBottom = 0;
        card.FillBody();
        Add(card);

        ActionToolbar toolbar = new ActionToolbar();
        card.AddContent(toolbar);

        // Only the vehicle constructor passes null settings, so this branch builds the search-only
        // toolbar.
        if (categorySetting == null)
        {
            search = SearchFilters.AddSearch(toolbar, text["sceneVehicleSearch"]);
            toolbar.style.marginBottom = 4;
        }
        else
        {
            // A stored kind of 1 means valuables; any other value falls back to equipment.
            valuables = kindSetting.Value == 1;
            subCategories = valuables ? ValuableKinds : EquipmentKinds;
            (TextField filter, DropdownField select) = SearchFilters.AddSearchAndCategory(toolbar,
                text["sceneItemSearch"], text["spawnCategory"],
                Choices(), System.Math.Clamp(categorySetting.Value, 0, subCategories.Length));
            search = filter;
            category = select;
            TabStrip tabs = new TabStrip(valuables ? 1 : 0, index => SwitchKind(index == 1),
                text["sceneItemsEquipment"], text["sceneItemsValuables"]);
            tabs.style.marginRight = 8;
            tabs.style.marginBottom = 4;
            toolbar.Insert(0, tabs);
            category.RegisterValueChangedCallback(_ =>
            {
                // index is -1 when nothing is selected; clamping stores "All" instead.
                categorySetting.Value = System.Math.Max(0, category.index);
                ApplyFilter();
            });
        }
        count = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        count.style.flexShrink = 0;
        count.style.marginBottom = 6;
        card.AddContent(count);

        ObjectListColumns header = SceneObjectRow.MakeColumns(text, ActionWidth, true);
        card.AddContent(header);
        list = new ListView
        {
            itemsSource = filtered,
            fixedItemHeight = 39,
            selectionType = SelectionType.None,
            makeItem = () => new SceneObjectRow(text, protection, Run, showVehicles, ActionWidth),
            bindItem = BindRow,
            unbindItem = UnbindRow,
        };
        list.style.flexGrow = 1;
        list.style.flexBasis = 0;
        list.style.minHeight = 0;
        ListControls.StyleListView(list);
        card.AddContent(list);
        // The header reports when the width falls below actions + 260 px; the flag is kept so rows
        // bound later use the same layout.
        header.FitToList(list, ActionWidth + 260, stacked =>
        {
            compact = stacked;
            // Resizing only re-arranges the rows that are bound -- not a rebuild.
            foreach (SceneObjectRow row in visibleRows)
            {
                row.Cells.Arrange(compact);
            }
        });
        search.RegisterValueChangedCallback(_ => ApplyFilter());
        // Reloads each time the panel is attached, so reopening it shows current scene state.
        RegisterCallback(new EventCallback<AttachToPanelEvent>(_ => Refresh()));
    }

    internal void Refresh()
    {
        SceneItems.ReadInto(snapshot);
        // == and != bind left to right, so this drops items whose vehicle-ness differs from the
        // list mode, along with destroyed or dead objects.
        snapshot.RemoveAll(item => !item.Object || item.Object.dead || item.Category == SceneItems.Kind.Vehicle != showVehicles);
        if (!showVehicles && snapshot.Count > 0)
        {
            // Items in the cart contents set, or reported as in a cart, are hidden from the item
            // list.
            HashSet<PhysGrabObject> cargo = SceneItems.ReadCartContents();
            snapshot.RemoveAll(item => cargo.Contains(item.Object) || SceneItems.IsInCart(item.Object));
        }

        PlayerAvatar local = SceneItems.CanRead ? SemiFunc.PlayerAvatarLocal() : null;
        origin = local && PlayerRoster.GetLife(local) == PlayerLife.Alive ? local.transform.position : null;
        // Re-filtering and rebinding happen only when the object set changed; distances still
        // update every call through row.Refresh.
        if (!objects.SequenceEqual(snapshot))
        {
            objects.Clear();
            objects.AddRange(snapshot);
            Filter();
        }
        UpdateCount();
        foreach (SceneObjectRow row in visibleRows)
        {
            row.Refresh(origin);
        }
    }

    internal void Reset()
    {
        // Clears every pending confirmation and all data, so the list shows empty until the next
        // Refresh.
        ResetConfirmation();
        snapshot.Clear();
        objects.Clear();
        origin = null;
        Filter();
        UpdateCount();
    }

    private void ResetConfirmation()
    {
        ConfirmationOverlay.Dismiss(this);
    }

    private void ApplyFilter()
    {
        ResetConfirmation();
        Filter();
        UpdateCount();
        // Any filter change jumps back to the top, since the old offset may point past the new,
        // shorter list.
        list.Q<ScrollView>().scrollOffset = Vector2.zero;
    }

    // Tabs toggle the equipment / valuables group; the category resets and both settings are
    // persisted.
    private void SwitchKind(bool value)
    {
        // Re-clicking the active tab returns here, so it does not wipe the chosen category.
        if (valuables == value)
        {
            return;
        }

        valuables = value;
        subCategories = value ? ValuableKinds : EquipmentKinds;
        if (kindSetting != null)
        {
            kindSetting.Value = value ? 1 : 0;
        }
        if (category != null)
        {
            category.choices = Choices();
            // The category goes back to "All" (choice 0) because the old index belongs to the
            // other group.
            category.SetValueWithoutNotify(category.choices[0]);
        }
        if (categorySetting != null)
        {
            categorySetting.Value = 0;
        }
        ApplyFilter();
    }

    private List<string> Choices()
    {
        return new[] { text["spawnAll"] }
            .Concat(subCategories.Select(key => text[key]))
            .ToList();
    }

    /// <summary>
    /// The vehicle list keeps every entry Refresh left; equipment tab keeps Equipment entries;
    /// valuables tab keeps valuables, orbs and cosmetic boxes.
    /// </summary>
    private bool InKind(SceneItems.Entry item) => showVehicles || (valuables
        ? item.Category is SceneItems.Kind.Valuable or SceneItems.Kind.Orb or SceneItems.Kind.CosmeticBox
        : item.Category == SceneItems.Kind.Equipment);

    private static bool MatchesCategory(SceneItems.Entry item, string key)
    {
        // Valuables have no itemType; each group maps to its own entry.
        if (key == "sceneItemsValuables") return item.Category == SceneItems.Kind.Valuable;
        if (key == "sceneItemsOrbs") return item.Category == SceneItems.Kind.Orb;
        if (key == "sceneItemsCosmetics") return item.Category == SceneItems.Kind.CosmeticBox;
        if (item.Category != SceneItems.Kind.Equipment || item.Definition is not Item definition)
        {
            return false;
        }
        // Any item type not listed, such as an unlisted tool, falls into the battery tools group.
        string group = definition.itemType switch
        {
            SemiFunc.itemType.gun => "spawnGuns",
            SemiFunc.itemType.melee => "spawnMelee",
            SemiFunc.itemType.tool_launcher => "spawnLaunchers",
            SemiFunc.itemType.grenade => "spawnGrenades",
            SemiFunc.itemType.mine => "spawnMines",
            SemiFunc.itemType.healthPack => "spawnMedical",
            SemiFunc.itemType.drone => "itemBatteryDrones",
            SemiFunc.itemType.item_upgrade or SemiFunc.itemType.player_upgrade
                => "spawnUpgrades",
            SemiFunc.itemType.power_crystal => "spawnPower",
            _ => "itemBatteryTools",
        };
        return group == key;
    }

    private void Filter()
    {
        string query = search.value?.Trim() ?? string.Empty;
        // Index 0 ("All") or an out-of-range index gives a null key, so no category filter
        // applies; e.g. index 3 on equipment selects "spawnLaunchers".
        string key = category != null && category.index > 0 && category.index <= subCategories.Length
            ? subCategories[category.index - 1] : null;
        var rows = new List<(SceneItems.Entry Item, string Display)>(objects.Count);
        kindTotal = 0;
        foreach (SceneItems.Entry item in objects)
        {
            if (!item.Object || !InKind(item))
            {
                continue;
            }
            // Counted before category and search checks, so the header total reflects the whole
            // tab.
            kindTotal++;
            if (key != null && !MatchesCategory(item, key))
            {
                continue;
            }

            string display = text.SceneItemName(item);
            // A match on any of the shown name (current culture), the object name or the item
            // definition name (ordinal) keeps the row.
            if (query.Length > 0 && !display.Contains(query, StringComparison.CurrentCultureIgnoreCase)
                && !item.Object.name.Contains(query, StringComparison.OrdinalIgnoreCase)
                && !(item.Definition && (item.Definition.itemName?.Contains(query, StringComparison.OrdinalIgnoreCase) ?? false)))
            {
                continue;
            }
            rows.Add((item, display));
        }

        (SceneItems.Entry Item, string Display)[] sorted = rows
            .OrderBy(row => row.Display, StringComparer.CurrentCultureIgnoreCase).ToArray();

        // Number duplicate names so two same-named objects are told apart at a glance.
        Dictionary<string, int> duplicates = sorted.GroupBy(row => row.Display)
            .Where(group => group.Count() > 1).ToDictionary(group => group.Key, _ => 0);
        // Numbers follow sorted order: two "Crate" rows become "Crate (1)" and "Crate (2)"; unique
        // names stay bare.
        for (int i = 0; i < sorted.Length; i++)
        {
            (SceneItems.Entry Item, string Display) tuple = sorted[i];
            string display = tuple.Display;
            if (duplicates.ContainsKey(display))
            {
                sorted[i] = (tuple.Item, string.Format("{0} ({1})", display, ++duplicates[display]));
            }
        }

        // Tuple equality compares both the entry and its display text, so renumbering alone also
        // counts as a change and rebinds.
        if (!filtered.SequenceEqual(sorted))
        {
            // Open confirmations refer to row positions that are about to change, so they are
            // dismissed first.
            ResetConfirmation();
            filtered.Clear();
            filtered.AddRange(sorted);
            list.RefreshItems();
        }
    }

    private void UpdateCount()
    {
        // Shows the outside-message when the scene cannot be read, the empty text when no rows
        // pass, otherwise "shown of total", e.g. 4 of kindTotal 12.
        count.text = !SceneItems.CanRead
            ? text["sceneItemsOutside"]
            : filtered.Count == 0
                ? text[showVehicles ? "sceneVehiclesEmpty" : "sceneItemsEmpty"]
                : text.Format(showVehicles ? "sceneVehiclesCount" : "sceneItemsCount",
                    filtered.Count, showVehicles ? objects.Count : kindTotal);
    }

    private void BindRow(VisualElement element, int index)
    {
        // Bound rows are tracked so Refresh and resize touch only the visible rows, not the whole
        // list.
        SceneObjectRow row = (SceneObjectRow)element;
        (SceneItems.Entry item, string display) = filtered[index];
        row.Bind(item, display, compact, origin);
        visibleRows.Add(row);
    }

    private void UnbindRow(VisualElement element, int index)
    {
        SceneObjectRow row = (SceneObjectRow)element;
        // Removed before Unbind so no later Refresh or resize reaches a row that is being
        // recycled.
        visibleRows.Remove(row);
        row.Unbind();
    }

    private void Run(PhysGrabObject obj, Func<PhysGrabObject, string> action, string success)
    {
        ResetConfirmation();
        // A client that may only request sends the action to the host; otherwise it runs here.
        if (action.Method.Name != "TryMoveNear"
            && RoomAdmins.Instance is { CanRequest: true } admins
            && AdminWorldAction(action) is { } worldAction
            && obj.TryGetComponent(out PhotonView view)
            && view.ViewID != 0)
        {
            string result = admins.SendWorld(view.ViewID, worldAction);
            // The reply is a localized key; only "adminRequestSent" is shown as success.
            notify(text[result], result == "adminRequestSent");
            return;
        }

        string error;
        try
        {
            // Actions return null on success or a localization key for the failure message.
            error = action(obj);
            if (error == null && obj)
            {
                logger.LogInfo($"Scene item action {success}: {obj.name}.");
            }
        }
        catch (Exception exception)
        {
            // An exception is reported with the same generic message key, and the details go to
            // the log.
            error = "sceneItemMoveUnavailable";
            logger.LogWarning($"Could not apply a scene item action: {exception}");
        }
        notify(text[error ?? success], error == null);
        // Refreshes right away so moved or deleted objects and new distances show without waiting.
        Refresh();
    }

    // Remote equivalent of a scene-item action button, applied by the room host.
    private static RoomAdmins.WorldAction? AdminWorldAction(Func<PhysGrabObject, string> action)
        => action.Method.Name switch
        {
            "TryMoveToHost" => RoomAdmins.WorldAction.MoveToHost,
            "TryMoveNear" => RoomAdmins.WorldAction.GoToPlayer,
            "TryRecharge" => RoomAdmins.WorldAction.Recharge,
            "TryRestoreValue" => RoomAdmins.WorldAction.RestoreValue,
            "TryDeleteEquipment" => RoomAdmins.WorldAction.DeleteEquipment,
            _ => null,
        };
}
