/*
 * Shows the loaded mods on one side and, for the chosen mod, an editor for its BepInEx config
 * entries on the other, with a status line below. Refresh rereads the catalog and rebuilds both
 * lists, and clicking a mod stores it in selected and calls Refresh again. Each editable entry
 * gets a control matched to its setting type plus a reset button. Every edit goes through Save,
 * which writes through ModConfigReader and reports the outcome in the status line.
 */
using System;
using System.Globalization;
using System.Linq;
using BepInEx.Configuration;
using RoomTools.Localization;
using RoomTools.Mods;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Mods;

sealed class ModsPage : VisualElement
{
    readonly UiText text;
    readonly ScrollView modList, configList;
    readonly DetailPanel details;
    readonly Label status;
    /// <summary>
    /// Re-resolved by Id on every Refresh, so it points at the current catalog instance or becomes
    /// null when the mod is gone.
    /// </summary>
    LoadedMod selected;

    public ModsPage(UiText text)
    {
        this.text = text;
        style.flexGrow = 1;
        style.minHeight = 0;

        var workspace = new SplitWorkspace();
        Add(workspace);
        workspace.ListPane.style.flexGrow = 0.38f;
        workspace.DetailPane.style.flexGrow = 0.62f;
        modList = ListControls.MakeScrollView();
        workspace.ListPane.Add(modList);

        details = new DetailPanel();
        workspace.DetailPane.Add(details);
        configList = ListControls.MakeScrollView();
        details.AddContent(configList);

        status = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Muted);
        status.style.whiteSpace = WhiteSpace.Normal;
        Add(status);
        Refresh();
    }

    public void Refresh()
    {
        // Content is built into fresh containers and swapped in only after every step succeeds, so
        // an exception leaves the previous lists on screen next to the failure message.
        var installed = new VisualElement();
        var configurable = new VisualElement();
        try
        {
            var loaded = ModCatalog.ReadLoaded();
            if (selected != null) selected = loaded.FirstOrDefault(mod => mod.Id == selected.Id);
            BuildInstalledList(installed, loaded);
            if (selected != null) AddConfigCard(configurable, selected);
            else
                configurable.Add(new PermissionHint(text["modsSelectHint"]));
            installed.style.flexGrow = 1;
            installed.style.minWidth = 0;
            installed.style.flexShrink = 0;
            configurable.style.flexGrow = 1;
            configurable.style.minWidth = 0;
            configurable.style.flexShrink = 0;
            modList.Clear();
            configList.Clear();
            modList.Add(installed);
            configList.Add(configurable);
            status.text = selected == null ? text["modsSelectHint"] : text["modsConfigHint"];
        }
        catch (Exception exception)
        {
            status.text = text["modsConfigFailed"];
            Debug.LogException(exception);
        }
    }

    void BuildInstalledList(VisualElement parent, System.Collections.Generic.IReadOnlyList<LoadedMod> loaded)
    {
        var card = new SectionCard(text["modsInstalled"]);
        foreach (var mod in loaded)
        {
            // The last argument is true only for the card's first row.
            var row = UiStyle.MakeControlRow(card.Body, string.Empty, card.Body.childCount == 0);
            var button = Buttons.MakeButton($"{mod.Name} · {mod.Version}", () =>
            {
                // The lambda captures this loop's mod, so each button selects its own entry.
                selected = mod;
                Refresh();
            });
            button.style.flexGrow = 1;
            button.style.minWidth = 160;
            row.Add(button);
            if (selected?.Id == mod.Id)
                Buttons.SetButtonSelected(button, true, UiStyle.Surface, UiStyle.AccentBackground);
        }
        if (loaded.Count == 0) card.AddContent(UiStyle.MakeLabel(text["modsNoneInstalled"], 12, UiStyle.Muted));
        parent.Add(card);
    }

    void AddConfigCard(VisualElement parent, LoadedMod mod)
    {
        var card = new SectionCard(string.Format(CultureInfo.CurrentCulture, text["modsConfigTitle"], mod.Name));
        card.style.flexShrink = 0;
        card.style.width = UnityEngine.UIElements.Length.Percent(100);
        if (mod.Config == null)
        {
            card.AddContent(UiStyle.MakeLabel(text["modsConfigUnavailable"], 12, UiStyle.Muted));
            parent.Add(card);
            return;
        }
        var entries = ModConfigReader.Read(mod).ToArray();
        // Sections are grouped case-insensitively, so entries under "General" and "general" share
        // one heading.
        foreach (var group in entries.GroupBy(entry => entry.Key.Section, StringComparer.OrdinalIgnoreCase))
        {
            var section = new VisualElement();
            section.style.flexShrink = 0;
            section.style.marginBottom = 10;
            card.AddContent(section);
            var heading = UiStyle.MakeHeading(group.Key, 15);
            heading.style.marginTop = 4;
            heading.style.marginBottom = 2;
            section.Add(heading);
            foreach (var configured in group) AddEntry(section, configured.Value);
        }
        if (entries.Length == 0)
            card.AddContent(UiStyle.MakeLabel(text["modsConfigEmpty"], 12, UiStyle.Muted));
        parent.Add(card);
    }

    void AddEntry(VisualElement parent, ConfigEntryBase entry)
    {
        if (entry.SettingType == typeof(bool) && entry is ConfigEntry<bool> boolean)
        {
            // The section heading is already the only child here, so a childCount of 1 marks the
            // first entry row.
            var row = UiStyle.MakeControlRow(parent, entry.Definition.Key, parent.childCount == 1);
            // Switches save on every change, with no confirm step.
            ToggleFields.AddCompactSwitch(row, string.Empty, boolean.Value, value => Save(entry, value));
            row.Add(Buttons.MakeButton(text["modsReset"], () => Reset(entry)));
            AddHint(parent, entry);
            return;
        }
        var line = UiStyle.MakeControlRow(parent, entry.Definition.Key, parent.childCount == 1);
        if (entry.SettingType.IsEnum)
        {
            var options = Enum.GetNames(entry.SettingType).ToList();
            // The dropdown starts on the name of the current value; if that name is not found,
            // IndexOf gives -1, which becomes 0, so the first option is shown.
            var dropdown = DropdownFields.MakeDropdown(options, Math.Max(0, options.IndexOf((entry.BoxedValue).ToString() ?? string.Empty)), 180);
            dropdown.RegisterValueChangedCallback(change =>
            {
                try { Save(entry, Enum.Parse(entry.SettingType, change.newValue)); }
                catch { dropdown.SetValueWithoutNotify(entry.BoxedValue.ToString()); }
            });
            line.Add(dropdown);
            line.Add(Buttons.MakeButton(text["modsReset"], () => Reset(entry)));
            AddHint(parent, entry);
            return;
        }
        if (entry.SettingType == typeof(string) || entry.SettingType == typeof(int) ||
            entry.SettingType == typeof(float) || entry.SettingType == typeof(double))
        {
            var field = TextFields.MakeTextField(180, TextAnchor.MiddleLeft);
            field.value = Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture) ?? string.Empty;
            // Text values are committed when focus is lost or Return is pressed, not on each
            // keystroke.
            field.RegisterCallback<FocusOutEvent>(_ => TrySaveText(entry, field));
            field.RegisterCallback<KeyDownEvent>(evt =>
            {
                if (evt.keyCode == KeyCode.Return) TrySaveText(entry, field);
            });
            line.Add(field);
            line.Add(Buttons.MakeButton(text["modsReset"], () => Reset(entry)));
            AddHint(parent, entry);
            return;
        }
        // Types other than bool, enum, string, int, float and double get no editing control, only
        // the read-only label.
        line.Add(UiStyle.MakeLabel(text["modsReadOnly"], 11, UiStyle.Muted));
        AddHint(parent, entry);
    }

    void AddHint(VisualElement parent, ConfigEntryBase entry)
    {
        string description = entry.Description.Description;
        string defaultText = Convert.ToString(entry.DefaultValue, CultureInfo.InvariantCulture) ?? string.Empty;
        // Appends the localized default and then the allowed values as formatted by the
        // acceptable-value object, when they exist.
        if (!string.IsNullOrWhiteSpace(defaultText)) description += " " + text.Format("modsDefault", defaultText);
        var range = entry.Description.AcceptableValues;
        if (range is not null)
            description += " " + text.Format("modsAllowed", range.ToDescriptionString().TrimStart('#', ' '));
        // Entries with no description, default or allowed values get no hint label.
        if (string.IsNullOrWhiteSpace(description)) return;
        var hint = UiStyle.MakeLabel(description, 11, UiStyle.Muted);
        hint.style.whiteSpace = WhiteSpace.Normal;
        hint.style.width = UnityEngine.UIElements.Length.Percent(100);
        hint.style.flexShrink = 0;
        hint.style.marginTop = 1;
        hint.style.marginBottom = 8;
        parent.Add(hint);
    }

    /// <summary>
    /// Writes the entry's default through Save, so it reports success or failure in the same way as
    /// an edit.
    /// </summary>
    void Reset(ConfigEntryBase entry)
    {
        Save(entry, entry.DefaultValue);
        // The rebuilt controls show the restored value; the status line keeps the outcome.
        var outcome = status.text;
        Refresh();
        status.text = outcome;
    }

    void TrySaveText(ConfigEntryBase entry, TextField field)
    {
        try
        {
            // Any type other than string, int or float falls through to double, the only other
            // type AddEntry routes here; invariant culture means a point, not a comma, marks
            // fractions.
            object value = entry.SettingType == typeof(string) ? field.value
                : entry.SettingType == typeof(int) ? (object)int.Parse(field.value, CultureInfo.InvariantCulture)
                : entry.SettingType == typeof(float) ? (object)float.Parse(field.value, CultureInfo.InvariantCulture)
                : double.Parse(field.value, CultureInfo.InvariantCulture);
            Save(entry, value);
            // After a save the field shows the stored value, which can differ from the typed text.
            field.SetValueWithoutNotify(Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture));
        }
        catch { field.SetValueWithoutNotify(Convert.ToString(entry.BoxedValue, CultureInfo.InvariantCulture)); }
    }

    /// <summary>
    /// A failed save changes only the status text; the caller's control keeps whatever it shows.
    /// </summary>
    void Save(ConfigEntryBase entry, object value)
    {
        status.text = ModConfigReader.TrySave(entry, value) ? text["modsSaved"] : text["modsSaveFailed"];
    }
}
