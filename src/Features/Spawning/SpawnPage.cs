/*
 * Builds a page that lists what the game can spawn for one kind (equipment, valuables or enemies),
 * filters it by search text and category, and spawns the chosen variant. Refresh snapshots the
 * game singletons behind the catalog and rereads it through ReadCatalog only when they change.
 * ReadCatalog feeds Filter, which groups entries into list rows and keeps the previous variant
 * selected. RefreshControls recomputes which controls are enabled and what the status line says
 * after every change. Run either sends the request to the room admins or spawns locally, and
 * reports the outcome through notify.
 */
using BepInEx.Logging;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Spawning;

/// <summary>A searchable spawner for equipment, valuables or enemies.</summary>
internal sealed class SpawnPage : VisualElement
{
    private readonly UiText text;
    /// <summary>
    /// Not readonly: for equipment and valuables the tab strip switches it through SetKind.
    /// </summary>
    private SpawnCatalog.Kind kind;
    private readonly ManualLogSource logger;
    private readonly System.Action<string, bool> notify;
    private readonly TextField search;
    private readonly DropdownField category;
    private readonly Label count;
    private readonly ListView list;
    private readonly Label chosen;
    private readonly Label status;
    private readonly SliderInt quantity;
    private readonly Label quantityValue;
    private readonly DropdownField location;
    private readonly DropdownField teammate;
    private readonly DropdownField enemyVariant;
    private readonly Button spawn;
    /// <summary>
    /// Reused on every refresh; PlayerRoster.ReadInto fills it before filtering.
    /// </summary>
    private readonly List<PlayerSummary> roster = new();
    /// <summary>
    /// Holds living non-host players with a nonzero avatar id, sorted by actor number. Teammate
    /// dropdown index N maps to teammates[N-1], and index 0 is the placeholder.
    /// </summary>
    private PlayerSummary[] teammates = System.Array.Empty<PlayerSummary>();

    // A roster refresh that changes nothing must not reset the open popup. The
    // avatar id separates a slot reused by a new player.
    private void RefreshTeammates()
    {
        PlayerRoster.ReadInto(roster);
        var next = roster.Where(player => !player.IsHost && player.Life == PlayerLife.Alive && player.AvatarId != 0)
            .OrderBy(player => player.ActorNumber).ToArray();
        // Returns early only when both the labels and the avatar ids match in order, so a player
        // who rejoins into the same slot with the same name still rebuilds the choices.
        if (next.Select(PlayerChoice).SequenceEqual(teammates.Select(PlayerChoice)))
        {
            if (next.Select(player => player.AvatarId).SequenceEqual(teammates.Select(player => player.AvatarId)))
            {
                return;
            }
        }
        // Read before teammates is replaced, because SelectedTeammate indexes into the current
        // array.
        var selected = SelectedTeammate;
        teammates = next;
        teammate.choices = new List<string> { text["spawnChooseTeammate"] }
            .Concat(teammates.Select(PlayerChoice)).ToList();
        // Keeps the previous pick when the same actor and avatar are still present. For example,
        // if they now sit at position 2, the dropdown shows choice 3. If they are gone, FindIndex
        // gives -1 and the placeholder at 0 is shown.
        int index = selected is { } player
            ? System.Array.FindIndex(teammates, value => value.ActorNumber == player.ActorNumber && value.AvatarId == player.AvatarId)
            : -1;
        // Setting the value without notifying skips RefreshControls here; Refresh calls it right
        // after.
        teammate.SetValueWithoutNotify(teammate.choices[index + 1]);

        string PlayerChoice(PlayerSummary player) => $"{player.Name} · #{player.ActorNumber}";
    }

    /// <summary>
    /// The unsigned cast turns the placeholder's -1 into a huge value, so one comparison rejects
    /// both index 0 and indexes past the end.
    /// </summary>
    private PlayerSummary? SelectedTeammate => (uint)(teammate.index - 1) < (uint)teammates.Length
        ? teammates[teammate.index - 1] : null;

