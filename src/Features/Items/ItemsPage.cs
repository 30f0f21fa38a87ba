/*
 * Builds the host items page as a tab strip holding three sub-pages: the scene item list, the
 * spawn page and the protection rules page. The scene list's category and kind filters are stored
 * in the config file. When a previous page is passed in, the new page keeps its spawn kind and
 * selected tab, so rebuilding the page does not lose the user's place.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using RoomTools.UI.Pages;
using UnityEngine.UIElements;

namespace RoomTools.Features.Items;

internal sealed class ItemsPage : VisualElement {
    internal SceneObjectsList SceneList { get; }
    internal ItemRulesPage Protection { get; }
    internal Spawning.SpawnPage Spawn { get; }
    internal UI.Controls.PageTabs Tabs { get; }

    internal ItemsPage(Localization.UiText text, ConfigFile config, SceneItemProtection protection,
            ManualLogSource logger, Action<string, bool> notify, ItemsPage previous) {
        // Lets the page fill the space it is given and shrink below its content height instead of
        // overflowing its parent.
        style.flexGrow = 1;
        style.minHeight = 0;

        // AcceptableValueRange makes BepInEx clamp a stored value into 0..MaximumCategoryIndex, so
        // a stale or hand-edited number cannot pick a category that does not exist.
        var categoryConfig = config.Bind("SceneItemFilters", "Category", 0, new ConfigDescription(
            "Category shown in the scene item list.", new AcceptableValueRange<int>(0, SceneObjectsList.MaximumCategoryIndex)));
        var kindConfig = config.Bind("SceneItemFilters", "Kind", 0, new ConfigDescription(
            "Scene item tab: 0 equipment, 1 valuables.", new AcceptableValueRange<int>(0, 1)));
        SceneList = new SceneObjectsList(text, logger, notify, protection, categoryConfig, kindConfig);
        Protection = ItemRulesPage.Protection(text, protection);
        Spawn = new Spawning.SpawnPage(text,
            previous != null ? previous.Spawn.Kind : Game.SpawnCatalog.Kind.Equipment, logger, notify);
        Tabs = new UI.Controls.PageTabs(text["items"], (text["sceneItems"], SceneList),
            (text["spawnItems"], Spawn), (text["itemProtection"], Protection));
        // On a first build there is no previous page, so the first tab (scene items) opens.
        Tabs.Select(previous?.Tabs.Selected ?? 0);
        Add(Tabs);
    }
}
