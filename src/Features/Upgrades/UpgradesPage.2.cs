/*
 * Builds the upgrades page, a two-tab panel over TeamUpgrades. The first tab has a sharing switch
 * and one row per entry of TeamUpgrades.Attributes, each with a level slider and a limit slider.
 * Edits stay as drafts on each Row and in sharingEdited until Apply passes them to TeamUpgrades
 * and records the before/after differences in RoomActivity. The second tab sets a per-player
 * temporary level and lists the temporary entries that exist. Refresh reads game and room state
 * and then redraws through RefreshControls and RefreshTemporary; when RoomAdmins can send
 * requests, temporary changes go out as requests instead of being applied locally.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Logging;
using Photon.Pun;
using RoomTools.Game;
using RoomTools.Features.Players;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Styling;
using RoomTools.UI.Controls.Fields;

namespace RoomTools.Features.Upgrades {
    /// <summary>
    /// Game state is read only when Refresh or RefreshTemporary runs: on attach, on switching to
    /// the temporary tab, after an action here, or when another caller invokes the internal
    /// Refresh.
    /// </summary>
    internal sealed class UpgradesPage : VisualElement {
        private const int AttributeWidth = 136;
        private const int EditorWidth = 160;
        /// <summary>
        /// Card width in pixels below which the table stacks into the compact layout; a 480-wide
        /// card is compact, a 520-wide one is not.
        /// </summary>
        private const int WideTableWidth = 504;

        private readonly UiText text;
        private readonly TeamUpgrades upgrades;
        private readonly RoomStateSync roomState;
        private readonly ManualLogSource logger;
        private readonly RoomActivity activity;
        private readonly Action<string, bool> notify;
        private readonly Row[] rows;
        private readonly VisualElement headerColumns;
        private readonly Toggle sharing;
        private readonly Label notice;
        private readonly Label preview;
        private readonly Button apply;
        private readonly DropdownField temporaryPlayer;
        private readonly DropdownField temporaryAttribute;
        private readonly SliderInt temporaryLevel;
        private readonly Label temporaryLevelValue;
        private readonly Button temporaryApply;
        private readonly Button temporaryClearAll;
        private readonly VisualElement temporaryList;
        /// <summary>
        /// Roster snapshot refilled by PlayerRoster.ReadInto on each temporary refresh; the player
        /// dropdown's index points into this list.
        /// </summary>
        private readonly List<PlayerSummary> temporaryPlayers = new List<PlayerSummary>();
        /// <summary>
        /// Sorted temporary entries as last drawn, compared against fresh data so the list is
        /// rebuilt only when something changed.
        /// </summary>
        private readonly List<(string id, int attribute, int level)> temporaryListEntries = new List<(string, int, int)>();
        /// <summary>
        /// Together with temporaryListNameCache, the other inputs the drawn list depended on: edit
        /// permission and the roster signature built in RefreshTemporary.
        /// </summary>
        private bool temporaryListEditable;
        private string temporaryListNames = string.Empty;
        private string temporaryListNameCache = string.Empty;
        private int temporaryAttributeIndex;
        private int temporaryPlayerIndex;
        /// <summary>
        /// The selected player is remembered by actor number and by player id, so the choice
        /// survives the roster being reordered or refilled.
        /// </summary>
        private int temporarySelectedActor;
        private string temporarySelectedId;
        /// <summary>
        /// Level picked on the temporary slider but not yet applied; null means the slider shows
        /// the applied temporary level or the player's current level.
        /// </summary>
        private int? temporaryDraft;
        /// <summary>
        /// Set while RefreshTemporary runs, so dropdown and slider callbacks ignore value changes
        /// that the refresh itself causes.
        /// </summary>
        private bool refreshingTemporary;
        /// <summary>
        /// While the pointer is down on the temporary slider, refreshes do not move its value under
        /// the user's drag.
        /// </summary>
        private bool temporaryDragging;
        private bool editable;
        private bool hasPlayers;
        private bool rulesKnown;
        /// <summary>
        /// True only while the sharing switch differs from the applied TeamUpgrades.Shared;
        /// toggling it back clears the dirty state.
        /// </summary>
        private bool sharingEdited;

        internal UpgradesPage(UiText text, TeamUpgrades upgrades, RoomStateSync roomState, ManualLogSource logger,
            RoomActivity activity, Action<string, bool> notify) {
            this.text = text;
            this.upgrades = upgrades;
            this.roomState = roomState;
            this.logger = logger;
            this.activity = activity;
            this.notify = notify;
            style.flexGrow = 1;
            style.minHeight = 0;
            Add(UiStyle.MakePageTitle(text["upgrades"]));
            var sharingView = new VisualElement {
                style = {
                    flexGrow = 1,
                    minHeight = 0
                }
            };
            var temporaryView = new VisualElement {
                style = {
                    flexGrow = 1,
                    minHeight = 0,
                    display = DisplayStyle.None
                }
            };
            // Tab 0 shows the sharing view and tab 1 the temporary view; switching to tab 1
            // refreshes it so the roster and entries are current.
            var tabs = new TabStrip(0, index => {
                sharingView.style.display = index == 0 ? DisplayStyle.Flex : DisplayStyle.None;
                temporaryView.style.display = index == 1 ? DisplayStyle.Flex : DisplayStyle.None;
                if (index == 1) {
                    RefreshTemporary();
                }
            }, text["upgradeShareTab"], text["upgradeTemporaryTab"]) {
                style = {
                    marginBottom = 8
                }
            };
            Add(tabs);
            Add(sharingView);
            Add(temporaryView);
            sharing = ToggleFields.MakeSwitch(text["upgradeShareItem"], x => {
                // Compares with the applied value instead of just marking an edit, so switching
                // off and on again does not leave Apply enabled.
                sharingEdited = sharing.value != upgrades.Shared;
                RefreshControls();
            });
            sharing.style.alignSelf = Align.FlexStart;
            sharing.style.marginBottom = 8;
            sharingView.Add(sharing);
            notice = UiStyle.MakeLabel(string.Empty, 12, UiStyle.Muted);
            notice.style.whiteSpace = WhiteSpace.Normal;
            sharingView.Add(notice);
            var scrollView = ListControls.MakeScrollView(true);
            scrollView.style.flexBasis = 0;
            sharingView.Add(scrollView);
            var card = UiStyle.MakeCard();
            card.style.flexShrink = 0;
            scrollView.Add(card);
            var header = UiStyle.MakeActionRow();
            header.style.flexWrap = Wrap.NoWrap;
            header.style.paddingLeft = header.style.paddingRight = 8;
            ListControls.StyleTableHeader(header);
            header.Add(StyleAttribute(ListControls.MakeTableHeaderLabel(text["upgradeAttribute"])));
            headerColumns = UiStyle.MakeActionRow();
            headerColumns.style.flexWrap = Wrap.NoWrap;
            headerColumns.style.flexGrow = 1;
            headerColumns.style.flexBasis = 0;
            headerColumns.style.minWidth = 0;
            header.Add(headerColumns);
            headerColumns.Add(StyleColumn(ListControls.MakeTableHeaderLabel(text["upgradeLevel"])));
            headerColumns.Add(StyleColumn(ListControls.MakeTableHeaderLabel(text["upgradeLimit"])));
            card.Add(header);
            // One Row per attribute, in the same order as TeamUpgrades.Attributes, so a row index
            // doubles as the attribute index passed to TeamUpgrades.
            rows = new Row[TeamUpgrades.Attributes.Length];
            for (var index = 0; index < rows.Length; index++) {
                var attribute = TeamUpgrades.Attributes[index];
                var item = rows[index] = new Row();
                var line = item.Line = UiStyle.MakeActionRow();
                line.style.flexWrap = Wrap.NoWrap;
                ListControls.StyleObjectListRow(line);
                card.Add(line);
                var label = StyleAttribute(UiStyle.MakeLabel(text["upgrade" + attribute.Name], 12, UiStyle.Ink));
                UiStyle.Truncate(label);
                label.tooltip = label.text;
                line.Add(label);
                item.Controls = UiStyle.MakeActionRow();
                item.Controls.style.flexWrap = Wrap.NoWrap;
                item.Controls.style.flexGrow = 1;
                item.Controls.style.minWidth = 0;
                line.Add(item.Controls);
                // Level slider spans 0 to the attribute's Maximum; RefreshControls later lowers
                // its top to the chosen limit.
                var controls = AddEditor(item.Controls, text["upgradeLevel"], 0, attribute.Maximum);
                item.Level = controls.slider;
                item.LevelValue = controls.value;
                item.LevelCaption = controls.caption;
                // Limit slider spans 1 to Maximum + 1, and the top position means no limit (see
                // Row.SelectedLimit): with Maximum 10, positions 1–10 are limits and 11 is
                // unlimited.
                var limit = AddEditor(item.Controls, text["upgradeLimit"], 1, attribute.Maximum + 1);
                item.Limit = limit.slider;
                item.Cap = limit.value;
                item.LimitCaption = limit.caption;
                // Only user changes reach this callback, because RefreshControls sets values
                // without notification; any change here becomes a draft level.
                item.Level.RegisterValueChangedCallback(change => {
                    item.DraftLevel = change.newValue;
                    RefreshControls();
                });
                item.Limit.RegisterValueChangedCallback(_ => {
                    item.LimitEdited = true;
                    RefreshControls();
                });
            }
            // The layout starts compact and is set once before any geometry event, then flipped
            // only when the card's width crosses WideTableWidth, which avoids restyling every row
            // on each resize.
            var compactTable = true;
            ApplyTableLayout(compactTable);
            card.RegisterCallback<GeometryChangedEvent>(evt => {
                var compact = evt.newRect.width < WideTableWidth;
                if (compactTable == compact) {
                    return;
                }
                compactTable = compact;
                ApplyTableLayout(compact);
            });
            var temporaryScroll = ListControls.MakeScrollView(true);
            temporaryScroll.style.flexGrow = 1;
            temporaryView.Add(temporaryScroll);
            var temporaryCard = UiStyle.MakeCard();
            temporaryCard.style.marginBottom = 8;
            temporaryScroll.Add(temporaryCard);
            var editorTitle = UiStyle.MakeLabel(text["upgradeTemporary"], 12, UiStyle.Ink);
            editorTitle.style.marginBottom = 6;
            temporaryCard.Add(editorTitle);
            var temporaryFields = UiStyle.MakeActionRow();
            temporaryFields.style.flexWrap = Wrap.Wrap;
            temporaryCard.Add(temporaryFields);
            var playerLabel = UiStyle.MakeLabel(text["upgradeTemporaryPlayer"], 11, UiStyle.Muted);
            playerLabel.style.marginRight = 6;
            temporaryFields.Add(playerLabel);
            // The dropdown starts with the single "none" choice; RefreshTemporary replaces the
            // choices from the roster.
            temporaryPlayer = DropdownFields.MakeDropdown(new List<string> { text["upgradeTemporaryNone"] }, 0, 168);
            temporaryPlayer.style.marginRight = 16;
            temporaryFields.Add(temporaryPlayer);
            var attributeLabel = UiStyle.MakeLabel(text["upgradeTemporaryAttribute"], 11, UiStyle.Muted);
            attributeLabel.style.marginRight = 6;
            temporaryFields.Add(attributeLabel);
            var attributeNames = new List<string>();
            foreach (var attribute in TeamUpgrades.Attributes)
                attributeNames.Add(text["upgrade" + attribute.Name]);
            temporaryAttribute = DropdownFields.MakeDropdown(attributeNames, 0, 150);
            temporaryAttribute.style.marginRight = 16;
            temporaryFields.Add(temporaryAttribute);
            var levelLabel = UiStyle.MakeLabel(text["upgradeTemporaryLevel"], 11, UiStyle.Muted);
            levelLabel.style.marginRight = 6;
            temporaryFields.Add(levelLabel);
            // Range 0–100 is only initial; RefreshTemporary resets highValue to the selected
            // attribute's Maximum.
            var temporarySlider = SliderFields.AddSliderWithReadout(temporaryFields, 0, 0, 100, value => value.ToString(), level => {
                if (refreshingTemporary) return;
                temporaryDraft = level;
                RefreshTemporary();
            }, 180);
            temporaryLevel = temporarySlider.slider;
            temporaryLevelValue = temporarySlider.value;
            // Drag tracking: pointer down starts it, pointer up ends it and commits the slider
            // value as the draft, and losing pointer capture ends it without committing.
            temporaryLevel.RegisterCallback<PointerDownEvent>(_ => temporaryDragging = true);
            temporaryLevel.RegisterCallback<PointerUpEvent>(_ => {
                temporaryDragging = false;
                temporaryDraft = temporaryLevel.value;
                RefreshTemporary();
            });
            temporaryLevel.RegisterCallback<PointerCaptureOutEvent>(_ => temporaryDragging = false);
            temporarySlider.slider.parent.style.marginRight = 8;
            temporaryApply = Buttons.MakeButton(text["upgradeTemporaryApply"], ApplyTemporary);
            temporaryApply.style.marginLeft = 8;
            temporaryFields.Add(temporaryApply);
            var listCard = UiStyle.MakeCard();
            temporaryScroll.Add(listCard);
            var listHeader = UiStyle.MakeActionRow();
            listHeader.style.justifyContent = Justify.SpaceBetween;
            listHeader.Add(UiStyle.MakeLabel(text["upgradeTemporaryList"], 12, UiStyle.Ink));
            temporaryClearAll = Buttons.MakeButton(text["upgradeTemporaryClearAll"], ClearAllTemporary);
            listHeader.Add(temporaryClearAll);
            listCard.Add(listHeader);
            temporaryList = new VisualElement();
            listCard.Add(temporaryList);
            // A user pick drops any pending level draft and stores the player's actor number and
            // id, so the next refresh keeps this player selected even if the roster order changes.
            temporaryPlayer.RegisterValueChangedCallback(_ => {
                if (refreshingTemporary) return;
                temporaryDraft = null;
                temporaryPlayerIndex = temporaryPlayer.index;
                if (temporaryPlayerIndex >= 0 && temporaryPlayerIndex < temporaryPlayers.Count) {
                    var player = temporaryPlayers[temporaryPlayerIndex];
                    temporarySelectedActor = player.ActorNumber;
                    temporarySelectedId = PlayerId(player);
                } else {
                    temporarySelectedActor = 0;
                    temporarySelectedId = null;
                }
                RefreshTemporary();
            });
            // Changing attribute drops the draft, so the slider shows this attribute's applied or
            // current level for the player.
            temporaryAttribute.RegisterValueChangedCallback(_ => {
                if (refreshingTemporary) return;
                temporaryDraft = null;
                RefreshTemporary();
            });
            var footer = UiStyle.MakeActionRow();
            footer.style.justifyContent = Justify.SpaceBetween;
            footer.style.paddingTop = 6;
            footer.style.flexShrink = 0;
            sharingView.Add(footer);
            preview = UiStyle.MakeLabel(string.Empty, 11, UiStyle.Warning);
            preview.style.whiteSpace = WhiteSpace.Normal;
            preview.style.flexGrow = 1;
            preview.style.flexBasis = 180;
            footer.Add(preview);
            apply = Buttons.MakeButton(text["upgradeApplyLevel"], Apply, Buttons.ButtonTone.Primary);
            apply.style.marginLeft = StyleKeyword.Auto;
            footer.Add(apply);
            // Each time the page is attached to a panel it re-reads state, since the values may
            // have changed while it was hidden.
            RegisterCallback<AttachToPanelEvent>(_ => Refresh());
            Refresh();
        }

        /// <summary>
        /// Fixes the attribute column width so the header label and every row label line up,
        /// without growing wider than its parent.
        /// </summary>
        private static Label StyleAttribute(Label label) {
            label.style.width = AttributeWidth;
            label.style.maxWidth = Length.Percent(100);
            label.style.flexShrink = 0;
            return label;
        }

        /// <summary>
        /// Equal-share column: zero basis with grow 1 splits the free width evenly among siblings,
        /// and zero min width lets them shrink instead of overflowing.
        /// </summary>
        private static T StyleColumn<T>(T column) where T : VisualElement {
            column.style.flexGrow = 1;
            column.style.flexBasis = 0;
            column.style.minWidth = 0;
            column.style.paddingRight = 8;
            return column;
        }

        /// <summary>
        /// Compact mode stacks each row and its two editors vertically, hides the shared header
        /// columns and shows a caption beside each slider instead; wide mode does the reverse.
        /// </summary>
        private void ApplyTableLayout(bool compact) {
            var basis = compact ? new StyleLength(StyleKeyword.Auto) : new StyleLength(0);
            headerColumns.style.display = compact ? DisplayStyle.None : DisplayStyle.Flex;
            foreach (var row in rows) {
                row.Line.style.flexDirection = compact ? FlexDirection.Column : FlexDirection.Row;
                row.Line.style.alignItems = compact ? Align.Stretch : Align.Center;
                row.Controls.style.flexDirection = compact ? FlexDirection.Column : FlexDirection.Row;
                row.Controls.style.alignItems = compact ? Align.Stretch : Align.Center;
                row.Controls.style.flexBasis = basis;
                row.LevelCaption.style.display = row.LimitCaption.style.display = compact ? DisplayStyle.Flex : DisplayStyle.None;
                row.LevelCaption.parent.style.flexBasis = row.LimitCaption.parent.style.flexBasis = basis;
            }
        }

        /// <summary>
        /// Builds one captioned slider with a value readout inside an equal-share column and
        /// returns the parts a Row needs; the slider starts at its minimum.
        /// </summary>
        private static (SliderInt slider, Label value, Label caption) AddEditor(VisualElement parent, string caption,
            int minimum, int maximum) {
            var container = StyleColumn(UiStyle.MakeActionRow());
            container.style.flexWrap = Wrap.NoWrap;
            parent.Add(container);
            var label = UiStyle.MakeLabel(caption, 11, UiStyle.Muted);
            label.style.width = 52;
            label.style.flexShrink = 0;
            container.Add(label);
            var controls = SliderFields.AddSliderWithReadout(container, minimum, minimum, maximum, amount => amount.ToString(), null, EditorWidth);
            controls.slider.parent.style.flexGrow = 1;
            controls.slider.parent.style.flexBasis = 0;
            controls.value.style.width = 86;
            controls.value.style.flexShrink = 0;
            UiStyle.Truncate(controls.value);
            controls.slider.tooltip = caption;
            return (controls.slider, controls.value, label);
        }

        /// <summary>
        /// Re-reads permission, applied rules and player levels, redraws both tabs, and keeps the
        /// user's drafts unless edit permission changed.
        /// </summary>
        internal void Refresh() {
            var canEdit = upgrades.CanEdit;
            var permissionChanged = editable != canEdit;
            editable = canEdit;
            hasPlayers = false;
            // Live values are used outside a room or when hosting; otherwise the page shows the
            // rules received through RoomStateSync.
            var current = RoomControls.CurrentRoom == null || RoomControls.HostRoom != null;
            // The received array holds the sharing flag at position 0 and each attribute's limit
            // at position index + 1, as read below.
            var received = current ? null : roomState.UpgradeRules;
            rulesKnown = current || received != null;
            // Drafts made under the old permission are dropped when it flips either way.
            if (permissionChanged) ClearDraft();
            if (!sharingEdited) {
                // When neither live nor received rules exist, the switch gets null instead of a
                // guessed value.
                ToggleFields.SetSwitchValue(sharing, current ? upgrades.Shared : received == null ? (bool?)null : received[0] == 1);
            }
            for (var index = 0; index < rows.Length; index++) {
                var row = rows[index];
                var values = upgrades.Read(index);
                hasPlayers |= values.players > 0;
                row.Highest = values.highest;
                // Without live or received rules the applied limit falls back to 0, the same value
                // used for no limit.
                row.AppliedLimit = current ? upgrades.GetRule(index).Limit : received != null ? received[index + 1] : 0;
                // Text shown for the team's current levels: "—" with no players, one number when
                // all players match (lowest = highest = 3 gives "3"), or a range (2 and 5 give
                // "2–5").
                row.CurrentRange = values.players == 0 ? "—"
                    : values.lowest == values.highest ? string.Format("{0}", values.highest)
                    : string.Format("{0}–{1}", values.lowest, values.highest);
                // An untouched limit slider follows the applied limit; 0 puts it at the top
                // position that means unlimited.
                if (!row.LimitEdited)
                    row.Limit.SetValueWithoutNotify(row.AppliedLimit > 0 ? row.AppliedLimit : row.Limit.highValue);
            }
            // The first matching case wins: not host (rules known or still pending), no
            // TeamUpgrades instance, outside a run, or waiting for edit rights or players; an
            // empty text hides the notice.
            notice.text = !current ? text[rulesKnown ? "upgradeHostOnly" : "upgradeHostPending"]
                : TeamUpgrades.Instance == null ? text["upgradeUnavailable"]
                : !TeamUpgrades.InRun ? text["upgradeOutsideRun"]
                : editable && hasPlayers ? string.Empty : text["upgradeWaiting"];
            notice.style.display = notice.text.Length == 0 ? DisplayStyle.None : DisplayStyle.Flex;
            RefreshControls();
            RefreshTemporary();
        }

        private void RefreshTemporary() {
            refreshingTemporary = true;
            try {
                var selectedId = temporarySelectedId;
                var selectedActor = temporarySelectedActor;
                // The roster is re-read on every refresh, so the dropdown reflects players who
                // joined or left.
                PlayerRoster.ReadInto(temporaryPlayers);
                var choices = temporaryPlayers.Select(player => string.IsNullOrWhiteSpace(player.Name)
                    ? text["unnamed"] : player.Name).ToList();
                // A "none" placeholder keeps the dropdown non-empty; selectedIndex 0 then maps to
                // no player because the roster is empty.
                if (choices.Count == 0) choices.Add(text["upgradeTemporaryNone"]);
                // Signature of actor, id and name for each player; RefreshTemporaryList rebuilds
                // when it differs, which catches renames and joins that leave the entries
                // unchanged.
                temporaryListNames = string.Join("\n", temporaryPlayers.Select(player =>
                    string.Format("{0}={1}={2}", player.ActorNumber, PlayerId(player), player.Name)));
                // Selection is resolved by actor number first, then by player id, then by the
                // previous index if still in range, else the first entry; a stored index of -1
                // ends as 0.
                var selectedIndex = -1;
                if (selectedActor > 0) selectedIndex = temporaryPlayers.FindIndex(player => player.ActorNumber == selectedActor);
                if (selectedIndex < 0 && !string.IsNullOrEmpty(selectedId))
                    selectedIndex = temporaryPlayers.FindIndex(player => PlayerId(player) == selectedId);
                if (selectedIndex < 0)
                    selectedIndex = temporaryPlayerIndex < temporaryPlayers.Count ? temporaryPlayerIndex : 0;
                if (selectedIndex < 0) selectedIndex = 0;
                // Choices are replaced only when their text differs, to avoid resetting the
                // dropdown on every refresh.
                if (!((IEnumerable<string>)temporaryPlayer.choices).SequenceEqual(choices)) temporaryPlayer.choices = choices;
                if (temporaryPlayer.value != choices[selectedIndex]) temporaryPlayer.SetValueWithoutNotify(choices[selectedIndex]);
                temporaryPlayerIndex = selectedIndex;
                // Null when the roster is empty, which disables the attribute, level and apply
                // controls below.
                PlayerSummary? selected = selectedIndex < temporaryPlayers.Count
                    ? temporaryPlayers[selectedIndex] : (PlayerSummary?)null;
                temporarySelectedActor = selected?.ActorNumber ?? 0;
                temporarySelectedId = selected is PlayerSummary player ? PlayerId(player) : null;
                // Clamps the dropdown index into the attribute table, so an index of -1 or a stale
                // larger index still names a valid attribute.
                temporaryAttributeIndex = Math.Max(0, Math.Min(temporaryAttribute.index, TeamUpgrades.Attributes.Length - 1));
                var maximum = TeamUpgrades.Attributes[temporaryAttributeIndex].Maximum;
                if (temporaryLevel.highValue != maximum) temporaryLevel.highValue = maximum;
                var id = selected is PlayerSummary choice ? PlayerId(choice) : null;
                // Slider value precedence: the pending draft, then the player's applied temporary
                // level, then the player's current level, capped at the attribute's Maximum; a
                // draft of 12 with Maximum 10 shows 10.
                var fallback = string.IsNullOrEmpty(id) ? 0 : upgrades.ReadPlayerLevel(temporaryAttributeIndex, id);
                int? applied = string.IsNullOrEmpty(id) ? null : upgrades.TemporaryLevel(temporaryAttributeIndex, id);
                var draft = Math.Min(temporaryDraft ?? applied ?? fallback, maximum);
                // During a drag the slider keeps the user's value; the readout still tracks it.
                if (!temporaryDragging && temporaryLevel.value != draft) temporaryLevel.SetValueWithoutNotify(draft);
                temporaryLevelValue.text = temporaryLevel.value.ToString();
                var ready = upgrades.CanEdit && selected != null;
                UiStyle.SetControlEnabled(temporaryPlayer, upgrades.CanEdit);
                UiStyle.SetControlEnabled(temporaryAttribute, ready);
                UiStyle.SetControlEnabled(temporaryLevel, ready);
                UiStyle.SetControlEnabled(temporaryApply, ready);
                // Clear-all is enabled only with edit rights and at least one temporary entry.
                UiStyle.SetControlEnabled(temporaryClearAll, upgrades.CanEdit && upgrades.TemporaryEntries.Any());
                RefreshTemporaryList();
            } finally {
                refreshingTemporary = false;
            }
        }

        /// <summary>
        /// The player's Steam ID through the resolved avatar, or null when no avatar resolves; such
        /// players cannot be matched to temporary entries.
        /// </summary>
        private static string PlayerId(PlayerSummary player) {
            var avatar = PlayerRoster.ResolveAvatar(player);
            return avatar ? SemiFunc.PlayerGetSteamID(avatar) : null;
        }

        private void RefreshTemporaryList() {
            // Sorting by id with ordinal comparison and then by attribute gives a stable order, so
            // the sequence comparison below reflects real changes rather than enumeration order.
            var entries = upgrades.TemporaryEntries
                .OrderBy(entry => entry.id, StringComparer.Ordinal)
                .ThenBy(entry => entry.attribute)
                .ToArray();
            var dataChanged = upgrades.CanEdit != temporaryListEditable
                || temporaryListNames != temporaryListNameCache
                || !entries.SequenceEqual(temporaryListEntries);
            // The list is redrawn only when it is still empty of children or its data, roster
            // names or edit permission changed.
            if (temporaryList.childCount > 0 && !dataChanged) return;
            temporaryListEntries.Clear();
            temporaryListEntries.AddRange(entries);
            temporaryListEditable = upgrades.CanEdit;
            temporaryListNameCache = temporaryListNames;
            temporaryList.Clear();
            if (entries.Length == 0) {
                temporaryList.Add(UiStyle.MakeLabel(text["upgradeTemporaryNone"], 11, UiStyle.Muted));
                return;
            }
            foreach (var entry in entries) {
                // PlayerSummary is a struct, so a missing player yields a default with a null
                // Name, and the entry's raw id is shown instead.
                var name = temporaryPlayers.FirstOrDefault(player => PlayerId(player) == entry.id).Name;
                if (string.IsNullOrWhiteSpace(name)) name = entry.id;
                // An attribute index outside the table is shown as its number instead of a
                // localized name.
                var attributeName = entry.attribute >= 0 && entry.attribute < TeamUpgrades.Attributes.Length
                    ? text["upgrade" + TeamUpgrades.Attributes[entry.attribute].Name] : entry.attribute.ToString();
                var row = UiStyle.MakeActionRow();
                row.style.paddingTop = row.style.paddingBottom = 3;
                var line = UiStyle.MakeLabel(string.Format("{0} · {1}: {2}", name, attributeName, entry.level), 11, UiStyle.Ink);
                line.style.flexGrow = 1;
                line.style.whiteSpace = WhiteSpace.Normal;
                row.Add(line);
                // Each clear button captures its own entry; with request rights it sends a request
                // and reports the returned code, otherwise it clears the entry locally, and the
                // tab refreshes either way.
                var clear = Buttons.MakeButton(text["upgradeTemporaryClear"], () => {
                    var admins = RoomAdmins.Instance;
                    if (admins != null && admins.CanRequest) {
                        notify(text[admins.SendTemporaryClear(entry.id, entry.attribute)], true);
                    } else {
                        upgrades.ClearTemporary(entry.id, entry.attribute);
                    }
                    RefreshTemporary();
                });
                UiStyle.SetControlEnabled(clear, upgrades.CanEdit);
                row.Add(clear);
                temporaryList.Add(row);
            }
        }

        /// <summary>
        /// Applies the slider level to the selected player, either as a request through RoomAdmins
        /// or directly through TeamUpgrades.
        /// </summary>
        private void ApplyTemporary() {
            if (!TrySelectedTemporary(out var player)) return;
            var admins = RoomAdmins.Instance;
            // The request path needs the player's id and reports success only for the
            // "adminRequestSent" code; the draft is kept because the change is not confirmed here.
            if (admins != null && admins.CanRequest) {
                var request = PlayerId(player);
                if (string.IsNullOrEmpty(request)) {
                    notify(text["upgradeTemporaryUnavailable"], false);
                    return;
                }
                var code = admins.SendTemporary(request, temporaryAttributeIndex, temporaryLevel.value);
                notify(text[code], code == "adminRequestSent");
                return;
            }
            // The local path needs a live avatar and drops the draft only if SetTemporary
            // succeeded, so a failed attempt keeps the chosen level on the slider.
            var avatar = PlayerRoster.ResolveAvatar(player);
            if (!avatar) {
                notify(text["upgradeTemporaryUnavailable"], false);
                return;
            }
            var applied = upgrades.SetTemporary(avatar, temporaryAttributeIndex, temporaryLevel.value);
            if (applied) temporaryDraft = null;
            RefreshTemporary();
            notify(text[applied ? "upgradeTemporaryApplied" : "upgradeApplyFailed"], applied);
        }

        private void ClearAllTemporary() {
            var admins = RoomAdmins.Instance;
            if (admins != null && admins.CanRequest) {
                // The clear request uses an empty id and attribute -1 for the all-entries case.
                var code = admins.SendTemporaryClear(string.Empty, -1);
                notify(text[code], code == "adminRequestSent");
                return;
            }
            var applied = upgrades.ClearAllTemporary();
            if (applied) temporaryDraft = null;
            RefreshTemporary();
            notify(text[applied ? "upgradeTemporaryClearedAll" : "upgradeApplyFailed"], applied);
        }

        /// <summary>
        /// False when the index is outside the roster snapshot, such as when the roster is empty.
        /// </summary>
        private bool TrySelectedTemporary(out PlayerSummary player) {
            if (temporaryPlayerIndex >= 0 && temporaryPlayerIndex < temporaryPlayers.Count) {
                player = temporaryPlayers[temporaryPlayerIndex];
                return true;
            }
            player = default(PlayerSummary);
            return false;
        }

        /// <summary>
        /// Recomputes slider ranges and values, readouts, the reduction warning and whether Apply
        /// is enabled, from the drafts and the values read by Refresh.
        /// </summary>
        private void RefreshControls() {
            var ready = editable && hasPlayers;
            UiStyle.SetControlEnabled(sharing, ready);
            var dirty = sharingEdited;
            var reduced = new List<string>();
            for (var index = 0; index < rows.Length; index++) {
                var row = rows[index];
                var selected = row.SelectedLimit;
                // The level slider's top is the chosen limit, or the attribute Maximum when
                // unlimited: limit 4 gives 0–4, unlimited with Maximum 10 gives 0–10.
                var maximum = selected > 0 ? selected : TeamUpgrades.Attributes[index].Maximum;
                // With no draft the slider shows the highest current level, capped at the top:
                // highest 7 under limit 4 shows 4.
                var draft = Math.Min(row.DraftLevel ?? row.Highest, maximum);
                // The value is lowered silently first, so the slider never holds a value above the
                // range it is about to get.
                if (row.Level.value > maximum) row.Level.SetValueWithoutNotify(maximum);
                row.Level.highValue = maximum;
                if (row.Level.value != draft) row.Level.SetValueWithoutNotify(draft);
                row.Cap.text = !rulesKnown ? "—" : selected == 0 ? text["upgradeUnlimited"] : string.Format("{0}", selected);
                // A moved limit slider counts as a change only if it ended away from the applied
                // limit.
                var limitChanged = row.LimitEdited && selected != row.AppliedLimit;
                // A row warns of a reduction when its drafted level is below the highest current
                // level, or when, with no level draft, a new non-zero limit falls below it:
                // highest 7 with a new limit of 4 warns.
                var reducedRow = row.DraftLevel != null ? draft < row.Highest
                    : limitChanged && selected > 0 && selected < row.Highest;
                // Drafted or reduced rows show current and target, such as "2–5 → 4"; others show
                // just the current range.
                row.LevelValue.text = row.DraftLevel != null || reducedRow
                    ? string.Format("{0} → {1}", row.CurrentRange, draft) : row.CurrentRange;
                row.LevelValue.tooltip = row.LevelValue.text;
                // Apply turns on for any level draft, real limit change or sharing change, but
                // only when the page is editable and players exist.
                dirty |= row.DraftLevel != null || limitChanged;
                if (reducedRow) reduced.Add(text["upgrade" + TeamUpgrades.Attributes[index].Name]);
                UiStyle.SetControlEnabled(row.Controls, ready);
            }
            preview.text = reduced.Count > 0
                ? text.Format("upgradeReductions", string.Join(", ", reduced))
                : string.Empty;
            preview.style.display = reduced.Count > 0 ? DisplayStyle.Flex : DisplayStyle.None;
            UiStyle.SetControlEnabled(apply, dirty && ready);
        }

        /// <summary>
        /// Sends the drafts to TeamUpgrades, logs what changed into RoomActivity, then clears the
        /// drafts on success and refreshes.
        /// </summary>
        private void Apply() {
            // Per row, a null level means keep levels and a null limit means keep the limit; a
            // limit slider moved back to its applied value sends null.
            var draft = Array.ConvertAll(rows, row => (
                row.DraftLevel == null ? (int?)null : row.Level.value,
                row.LimitEdited && row.SelectedLimit != row.AppliedLimit ? (int?)row.SelectedLimit : null));
            var oldShared = upgrades.Shared;
            // Levels and limits are read before applying, so the log records what actually
            // changed, not what was requested.
            var before = new (int low, int high, int limit)[rows.Length];
            for (var index = 0; index < rows.Length; index++)
                before[index] = ReadValues(index);
            var applied = false;
            // A thrown error is logged and handled as a failed apply, so the page still refreshes
            // and reports failure.
            try {
                applied = upgrades.Apply(sharing.value, draft);
            } catch (Exception error) {
                logger.LogError(string.Format("Team upgrade operation failed: {0}", error));
            }
            var changes = new List<(string attribute, string kind, int oldLow, int oldHigh, int newLow, int newHigh)>();
            // A sharing change is logged with an empty attribute and 0 or 1 as both low and high
            // values.
            if (oldShared != upgrades.Shared) {
                var oldValue = oldShared ? 1 : 0;
                var newValue = upgrades.Shared ? 1 : 0;
                changes.Add(("", "upgradeShareItem", oldValue, oldValue, newValue, newValue));
            }
            for (var index = 0; index < rows.Length; index++) {
                var oldValues = before[index];
                var newValues = ReadValues(index);
                var attributeName = "upgrade" + TeamUpgrades.Attributes[index].Name;
                // Level changes are logged as old and new low/high ranges; limit changes repeat
                // the limit as both bounds.
                if (oldValues.low != newValues.low || oldValues.high != newValues.high) {
                    changes.Add((attributeName, "upgradeLevel",
                        oldValues.low, oldValues.high, newValues.low, newValues.high));
                }
                if (oldValues.limit != newValues.limit) {
                    changes.Add((attributeName, "upgradeLimit",
                        oldValues.limit, oldValues.limit, newValues.limit, newValues.limit));
                }
            }
            activity.AddUpgradeAction(applied, changes.ToArray());
            // After a failure the drafts stay, so the user can retry without re-entering them.
            if (applied) ClearDraft();
            Refresh();
            notify(text[applied ? "upgradeRuleApplied" : "upgradeApplyFailed"], applied);
        }

        /// <summary>
        /// Lowest and highest current levels with the applied limit, in the form Apply compares
        /// before and after.
        /// </summary>
        private (int low, int high, int limit) ReadValues(int index) {
            var current = upgrades.Read(index);
            var low = current.lowest;
            var high = current.highest;
            return (low, high, upgrades.GetRule(index).Limit);
        }

        /// <summary>
        /// Drops every pending edit, so the next refresh shows applied values again.
        /// </summary>
        private void ClearDraft() {
            sharingEdited = false;
            foreach (var row in rows) {
                row.DraftLevel = null;
                row.LimitEdited = false;
            }
        }

        /// <summary>
        /// Per-attribute row state: its controls, the user's drafts, and the applied values read by
        /// Refresh.
        /// </summary>
        private sealed class Row {
            internal VisualElement Line;
            internal VisualElement Controls;
            /// <summary>
            /// Maps the limit slider's top position to 0 (no limit): with range 1–11, 11 gives 0
            /// and 5 gives 5.
            /// </summary>
            internal int SelectedLimit => Limit.value == Limit.highValue ? 0 : Limit.value;
            internal Label LevelCaption;
            internal Label LimitCaption;
            internal SliderInt Level;
            internal SliderInt Limit;
            internal Label LevelValue;
            internal Label Cap;
            /// <summary>
            /// Level chosen by the user; null means the slider follows the highest current level.
            /// </summary>
            internal int? DraftLevel;
            internal bool LimitEdited;
            /// <summary>
            /// Values from the last Refresh: the highest player level, the applied limit (0 for
            /// none) and the current-range text.
            /// </summary>
            internal int Highest;
            internal int AppliedLimit;
            internal string CurrentRange = "—";
        }
    }
}
