/*
 * Assembles the Items page as a tab strip over the scene item list, the spawn page and the two
 * rule pages. When rebuilt from a previous page, it keeps that page's spawn kind and selected tab;
 * without one it starts on Equipment and the first tab.
 */
using System;
using BepInEx.Configuration;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.Features.Spawning;
using RoomTools.UI.Controls;
using RoomTools.Game;
using RoomTools.Localization;

namespace RoomTools.Features.Items;

internal sealed class ItemsPage : VisualElement
{
    internal SceneObjectsList SceneList { get; }
    internal ItemRulesPage Protection { get; }
    internal ItemRulesPage Power { get; }
    internal SpawnPage Spawn { get; }
    internal PageTabs Tabs { get; }

    internal ItemsPage(UiText text, ConfigFile config, SceneItemProtection protection, EnemyOrbRules orbs, BatteryRules battery,
        ChargingStationRules station, ManualLogSource logger, Action<string, bool> notify, ItemsPage previous)
    {
        style.flexGrow = 1; style.minHeight = 0;
        // The chosen list category is saved in config as an index from 0 to MaximumCategoryIndex,
        // with a default of 0.
        var category = config.Bind("SceneItemFilters", "Category", 0,
            new ConfigDescription("Category shown in the scene item list.",
                new AcceptableValueRange<int>(0, SceneObjectsList.MaximumCategoryIndex)));
        SceneList = new SceneObjectsList(text, logger, notify, protection, category);
        Protection = ItemRulesPage.Protection(text, protection, orbs);
        Power = ItemRulesPage.Power(text, battery, station);
        Spawn = new SpawnPage(text, previous?.Spawn.Kind ?? SpawnCatalog.Kind.Equipment, logger, notify);
        Tabs = new PageTabs(text["items"], (text["sceneItems"], SceneList), (text["spawnItems"], Spawn),
            (text["itemProtectionAndOrbs"], Protection), (text["itemPowerAndCharging"], Power));
        // Index 0 is the scene item list, following the tab order given above.
        Tabs.Select(previous?.Tabs.Selected ?? 0);
        Add(Tabs);
    }
}