    /// <summary>
    /// The tuple's Category field holds the grouping key (enemy type for enemies, otherwise the
    /// first prefab's resource path), not the entry's category.
    /// </summary>
    private readonly List<(SpawnCatalog.Entry Entry, string Name, string[] Alternate, string Category)> catalog = new();
    /// <summary>
    /// Each row is one group of catalog entries. Choices holds its distinct variants, and
    /// Choices[0] supplies the shown price.
    /// </summary>
    private readonly List<(SpawnCatalog.Entry[] Choices, string Name, string Category)> matches = new();
    /// <summary>
    /// Sorted distinct category keys. Category dropdown index N maps to categories[N-1], and 0
    /// means all.
    /// </summary>
    private string[] categories = System.Array.Empty<string>();
    /// <summary>
    /// These four fields record the objects the catalog was last read against; Refresh compares
    /// them to decide whether to reread.
    /// </summary>
    private object source;
    private AssetManager valuableAssets;
    private ValuableDirector cosmeticCatalog;
    private LevelGenerator scene;
    /// <summary>
    /// The exact variant Run spawns. While it is null the spawn button stays disabled.
    /// </summary>
    private SpawnCatalog.Entry selection;

    internal SpawnPage(UiText text, SpawnCatalog.Kind kind, ManualLogSource logger, System.Action<string, bool> notify)
    {
        this.text = text;
        this.kind = kind;
        this.logger = logger;
        this.notify = notify;
        style.flexGrow = 1; style.minHeight = 0;

        var card = new SectionCard();
        card.style.flexGrow = 1; card.style.flexBasis = 0; card.style.minHeight = 0;
        card.FillBody();
        Add(card);

        var toolbar = new ActionToolbar();
        card.AddContent(toolbar);
        (search, category) = SearchFilters.AddSearchAndCategory(
            toolbar, text["spawnSearch"], text["spawnCategory"], new List<string> { text["spawnAll"] }, 0);
        count = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        count.style.marginBottom = 5;
        UiStyle.Truncate(count);
        card.AddContent(count);

        // The view reads matches directly, so every change to that list must be followed by
        // RefreshItems.
        list = new ListView
        {
            itemsSource = matches, fixedItemHeight = 39, selectionType = SelectionType.Single,
            makeItem = MakeRow, bindItem = BindRow
        };
        list.style.flexGrow = 1; list.style.minHeight = 0;
        ListControls.StyleListView(list);
        card.AddContent(list);
        // Enemy pages get no tab strip and keep their kind for life.
        if (kind == SpawnCatalog.Kind.Equipment || kind == SpawnCatalog.Kind.Valuables)
        {
            var kinds = new TabStrip(kind == SpawnCatalog.Kind.Equipment ? 0 : 1, index =>
            {
                SetKind(index == 0 ? SpawnCatalog.Kind.Equipment : SpawnCatalog.Kind.Valuables);
            }, text["sceneItemsEquipment"], text["sceneItemsValuables"]);
            kinds.style.marginRight = 8; kinds.style.marginBottom = 4;
            toolbar.Insert(0, kinds);
        }

        var form = new SectionCard();
        form.style.flexShrink = 0; form.style.marginBottom = 0;
        Add(form);
        chosen = UiStyle.MakeHeading(text["spawnChoose"], 15);
        UiStyle.Truncate(chosen);
        form.AddContent(chosen);
        var action = UiStyle.MakeActionRow();
        action.style.alignItems = Align.Center;
        form.AddContent(action);
        // Stays hidden until SelectMatch finds more than one variant in the chosen row and fills
        // its choices.
        enemyVariant = DropdownFields.MakeDropdown(new List<string> { text["spawnCategory"] }, 0, 160);
        enemyVariant.style.marginRight = 8; enemyVariant.style.marginBottom = 4;
        enemyVariant.style.display = DisplayStyle.None;
        enemyVariant.tooltip = text["spawnEnemyVariant"];
        action.Add(enemyVariant);
        var amount = UiStyle.MakeActionRow();
        amount.style.flexWrap = Wrap.NoWrap;
        amount.style.marginRight = 12;
        amount.style.marginBottom = 4;
        action.Add(amount);
        var quantityLabel = UiStyle.MakeLabel(text["spawnQuantity"], 12, UiStyle.Muted);
        quantityLabel.style.marginRight = 6;
        amount.Add(quantityLabel);
        quantity = SliderFields.MakeNumberControl(string.Empty, 1, 1, SceneSpawning.Maximum(kind));
        quantity.style.width = 96;
        quantity.style.marginTop = 0;
        quantity.labelElement.style.display = DisplayStyle.None;
        quantity.tooltip = text["spawnQuantity"];
        amount.Add(quantity);
        quantityValue = UiStyle.MakeLabel("1", 12, UiStyle.Ink);
        quantityValue.style.width = 24;
        quantityValue.style.unityTextAlign = TextAnchor.MiddleRight;
        amount.Add(quantityValue);
        // The dropdown order must match SceneSpawning.Destination, because location.index is cast
        // to it. The truck is only offered for items.
        var destinations = new List<string> { text["spawnNearHost"], text["spawnNearTeammate"] };
        if (kind != SpawnCatalog.Kind.Enemies) destinations.Add(text["spawnInTruck"]);
        location = DropdownFields.MakeDropdown(destinations, 0, 160);
        location.style.marginRight = 8; location.style.marginBottom = 4;
        location.tooltip = text["spawnLocation"];
        action.Add(location);
        teammate = DropdownFields.MakeDropdown(new List<string> { text["spawnChooseTeammate"] }, 0, 152);
        teammate.style.marginRight = 8; teammate.style.marginBottom = 4;
        action.Add(teammate);
        spawn = Buttons.MakeButton(text["spawn"], Run, Buttons.ButtonTone.Primary);
        spawn.style.marginBottom = 4;
        action.Add(spawn);
        status = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        UiStyle.Truncate(status);
        form.AddContent(status);

        search.RegisterValueChangedCallback(_ => Filter());
        category.RegisterValueChangedCallback(_ => Filter());
        quantity.RegisterValueChangedCallback(change => quantityValue.text = change.newValue.ToString());
        location.RegisterValueChangedCallback(_ => Refresh());
        teammate.RegisterValueChangedCallback(_ => RefreshControls());
        enemyVariant.RegisterValueChangedCallback(_ =>
        {
            // Both indexes are checked before use, since a rebuild can leave either out of range.
            if ((uint)list.selectedIndex < (uint)matches.Count
                && (uint)enemyVariant.index < (uint)matches[list.selectedIndex].Choices.Length)
                selection = matches[list.selectedIndex].Choices[enemyVariant.index];
            RefreshControls();
        });
        // SelectMatch gets no previous entry here, so a newly clicked row starts on its first
        // variant. RefreshItems redraws the highlight, which BindRow derives from selectedIndex.
        list.selectionChanged += _ =>
        {
            SelectMatch(list.selectedIndex);
            list.RefreshItems();
            RefreshControls();
        };
        // Rereads whenever the page is attached to a panel, so it picks up a level loaded while
        // the page was hidden.
        RegisterCallback<AttachToPanelEvent>(_ => Refresh());
        RefreshControls();
    }

