/*
 * Builds a scrolling page with one card per recommended mod, each showing its name, an installed
 * or recommended badge, a button that opens its link in the system browser, and its description.
 */
using RoomTools.Localization;
using RoomTools.Mods;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Mods;

sealed class RecommendedModsPage : VisualElement
{
    public RecommendedModsPage(UiText text)
    {
        style.flexGrow = 1;
        style.minHeight = 0;
        var scroll = ListControls.MakeScrollView();
        Add(scroll);
        foreach (var mod in ModCatalog.Recommended)
            AddRecommendation(scroll, text, mod);
    }

    static void AddRecommendation(VisualElement parent, UiText text, RecommendedMod mod)
    {
        var card = new SectionCard();
        var heading = UiStyle.MakeActionRow();
        heading.style.justifyContent = Justify.SpaceBetween;
        var title = UiStyle.MakeHeading(mod.Name, 15);
        title.style.marginBottom = 0;
        title.style.flexGrow = 1;
        heading.Add(title);
        var badge = UiStyle.MakeStatusBadge();
        // The installed state is checked once, when the card is built, so the badge stays the same
        // until the page is recreated.
        bool installed = ModCatalog.IsInstalled(mod.PluginId);
        badge.text = installed ? text["modsInstalledBadge"] : text["modsRecommendedBadge"];
        badge.style.color = installed ? UiStyle.Positive : UiStyle.Muted;
        heading.Add(badge);
        // The handler captures this mod, so each button opens its own card's link.
        heading.Add(Buttons.MakeButton(text["modsOpenLink"], () => Application.OpenURL(mod.Link)));
        card.AddContent(heading);
        var description = UiStyle.MakeLabel(mod.Description, 12, UiStyle.Muted);
        description.style.whiteSpace = WhiteSpace.Normal;
        description.style.marginTop = 4;
        card.AddContent(description);
        parent.Add(card);
    }
}
