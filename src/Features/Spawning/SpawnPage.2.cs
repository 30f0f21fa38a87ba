/*
 * Builds a spawn panel: a searchable list of spawnable objects with a category filter, a variant
 * picker, a quantity slider and a destination dropdown, plus a button that spawns the chosen
 * entry. Refresh picks the game data source for the current kind and, when that source or the
 * level instance changes, ReadCatalog rebuilds the rows and Filter groups them into list matches.
 * SelectMatch turns the chosen list row into the concrete entry held in selection. RefreshControls
 * then decides from selection, destination and teammate state whether Run may act. Run either
 * sends the request to the host or spawns locally, and reports the outcome through the notify
 * callback.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using RoomTools.Features.Players;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine.UIElements;

namespace RoomTools.Features.Spawning;

/// <summary>
/// One spawn category: its own filter, catalogue and destination picker. Items and valuables share
/// one page with an Equipment/Valuables switcher between them.
/// </summary>
internal sealed class SpawnPage : VisualElement
{
    private readonly UiText text;
    /// <summary>
    /// Not readonly because SetCategory swaps it between Items and Valuables on the shared page.
    /// </summary>
    private SpawnCatalog.Kind kind;
    private readonly ManualLogSource logger;
    /// <summary>
    /// Receives a message and a success flag; Run passes true only when the spawn or request fully
    /// succeeded.
    /// </summary>
    private readonly Action<string, bool> notify;
    private readonly TextField search;
    private readonly DropdownField category;
    private readonly Label count;
    private readonly ListView list;
    private readonly Label chosen;
    private readonly Label receipt;
    private readonly SliderInt quantity;
    private readonly Label quantityValue;
    private readonly DropdownField location;
    private readonly DropdownField teammate;
    private readonly DropdownField enemyVariant;
    private readonly Button spawn;
    /// <summary>
    /// Last data source, level, asset manager and valuable director that the catalogue was read
    /// from; Refresh compares the live instances by reference to decide whether to reload.
    /// </summary>
    private object? source;
    private AssetManager? valuableAssets;
    private ValuableDirector? cosmeticCatalog;
    private LevelGenerator? scene;
    /// <summary>
    /// The exact variant entry that Run will spawn, which can differ from the first variant of the
    /// selected row when the variant dropdown is used.
    /// </summary>
    private SpawnCatalog.Entry? selection;

    internal SpawnCatalog.Kind Kind => kind;

    /// <summary>All current catalogue rows, including names in the other interface languages for filtering.</summary>
    private readonly List<(SpawnCatalog.Entry Entry, string Name, string[] Translations, string Category)> catalog = new();
    /// <summary>One row per distinct object, keeping its alternative prefabs as variants.</summary>
    private readonly List<(SpawnCatalog.Entry[] Variants, string Name, string Category)> matches = new();
    private readonly List<PlayerSummary> roster = new();
    /// <summary>
    /// Category keys sorted by their localized names; dropdown index i maps to categories[i - 1]
    /// because index 0 is "All".
    /// </summary>
    private string[] categories = Array.Empty<string>();
    /// <summary>
    /// Teammates eligible as spawn targets, in the same order as the teammate dropdown after its
    /// placeholder.
    /// </summary>
    private PlayerSummary[] teammates = Array.Empty<PlayerSummary>();

    internal SpawnPage(UiText text, SpawnCatalog.Kind kind, ManualLogSource logger, Action<string, bool> notify)
    {
        this.text = text;
        this.kind = kind;
        this.logger = logger;
        this.notify = notify;
        style.flexGrow = 1;
        style.minHeight = 0;

        var top = UiStyle.MakeCard();
        top.style.flexGrow = 1;
        top.style.flexBasis = 0;
        top.style.minHeight = 0;
        Add(top);
        var filters = UiStyle.MakeActionRow();
        filters.style.flexShrink = 0;
        filters.style.marginBottom = 6;
        top.Add(filters);
        (search, category) = SearchFilters.AddSearchAndCategory(filters,
            text["spawnSearch"], text["spawnCategory"], new List<string> { text["spawnAll"] });
        count = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        count.style.marginBottom = 5;
        UiStyle.Truncate(count);
        top.Add(count);
        // Items come from matches, so Filter must call RefreshItems after changing that list.
        list = new ListView
        {
            itemsSource = matches,
            fixedItemHeight = 39,
            selectionType = SelectionType.Single,
            makeItem = MakeRow,
            bindItem = BindRow
        };
        list.style.flexGrow = 1;
        list.style.minHeight = 0;
        ListControls.StyleListView(list);
        top.Add(list);

        // Items and valuables share this page; the switcher between them sits beside the filters.
        if (kind is SpawnCatalog.Kind.Items or SpawnCatalog.Kind.Valuables)
        {
            var categoryTabs = new TabStrip(kind == SpawnCatalog.Kind.Items ? 0 : 1,
                index => SetCategory(index == 0 ? SpawnCatalog.Kind.Items : SpawnCatalog.Kind.Valuables),
                text["sceneItemsEquipment"], text["sceneItemsValuables"]);
            categoryTabs.style.marginRight = 8;
            categoryTabs.style.marginBottom = 4;
            filters.Insert(0, categoryTabs);
        }

        var action = UiStyle.MakeCard();
        action.style.flexShrink = 0;
        action.style.marginBottom = 0;
        Add(action);
        chosen = UiStyle.MakeHeading(text["spawnChoose"], 15);
        UiStyle.Truncate(chosen);
        action.Add(chosen);
        var destination = UiStyle.MakeActionRow();
        destination.style.alignItems = Align.Center;
        action.Add(destination);
        enemyVariant = DropdownFields.MakeDropdown(new List<string> { text["spawnCategory"] }, 0, 160);
        enemyVariant.style.marginRight = 8;
        enemyVariant.style.marginBottom = 4;
        enemyVariant.style.display = DisplayStyle.None;
        enemyVariant.tooltip = text["spawnEnemyVariant"];
        destination.Add(enemyVariant);
        var numbers = UiStyle.MakeActionRow();
        numbers.style.flexWrap = Wrap.NoWrap;
        numbers.style.marginRight = 12;
        numbers.style.marginBottom = 4;
        destination.Add(numbers);
        var amount = UiStyle.MakeLabel(text["spawnQuantity"], 12, UiStyle.Muted);
        amount.style.marginRight = 6;
        numbers.Add(amount);
        // The slider's upper bound comes from the kind given here, so SetCategory does not change
        // it.
        quantity = SliderFields.MakeNumberControl(string.Empty, 1, 1, SceneSpawning.Maximum(kind));
        quantity.style.width = 96;
        quantity.style.marginTop = 0;
        quantity.labelElement.style.display = DisplayStyle.None;
        quantity.tooltip = text["spawnQuantity"];
        numbers.Add(quantity);
        quantityValue = UiStyle.MakeLabel("1", 12, UiStyle.Ink);
        quantityValue.style.width = 24;
        quantityValue.style.unityTextAlign = UnityEngine.TextAnchor.MiddleRight;
        numbers.Add(quantityValue);
        // Location index doubles as the SceneSpawning.Destination value: 0 near host, 1 near
        // teammate, 2 in the truck, which is offered for every kind except enemies.
        var locationNames = new List<string> { text["spawnNearHost"], text["spawnNearTeammate"] };
        if (kind != SpawnCatalog.Kind.Enemies) locationNames.Add(text["spawnInTruck"]);
        location = DropdownFields.MakeDropdown(locationNames, 0, 160);
        location.style.marginRight = 8;
        location.style.marginBottom = 4;
        location.tooltip = text["spawnLocation"];
        destination.Add(location);
        teammate = DropdownFields.MakeDropdown(new List<string> { text["spawnChooseTeammate"] }, 0, 152);
        teammate.style.marginRight = 8;
        teammate.style.marginBottom = 4;
        destination.Add(teammate);
        spawn = Buttons.MakeButton(text["spawn"], Run, Buttons.ButtonTone.Primary);
        spawn.style.marginBottom = 4;
        destination.Add(spawn);
        receipt = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        UiStyle.Truncate(receipt);
        action.Add(receipt);

        search.RegisterValueChangedCallback(_ => Filter());
        category.RegisterValueChangedCallback(_ => Filter());
        quantity.RegisterValueChangedCallback(change => quantityValue.text = change.newValue.ToString());
        location.RegisterValueChangedCallback(_ => Refresh());
        teammate.RegisterValueChangedCallback(_ => RefreshControls());
        // Changing the variant swaps selection to that variant of the selected row; the unsigned
        // casts reject a -1 index as well as one past the end.
        enemyVariant.RegisterValueChangedCallback(_ =>
        {
            if ((uint)list.selectedIndex < (uint)matches.Count && (uint)enemyVariant.index < (uint)matches[list.selectedIndex].Variants.Length)
                selection = matches[list.selectedIndex].Variants[enemyVariant.index];
            RefreshControls();
        });
        // A new click resets the variant to the first one (previous is null), and RefreshItems
        // repaints rows because BindRow colours the selected one.
        list.selectionChanged += _ =>
        {
            SelectMatch(list.selectedIndex, null);
            list.RefreshItems();
            RefreshControls();
        };
        // Every time the page is attached to a panel it checks whether the game data changed while
        // it was hidden.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        RefreshControls();
    }

    /// <summary>
    /// Child order (name, category text, value) must match the indices BindRow reads.
    /// </summary>
    private static VisualElement MakeRow()
    {
        var row = UiStyle.MakeActionRow();
        row.style.flexWrap = Wrap.NoWrap;
        ListControls.StyleObjectListRow(row);
        var name = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Ink);
        ListControls.StyleObjectListName(name);
        row.Add(name);
        var topic = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        topic.style.marginLeft = 8;
        topic.style.maxWidth = Length.Percent(40);
        UiStyle.Truncate(topic);
        row.Add(topic);
        var value = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        value.style.marginLeft = 8;
        value.style.width = 90;
        value.style.flexShrink = 0;
        value.style.unityTextAlign = UnityEngine.TextAnchor.MiddleRight;
        row.Add(value);
        return row;
    }

    private void BindRow(VisualElement row, int index)
    {
        var item = matches[index];
        ((Label)row[0]).text = row.tooltip = item.Name;
        ((Label)row[1]).text = item.Category;
        ((Label)row[2]).text = ValueText(item.Variants[0]);
        // Highlighting is done here rather than by the list, so any selection change must be
        // followed by RefreshItems.
        row.style.backgroundColor = index == list.selectedIndex ? UiStyle.AccentBackground : UiStyle.Surface;
    }

    private static string ValueText(SpawnCatalog.Entry entry)
    {
        // For a valuable whose preset has min 99.6 and max 100.4, both round to 100 and a single
        // dollar amount is shown; for 50 and 200 a range is shown.
        if (entry.Kind != SpawnCatalog.Kind.Valuables) return string.Empty;
        // Use the first prefab that is present and carries a value.
        var value = entry.Prefabs.Select(prefab => prefab.Prefab
            ? prefab.Prefab!.GetComponent<ValuableObject>() : null).FirstOrDefault(component => component);
        if (!value || !value.valuePreset) return string.Empty;
        var low = UnityEngine.Mathf.RoundToInt(value.valuePreset.valueMin);
        var high = UnityEngine.Mathf.RoundToInt(value.valuePreset.valueMax);
        return low == high ? "$" + SemiFunc.DollarGetString(low) : "$" + SemiFunc.DollarGetString(low) + "–" + SemiFunc.DollarGetString(high);
    }

    /// <summary>Reloads the catalogue when its sources or the level change, then refreshes the
    /// teammate list and the controls.</summary>
    internal void Refresh(bool reloadCatalog = false)
    {
        // Relies on enum order: every kind below Valuables reads the item dictionary, Valuables
        // reads the run's levels, and any later kind reads the enemy director.
        object? data = kind switch
        {
            < SpawnCatalog.Kind.Valuables => StatsManager.instance ? StatsManager.instance.itemDictionary : null!,
            SpawnCatalog.Kind.Valuables => RunManager.instance ? RunManager.instance.levels : null!,
            _ => EnemyDirector.instance ? EnemyDirector.instance : null!
        };
        var scene = LevelGenerator.Instance;
        var assets = kind == SpawnCatalog.Kind.Valuables ? AssetManager.instance : null;
        var cosmetics = kind == SpawnCatalog.Kind.Valuables ? ValuableDirector.instance : null;
        // Besides source or instance changes, an empty catalogue is retried once data exists and
        // the level has finished generating, so a page opened before the level was ready fills in
        // later.
        if (reloadCatalog || source != data || !ReferenceEquals(scene, this.scene) || !ReferenceEquals(valuableAssets, assets)
            || !ReferenceEquals(cosmeticCatalog, cosmetics)
            || (catalog.Count == 0 && data != null && scene && scene!.Generated))
        {
            source = data;
            this.scene = scene;
            valuableAssets = assets;
            cosmeticCatalog = cosmetics;
            ReadCatalog();
        }
        // Teammates are only read while the destination is "near teammate"; otherwise the old list
        // is kept.
        if (location.index == 1) RefreshTeammates();
        RefreshControls();
    }

    private void ReadCatalog()
    {
        catalog.Clear();
        // One UiText per other interface language, so a search typed in any language can still
        // find an entry.
        var languages = UiLanguage.Options.Where(language => language != text.Language).Select(language => new UiText(language)).ToArray();
        foreach (var entry in SpawnCatalog.Read(kind))
        {
            catalog.Add((entry, entry.DisplayName(text), languages.Select(entry.DisplayName).ToArray(),
                kind == SpawnCatalog.Kind.Enemies ? entry.EnemyType : entry.Prefabs[0].ResourcePath));
        }
        // Remembers the chosen category by key, not position, because the sorted category list may
        // change on reload.
        var selectedCategory = category.index - 1 is var categoryIndex && (uint)categoryIndex < (uint)categories.Length
            ? categories[categoryIndex] : null;
        categories = catalog.Select(row => row.Entry.Category).Distinct()
            .OrderBy(key => text[key], StringComparer.CurrentCultureIgnoreCase).ToArray();
        category.choices = Enumerable.Concat(new[] { text["spawnAll"] }, categories.Select(key => text[key])).ToList();
        // If the old key is gone, or "All" was chosen, IndexOf gives -1 and the +1 lands on index
        // 0, "All".
        category.SetValueWithoutNotify(category.choices[Array.IndexOf(categories, selectedCategory) + 1]);
        Filter();
    }

    private void Filter()
    {
        var query = search.value?.Trim() ?? string.Empty;
        // Index 0 ("All") gives -1, which as uint exceeds any length and so disables category
        // filtering.
        var filter = category.index - 1;
        var previous = selection;
        matches.Clear();
        var allCategories = (uint)filter >= (uint)categories.Length;
        // A row matches if the query appears in its current name, any translated name or its
        // internal name; an empty query matches every row.
        var rows = catalog.Where(row => (allCategories || row.Entry.Category == categories[filter])
            && (Match(row.Name) || row.Translations.Any(Match) || Match(row.Entry.Name)));
        // Identity of the previous selection in the same terms as the grouping key, so it can be
        // found again after the rows re-sort.
        var selectedGeneratedScenePath = previous == null ? null
            : kind == SpawnCatalog.Kind.Enemies ? previous.EnemyType : previous.Prefabs[0].ResourcePath;
        var selectedIndex = -1;
        // Rows sharing an enemy type or first resource path, ignoring case, collapse into one list
        // entry; entries are ordered by the first row's display name.
        foreach (var group in rows.GroupBy(row => row.Category, StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.First().Name, StringComparer.CurrentCultureIgnoreCase))
        {
            var item = group.First();
            // Preserve the current row identity while the catalogue/search refreshes so a selected
            // object is not silently replaced merely because the row re-sorted.
            if (StringComparer.OrdinalIgnoreCase.Equals(group.Key, selectedGeneratedScenePath)) selectedIndex = matches.Count;
            // An object listed under several categories shows them all, joined with " / ".
            var subcategories = string.Join(" / ", group.Select(entry => entry.Entry.Category).Distinct()
                .Select(key => text[key]));
            // Rows with identical prefab path lists count as one variant; the first of each is
            // kept.
            var variants = group.Select(entry => entry.Entry).GroupBy(VariantKey, StringComparer.OrdinalIgnoreCase).Select(variants => variants.First()).ToArray();
            matches.Add((variants, item.Name, subcategories));
        }
        SelectMatch(selectedIndex, previous);
        // Without notify so the selectionChanged handler does not call SelectMatch again with a
        // null previous and reset the variant.
        list.SetSelectionWithoutNotify(selectedIndex < 0 ? Array.Empty<int>() : new[] { selectedIndex });
        list.RefreshItems();
        // The count message shows the number of matching rows and the number of distinct objects
        // in the whole catalogue.
        count.text = catalog.Count == 0 ? text["spawnCatalogUnavailable"] : matches.Count == 0 ? text["spawnEmpty"]
            : text.Format("spawnCount", matches.Count, catalog.Select(row => row.Category).Distinct(StringComparer.OrdinalIgnoreCase).Count());
        RefreshControls();

        bool Match(string value) => value.IndexOf(query, StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Two entries are the same variant exactly when their ordered prefab paths match; newline is
    /// the separator.
    /// </summary>
    private static string VariantKey(SpawnCatalog.Entry entry) => string.Join("\n", entry.Prefabs.Select(prefab => prefab.ResourcePath));

    /// <summary>
    /// Sets selection from a list row; previous, when given, keeps the same variant chosen, and an
    /// out-of-range index clears selection and hides the variant picker.
    /// </summary>
    private void SelectMatch(int index, SpawnCatalog.Entry? previous)
    {
        selection = null;
        if ((uint)index >= (uint)matches.Count)
        {
            enemyVariant.style.display = DisplayStyle.None;
            return;
        }
        var variants = matches[index].Variants;
        // FindIndex yields -1 when the previous variant is absent from the row, and Math.Max turns
        // that into the first variant.
        var defaultIndex = previous == null ? 0 : Math.Max(0, Array.FindIndex(variants, entry => string.Equals(VariantKey(entry), VariantKey(previous), StringComparison.OrdinalIgnoreCase)));
        selection = variants[defaultIndex];
        enemyVariant.style.display = variants.Length > 1 ? DisplayStyle.Flex : DisplayStyle.None;
        if (variants.Length <= 1) return;

        // Variants may share the same caption; repeated captions are told apart by their slot.
        var captions = variants.Select(entry => text.Format("spawnEnemyVariantCount", text[entry.Category], entry.Prefabs.Length)).ToArray();
        var duplicates = captions.GroupBy(caption => caption).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
        enemyVariant.choices = captions.Select((caption, slot) => duplicates.Contains(caption) ? $"{caption} ({slot + 1})" : caption).ToList();
        enemyVariant.SetValueWithoutNotify(enemyVariant.choices[defaultIndex]);
    }

    /// <summary>
    /// Rebuilds the teammate dropdown from the live roster, keeping the chosen player when still
    /// eligible.
    /// </summary>
    private void RefreshTeammates()
    {
        PlayerRoster.ReadInto(roster);
        // Only living non-host players with a nonzero avatar id are targets, sorted by actor
        // number so the order is stable.
        var next = roster.Where(player => !player.IsHost && player.Life == PlayerLife.Alive && player.AvatarId != 0)
            .OrderBy(player => player.ActorNumber).ToArray();
        string PlayerChoice(PlayerSummary player) => $"{player.Name} · #{player.ActorNumber}";
        // Only repopulate when the roster changed, so the dropdown does not lose the teammate
        // the admin is in the middle of choosing.
        if (teammates.Select(PlayerChoice).SequenceEqual(next.Select(PlayerChoice))
            && teammates.Select(player => player.AvatarId).SequenceEqual(next.Select(player => player.AvatarId))) return;
        var selected = SelectedTeammate;
        teammates = next;
        teammate.choices = Enumerable.Concat(new[] { text["spawnChooseTeammate"] }, teammates.Select(PlayerChoice)).ToList();
        // The old choice is found again by actor number and avatar id; if it is gone, -1 + 1
        // selects the placeholder.
        var index = selected is PlayerSummary value ? Array.FindIndex(teammates,
            player => player.ActorNumber == value.ActorNumber && player.AvatarId == value.AvatarId) : -1;
        teammate.SetValueWithoutNotify(teammate.choices[index + 1]);
    }

    /// <summary>The entry behind the dropdown's current position; 0 is the "choose…" placeholder.</summary>
    private PlayerSummary? SelectedTeammate => (uint)(teammate.index - 1) < (uint)teammates.Length ? teammates[teammate.index - 1] : null;

    /// <summary>
    /// Enables controls and works out the first reason spawning is blocked, as a text key, in this
    /// priority: the kind's own block reason, no teammates, no teammate chosen, then no anchor at
    /// the destination.
    /// </summary>
    private void RefreshControls()
    {
        var destination = (SceneSpawning.Destination)location.index;
        var blocked = SceneSpawning.BlockReason(kind);
        var ready = blocked == null;
        var needsTeammate = destination == SceneSpawning.Destination.Teammate;
        teammate.style.display = needsTeammate ? DisplayStyle.Flex : DisplayStyle.None;
        UiStyle.SetControlEnabled(teammate, ready && teammates.Length != 0);
        UiStyle.SetControlEnabled(quantity, ready);
        UiStyle.SetControlEnabled(location, ready);
        UiStyle.SetControlEnabled(enemyVariant, ready);
        // Heading shows the selected row's name, or the "choose" prompt when nothing valid is
        // selected.
        chosen.text = chosen.tooltip = (uint)list.selectedIndex >= (uint)matches.Count ? text["spawnChoose"] : matches[list.selectedIndex].Name;
        if (ready && needsTeammate && teammates.Length == 0) blocked = "spawnNoTeammate";
        else if (ready && needsTeammate && SelectedTeammate == null) blocked = "spawnChooseTeammate";
        else if (ready && SceneSpawning.FindAnchor(kind, destination, SelectedTeammate) == null) blocked = "spawnLocationUnavailable";
        // Spawn needs both no block reason and a selected entry; an empty selection is not itself
        // shown as a block.
        UiStyle.SetControlEnabled(spawn, blocked == null && selection != null);
        // The button tooltip names the action or why it is unavailable; the status line repeats the reason.
        spawn.tooltip = text[blocked ?? (selection == null ? "spawnChoose" : "spawn")];
        receipt.text = receipt.tooltip = blocked == null ? string.Empty : text[blocked];
        receipt.style.display = blocked == null ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private void Run()
    {
        // A client sends the kind as an int, the entry name, the first prefab path (empty when
        // there is none), quantity, destination index and the target actor number, with 0 when no
        // teammate is chosen.
        if (selection == null) return;
        // A joined client asks the host to spawn instead of spawning locally.
        var admins = RoomAdmins.Instance;
        if (admins is { CanRequest: true })
        {
            var prefab = selection.Prefabs.FirstOrDefault()?.ResourcePath ?? string.Empty;
            var id = admins.SendSpawn((int)selection.Kind, selection.Name, prefab, quantity.value,
                location.index, SelectedTeammate?.ActorNumber ?? 0);
            // SendSpawn returns a text key; only "adminRequestSent" is treated as success.
            notify(text[id], id == "adminRequestSent");
            return;
        }
        // Local spawn returns how many objects were made and a block key; a block key with made >
        // 0 means some spawned, for example 3 of 5, and that partial count is reported.
        var (made, block) = SceneSpawning.Spawn(selection, quantity.value, (SceneSpawning.Destination)location.index, SelectedTeammate, logger);
        if (made > 0) logger.LogInfo($"Spawned {made}/{quantity.value} of {selection.Name} ({selection.Kind}) at {location.index}.");
        var status = block == null ? string.Format(text["spawnCreated"], made, chosen.text)
            : made == 0 ? text[block] : string.Format(text["spawnPartial"], made, quantity.value, text[block]);
        notify(status, block == null);
    }

    /// <summary>Switches between items and valuables and reloads the catalogue.</summary>
    private void SetCategory(SpawnCatalog.Kind next)
    {
        // Resets the variant selection and category filter before the forced reload, so a category
        // key from the other kind is not reapplied.
        if (kind == next) return;
        kind = next;
        selection = null;
        category.SetValueWithoutNotify(category.choices[0]);
        Refresh(reloadCatalog: true);
        // Scrolls back to the top of the newly loaded list.
        if (matches.Count > 0) list.ScrollToItem(0);
    }
}