    /// <summary>Builds a list row with name, category and value labels.</summary>
    private static VisualElement MakeRow()
    {
        var row = UiStyle.MakeActionRow();
        row.style.flexWrap = Wrap.NoWrap;
        ListControls.StyleObjectListRow(row);
        var name = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Ink);
        ListControls.StyleObjectListName(name);
        row.Add(name);
        var category = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        category.style.marginLeft = 8; category.style.maxWidth = Length.Percent(40);
        UiStyle.Truncate(category);
        row.Add(category);
        var value = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        value.style.marginLeft = 8; value.style.width = 90; value.style.flexShrink = 0;
        value.style.unityTextAlign = TextAnchor.MiddleRight;
        row.Add(value);
        return row;
    }
    private void BindRow(VisualElement row, int index)
    {
        // Child order is fixed by MakeRow: 0 is the name, 1 the category, 2 the value.
        var entry = matches[index];
        ((Label)row[0]).text = row.tooltip = entry.Name;
        ((Label)row[1]).text = entry.Category;
        ((Label)row[2]).text = ValueText(entry.Choices[0]);
        row.style.backgroundColor = index == list.selectedIndex ? UiStyle.AccentBackground : UiStyle.Surface;
    }
    private static string ValueText(SpawnCatalog.Entry entry)
    {
        // Only valuables show a price, taken from the first prefab that has a ValuableObject.
        // Unity's bool conversion also treats destroyed objects as missing.
        if (entry.Kind != SpawnCatalog.Kind.Valuables) return string.Empty;
        var valuable = entry.Prefabs.Select(prefab => prefab.Prefab
            ? prefab.Prefab.GetComponent<ValuableObject>() : null).FirstOrDefault(component => component);
        if (!valuable) return string.Empty;
        var values = valuable.valuePreset;
        if (!values) return string.Empty;
        int low = Mathf.RoundToInt(values.valueMin);
        int high = Mathf.RoundToInt(values.valueMax);
        // Equal rounded bounds give one amount. Otherwise both are shown with an en dash, for
        // example min 1000 and max 3000 give a range.
        return low == high ? "$" + SemiFunc.DollarGetString(low)
            : "$" + SemiFunc.DollarGetString(low) + "–" + SemiFunc.DollarGetString(high);
    }

    // --- data -------------------------------------------------------------

    private void ReadCatalog()
    {
        catalog.Clear();
        // One UiText for every other UI language, so a search also matches names in those
        // languages.
        var alternate = UiLanguage.Options.Where(language => language != text.Language)
            .Select(language => new UiText(language)).ToArray();
        foreach (var entry in SpawnCatalog.Read(kind))
            catalog.Add((entry, entry.DisplayName(text), alternate.Select(entry.DisplayName).ToArray(), kind == SpawnCatalog.Kind.Enemies ? entry.EnemyType : entry.Prefabs[0].ResourcePath));
        // Rebuild the category choices from whatever the game has loaded.
        var selected = (uint)(category.index - 1) < (uint)categories.Length ? categories[category.index - 1] : null;
        categories = catalog.Select(row => row.Entry.Category).Distinct()
            .OrderBy(key => text[key], System.StringComparer.CurrentCultureIgnoreCase).ToArray();
        category.choices = new List<string> { text["spawnAll"] }.Concat(categories.Select(key => text[key])).ToList();
        category.SetValueWithoutNotify(category.choices[System.Array.IndexOf(categories, selected) + 1]);
        Filter();
    }

    private void Filter()
    {
        // An empty query matches every row, since IndexOf of an empty string is 0.
        string query = search.value?.Trim() ?? string.Empty;
        int filter = category.index - 1;
        var selectedEntry = selection;
        matches.Clear();
        // "All" gives filter -1, and the unsigned cast makes that at least as large as any length.
        bool allCategories = (uint)filter >= (uint)categories.Length;
        var groups = catalog.Where(row => (allCategories || row.Entry.Category == categories[filter])
            && (Match(row.Name) || row.Alternate.Any(Match) || Match(row.Entry.Name)))
            .GroupBy(row => row.Category, System.StringComparer.OrdinalIgnoreCase)
            .OrderBy(group => group.First().Name, System.StringComparer.CurrentCultureIgnoreCase).ToArray();
        // Recomputes the grouping key of the previous selection to find its row again. If that row
        // was filtered out, selectedIndex stays -1 and the selection is cleared.
        string selectedCategory = selectedEntry == null ? null
            : kind == SpawnCatalog.Kind.Enemies ? selectedEntry.EnemyType : selectedEntry.Prefabs[0].ResourcePath;
        int selectedIndex = -1;
        foreach (var group in groups)
        {
            if (System.StringComparer.OrdinalIgnoreCase.Equals(group.Key, selectedCategory)) selectedIndex = matches.Count;
            string caption = string.Join(" / ", group.Select(entry => entry.Entry.Category).Distinct()
                .Select(key => text[key]));
            // Variants are deduplicated by their full prefab path list, keeping the first of each.
            var variants = group.Select(row => row.Entry).GroupBy(VariantKey, System.StringComparer.OrdinalIgnoreCase)
                .Select(variant => variant.First()).ToArray();
            matches.Add((variants, group.First().Name, caption));
        }
        // The previous entry is passed so the same variant stays chosen inside its row.
        SelectMatch(selectedIndex, selectedEntry);
        // Setting the selection without notifying keeps the selectionChanged handler from running,
        // which would reset the row to its first variant.
        list.SetSelectionWithoutNotify(selectedIndex < 0 ? System.Array.Empty<int>() : new[] { selectedIndex });
        list.RefreshItems();
        // The second number counts distinct grouping keys across the whole catalog, not just the
        // filtered rows.
        count.text = catalog.Count == 0 ? text["spawnCatalogUnavailable"]
            : matches.Count == 0 ? text["spawnEmpty"]
            : text.Format("spawnCount", matches.Count, catalog.Select(row => row.Category).Distinct(System.StringComparer.OrdinalIgnoreCase).Count());
        RefreshControls();

        bool Match(string value) => value.IndexOf(query, System.StringComparison.OrdinalIgnoreCase) >= 0;
    }

    /// <summary>
    /// Two entries count as the same variant only if all their prefab paths match in order.
    /// </summary>
    private static string VariantKey(SpawnCatalog.Entry entry) =>
        string.Join("\n", entry.Prefabs.Select(prefab => prefab.ResourcePath));

    /// <summary>Selects one exact variant and lets the user pick among several.</summary>
    private void SelectMatch(int index, SpawnCatalog.Entry previous = null)
    {
        // Cleared first, so an out-of-range index leaves nothing to spawn.
        selection = null;
        if ((uint)index >= (uint)matches.Count) { enemyVariant.style.display = DisplayStyle.None; return; }
        var variants = matches[index].Choices;
        // Math.Max turns a failed FindIndex (-1) into slot 0, the first variant.
        int slot = previous == null ? 0 : System.Math.Max(0, System.Array.FindIndex(variants, entry =>
            System.StringComparer.OrdinalIgnoreCase.Equals(VariantKey(entry), VariantKey(previous))));
        selection = variants[slot];
        enemyVariant.style.display = variants.Length > 1 ? DisplayStyle.Flex : DisplayStyle.None;
        if (variants.Length <= 1) return;

        // Equal captions get their position appended.
        var captions = variants.Select(entry =>
            text.Format("spawnEnemyVariantCount", text[entry.Category], entry.Prefabs.Length)).ToArray();
        var duplicates = captions.GroupBy(caption => caption).Where(group => group.Count() > 1).Select(group => group.Key).ToHashSet();
        enemyVariant.choices = captions.Select((caption, position) => duplicates.Contains(caption) ? $"{caption} ({position + 1})" : caption).ToList();
        enemyVariant.SetValueWithoutNotify(enemyVariant.choices[slot]);
    }
    internal SpawnCatalog.Kind Kind => kind;

    private void RefreshControls()
    {
        // Depends on the dropdown order built in the constructor.
        var where = (SceneSpawning.Destination)location.index;
        string block = SceneSpawning.BlockReason(kind);
        bool available = block == null;
        bool needTeammate = where == SceneSpawning.Destination.Teammate;
        teammate.style.display = needTeammate ? DisplayStyle.Flex : DisplayStyle.None;
        teammate.SetControlEnabled(available && teammates.Length != 0);
        quantity.SetControlEnabled(available);
        location.SetControlEnabled(available);
        enemyVariant.SetControlEnabled(available);
        chosen.text = chosen.tooltip = (uint)list.selectedIndex < (uint)matches.Count
            ? matches[list.selectedIndex].Name : text["spawnChoose"];
        // The order sets precedence: the kind's own block reason wins, then a missing or unchosen
        // teammate, then a missing spawn anchor. Every block value is a text key.
        if (available && needTeammate && teammates.Length == 0) block = "spawnNoTeammate";
        else if (available && needTeammate && !SelectedTeammate.HasValue) block = "spawnChooseTeammate";
        else if (available && SceneSpawning.FindAnchor(kind, where, SelectedTeammate) == null) block = "spawnLocationUnavailable";
        spawn.SetControlEnabled(block == null && selection != null);
        spawn.tooltip = text[block ?? (selection == null ? "spawnChoose" : "spawn")];
        string message = block != null ? text[block]
            : SemiFunc.RunIsShop() && kind != SpawnCatalog.Kind.Enemies ? text["spawnShopCarryHint"] : string.Empty;
        status.text = status.tooltip = message;
        status.style.display = message.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
    }

    private void Run()
    {
        if (selection == null) return;
        // When an admin instance accepts requests, the spawn is only requested and nothing is
        // spawned locally. The returned key counts as success only when it is "adminRequestSent".
        if (RoomAdmins.Instance is { CanRequest: true } admins)
        {
            string prefab = selection.Prefabs.FirstOrDefault()?.ResourcePath ?? string.Empty;
            string reason = admins.SendSpawn((int)selection.Kind, selection.Name, prefab,
                quantity.value, location.index, SelectedTeammate?.ActorNumber ?? 0);
            notify(text[reason], reason == "adminRequestSent");
            return;
        }
        var outcome = SceneSpawning.Spawn(selection, quantity.value, (SceneSpawning.Destination)location.index,
            SelectedTeammate, logger);
        // Item1 is the number actually created, and Item2 is a refusal text key or null.
        int made = outcome.Item1;
        string refused = outcome.Item2;
        if (made > 0) logger.LogInfo($"Spawned {made}/{quantity.value} of {selection.Name} ({selection.Kind}) at {location.index}.");
        // If 5 are asked for, 3 are made and there is a refusal, the message is spawnPartial with
        // 3, 5 and the reason. Zero made shows only the reason.
        string result = refused == null ? string.Format(text["spawnCreated"], made, chosen.text)
            : made == 0 ? text[refused] : string.Format(text["spawnPartial"], made, quantity.value, text[refused]);
        notify(result, refused == null);
    }

    internal void Refresh(bool reloadCatalog = false)
    {
        // Unity's null checks turn destroyed singletons into null, so a torn-down scene registers
        // as a change.
        var owner = kind == SpawnCatalog.Kind.Enemies ? (object)(EnemyDirector.instance ? EnemyDirector.instance : null)
            : kind == SpawnCatalog.Kind.Valuables ? (object)(RunManager.instance ? RunManager.instance.levels : null)
            : (StatsManager.instance ? StatsManager.instance.itemDictionary : null);
        var level = LevelGenerator.Instance;
        var valuablesCatalog = kind == SpawnCatalog.Kind.Valuables ? AssetManager.instance : null;
        var cosmeticsCatalog = kind == SpawnCatalog.Kind.Valuables ? ValuableDirector.instance : null;
        // Also rereads when the catalog is empty but a source now exists and the level has
        // finished generating, because a read made before loading would find nothing.
        if (reloadCatalog || source != owner || !ReferenceEquals(scene, level) || !ReferenceEquals(valuableAssets, valuablesCatalog)
            || !ReferenceEquals(cosmeticCatalog, cosmeticsCatalog)
            || (catalog.Count == 0 && owner != null && level && level.Generated))
        {
            source = owner; scene = level; valuableAssets = valuablesCatalog; cosmeticCatalog = cosmeticsCatalog; ReadCatalog();
        }
        // The roster is only refreshed while the teammate destination is chosen. Switching the
        // location calls Refresh, so the roster loads then.
        if (location.index == (int)SceneSpawning.Destination.Teammate) RefreshTeammates();
        RefreshControls();
    }

    private void SetKind(SpawnCatalog.Kind next)
    {
        if (kind == next) return;
        kind = next;
        selection = null;
        // Resets the filter to "all", because category keys differ between kinds. Refresh(true)
        // then forces a reread for the new kind.
        category.SetValueWithoutNotify(category.choices[0]);
        Refresh(true);
        if (matches.Count > 0) list.ScrollToItem(0);
    }
}
