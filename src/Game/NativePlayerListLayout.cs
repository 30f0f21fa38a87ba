/*
 * Repositions the game's own lobby and pause-menu player rows so they fit between the page header
 * and its buttons, without adding rows of its own. Refresh runs a throttled check, undoes every
 * earlier change through Restore, and then either plans a lobby layout in FitLobby or squeezes the
 * pause-menu mic sliders vertically through Fit and Resize. FitLobby only stores a column and line
 * for each row, plus one shared spacing and scale. The Update postfix then calls Place for each
 * row every frame, because the game rewrites row transforms itself. Every changed transform is
 * recorded in resized or rowScales so Restore can put it back, and the hit-area postfix corrects
 * clicks on rects that were resized.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using Photon.Pun;
using Photon.Realtime;
using UnityEngine;

namespace RoomTools.Game
{
    /// <summary>
    /// Fits up to 10 lobby rows into the page, or two 10-name columns once
    /// more than ten players are present. Runtime scale keeps REPO's real PUN
    /// entries while presenting denser rows.
    /// </summary>
    internal sealed class NativePlayerListLayout
    {
        /// <summary>
        /// Backing image behind the second column; it exists only while more than ten rows are
        /// listed, and Restore destroys it.
        /// </summary>
        private Component rightPanel;
        private const float ColumnGap = 8f;
        /// <summary>
        /// Original local position and scale of each rect moved by Resize, read back by Restore;
        /// Contains and the PlayerAdd prefix also use it to tell whether a transform is currently
        /// changed.
        /// </summary>
        private readonly Dictionary<RectTransform, (Vector3 Position, Vector3 Scale)> resized = new();
        /// <summary>
        /// Column and line that FitLobby assigns to each lobby row; rows missing here are left
        /// wherever the game puts them.
        /// </summary>
        private readonly Dictionary<MenuPlayerListed, ColumnSlot> placements = new();
        /// <summary>
        /// Each row's scale from before Place first overwrote it; only the first value is kept, so
        /// a later fit never records a scale that was already changed.
        /// </summary>
        private readonly Dictionary<MenuPlayerListed, Vector3> rowScales = new();
        /// <summary>
        /// Shared by every row in Place; 32 and 1 are the values Restore returns to.
        /// </summary>
        private float lineSpacing = 32f, rowScale = 1f;
        private readonly List<RectTransform> rows = new();
        /// <summary>
        /// Signature of the last fitted lobby, or -1 when the page was not a lobby list.
        /// </summary>
        private int lobbySignature = -1;
        private MenuPage lastPage;
        /// <summary>
        /// Earliest unscaled time of the next full check; unscaled time keeps the throttle running
        /// while the game's time scale is zero.
        /// </summary>
        private float nextUpdate;
        /// <summary>
        /// Game-private fields read by reflection; each may be null if the field is absent, and
        /// every use goes through ?., so a missing field just skips that step.
        /// </summary>
        private static readonly FieldInfo PauseSliders = AccessTools.Field(typeof(MenuPageEsc), "playerMicGainSliders");
        private static readonly FieldInfo MenuHeight = AccessTools.Field(typeof(MenuManager), "screenUIHeight");
        private static readonly FieldInfo MenuWidth = AccessTools.Field(typeof(MenuManager), "screenUIWidth");
        private static readonly FieldInfo MenuHeader = AccessTools.Field(typeof(MenuPage), "menuHeader");
        private static readonly FieldInfo RoomName = AccessTools.Field(typeof(MenuPageLobby), "roomNameText");
        private static readonly FieldInfo PlayerAvatarField = AccessTools.Field(typeof(MenuPlayerListed), "playerAvatar");
        private static readonly FieldInfo PlayerNameField = AccessTools.Field(typeof(MenuPlayerListed), "playerName");
        /// <summary>
        /// Shared object the Harmony patches call into; while it is null they do nothing.
        /// </summary>
        internal static NativePlayerListLayout Instance { get; set; }

        /// <summary>
        /// Called with the current menu page; whenever it decides something changed, it rebuilds
        /// the layout from the authored transforms.
        /// </summary>
        internal void Refresh(MenuPage page)
        {
            // Same page within a quarter second: nothing to check.
            if (page == lastPage && Time.unscaledTime < nextUpdate) return;
            nextUpdate = Time.unscaledTime + .25f;
            MenuPageLobby lobby = null;
            bool lobbyList = page && page.TryGetComponent(out lobby) && lobby.playerListTransform;
            // Repack when the lobby's row count or host changes.
            int signature = lobbyList ? LobbySignature(lobby) : -1;
            // The lobby is unchanged since the last fit, so the rows that Place keeps positioning
            // are still correct.
            if (page == lastPage && lobbyList && signature == lobbySignature) return;
            lastPage = page; lobbySignature = signature;
            // Restore must come first: Resize adds to resized with Dictionary.Add, which throws on
            // a rect already present, and the measurements below must see authored transforms.
            Restore();
            rows.Clear();
            // With no active page or no readable menu height, the list stays in its authored
            // layout, because Restore already ran.
            if (!page || !page.isActiveAndEnabled || !MenuManager.instance || MenuHeight?.GetValue(MenuManager.instance) is not int h) return;
            if (lobbyList) { FitLobby(page, lobby, h); return; }
            // Pause menu: the rows are the per-player mic gain sliders that are currently active.
            if (page.TryGetComponent(out MenuPageEsc pause) &&
                PauseSliders?.GetValue(pause) is Dictionary<Photon.Realtime.Player, MenuSliderPlayerMicGain> sliders)
                foreach (MenuSliderPlayerMicGain ui in sliders.Values)
                    if (ui && ui.isActiveAndEnabled && ui.transform is RectTransform rt) rows.Add(rt);
            if (rows.Count == 0) return;
            // Screen bounds include the current lossy scale.
            float top = float.PositiveInfinity, bottom = float.NegativeInfinity;
            // top collects the lowest edge and bottom the highest, and they reach Fit in that
            // order as its bottom and top parameters.
            foreach (RectTransform rt in rows)
            {
                Vector3 p = rt.position;
                top = Mathf.Min(top, p.y + rt.rect.yMin * rt.lossyScale.y);
                bottom = Mathf.Max(bottom, p.y + rt.rect.yMax * rt.lossyScale.y);
            }
            float pageTop = page.transform.position.y;
            // The allowed band is the page height inset by 16 on each side, and the rows are
            // scaled around their lowest edge.
            float lower = pageTop + 16f, upper = pageTop + h - 16f, anchor = top;
            // Example: rows span 100 to 700 and the band is 16 to 416, so factor = 400/600 ≈ 0.667
            // and offset = 16 - 100 = -84, which moves the lowest edge down onto 16.
            var (factor, offset) = Fit(top, bottom, lower, upper, anchor);
            // Rows that already fit are left untouched and nothing is recorded.
            if (Mathf.Approximately(factor, 1f) && Mathf.Approximately(offset, 0f)) return;
            foreach (RectTransform rt in rows) Resize(rt, anchor, factor, offset);
        }

        /// <summary>
        /// Plans a lobby layout: host first, ten rows per column, and a line spacing chosen so the
        /// longer column fills the free height between the buttons and the header.
        /// </summary>
        private void FitLobby(MenuPage page, MenuPageLobby lobby, int menuHeight)
        {
            RectTransform list = lobby.playerListTransform;
            float authoredTop = float.NegativeInfinity, authoredBottom = float.PositiveInfinity;
            var players = new List<MenuPlayerListed>();
            foreach (MenuPlayerListed player in list.GetComponentsInChildren<MenuPlayerListed>())
            {
                // Skip forceCrown rows and anything not directly under the list.
                if (player.forceCrown || player.transform.parent != list) continue;
                if (!(player.transform is RectTransform rt)) continue;
                players.Add(player);
                authoredTop = Mathf.Max(authoredTop, rt.position.y + rt.rect.yMax * rt.lossyScale.y);
                authoredBottom = Mathf.Min(authoredBottom, rt.position.y + rt.rect.yMin * rt.lossyScale.y);
            }
            // No regular rows: nothing moves, and placements stay empty after the Restore in
            // Refresh.
            if (players.Count == 0) return;
            // The host always takes the first row.
            int hostIndex = players.FindIndex(IsHost);
            // hostIndex is -1 when no row belongs to the master client and 0 when the host already
            // leads; only larger values need a move.
            if (hostIndex > 0)
            {
                MenuPlayerListed host = players[hostIndex]; players.RemoveAt(hostIndex); players.Insert(0, host);
            }
            placements.Clear();
            for (int i = 0; i < players.Count; i++)
            {
                MenuPlayerListed player = players[i];
                if (!rowScales.ContainsKey(player)) rowScales[player] = player.transform.localScale;
                placements[player] = new ColumnSlot(i < 10 ? 0 : 1, i < 10 ? i : i - 10);
            }

            // belowButtons ends as the highest top edge among the active buttons, or negative
            // infinity when none is active, which leaves lower at the page inset.
            float belowButtons = float.NegativeInfinity;
            // Stay above every active lobby button.
            foreach (MenuButton button in new[] { lobby.leaveButton, lobby.customizeButton, lobby.inviteButton, lobby.startButton })
                if (button && button.isActiveAndEnabled && button.transform is RectTransform rt)
                    belowButtons = Mathf.Max(belowButtons, rt.position.y + rt.rect.yMax * rt.lossyScale.y);
            float pageTop = page.transform.position.y;
            // Ten list units converted to world height.
            float gap = 10f * Mathf.Abs(list.lossyScale.y);
            float lower = Mathf.Max(pageTop + 16f, belowButtons + gap), upper = pageTop + menuHeight - 16f;
            void ReserveHeader(Component label)
            {
                // Stay below the page header and the room name.
                if (!label || !label.gameObject.activeInHierarchy || !(label.transform is RectTransform rt)) return;
                upper = Mathf.Min(upper, rt.TransformPoint(0f, rt.rect.yMin, 0f).y - gap);
            }
            ReserveHeader(MenuHeader?.GetValue(page) as Component);
            ReserveHeader(RoomName?.GetValue(lobby) as Component);
            // No free band between the buttons and the header, so the list is not moved.
            if (upper <= lower) return;

            // Rows in the taller column: 14 players give max(10, 4) = 10, and 25 give max(10, 15)
            // = 15.
            int longestColumn = Mathf.Max(Mathf.Min(10, players.Count), players.Count - 10);
            float scaleY = Mathf.Max(.01f, Mathf.Abs(list.lossyScale.y));
            float available = Mathf.Max(0f, upper - lower);
            // Spacing in list units; for example, 400 free world units at list scale 1 over 10
            // rows gives 40, and results are held between 16 and 76.
            lineSpacing = Mathf.Clamp(available / scaleY / longestColumn, 16f, 76f);
            // Rows only shrink so the first row's content takes at most 85% of a line; a spacing
            // of 40 with a content height of 40 gives 0.85.
            rowScale = Mathf.Min(1f, lineSpacing * .85f / ContentHeight(players[0]));
            float top = list.position.y + list.rect.yMax * list.lossyScale.y;
            // Factor 1 keeps the list's scale and only slides it so its top edge meets upper; the
            // entry this adds to resized also routes the list's hit areas through CorrectHitArea.
            Resize(list, list.position.y, 1f, upper - top);
            EnsureRightPanel(list, players.Count);
        }

        /// <summary>The row's authored height (its content Panel), or 32 when it has none.</summary>
        private static float ContentHeight(MenuPlayerListed player)
            => player.transform.Find("Panel") is RectTransform panel
                ? panel.rect.height * panel.transform.localScale.y : 32f;

        private static (float factor, float offset) Fit(
            float bottom, float top, float lower, float upper, float anchor)
        {
            // Scale around `anchor`; a positive offset moves the whole list up.
            // Shrink-only: when the available height exceeds the content, leave the
            // game's natural spacing alone. Start at `lower` and move upward only as
            // far as needed to fit (offset>0 is up).
            float factor = Mathf.Min(1f, (upper - lower) / Mathf.Max(1f, top - bottom));
            // minOffset puts the scaled lowest edge on lower, and maxOffset puts the scaled
            // highest edge on upper.
            float minOffset = lower - (anchor + (bottom - anchor) * factor);
            float maxOffset = upper - (anchor + (top - anchor) * factor);
            // Offset stays 0 while the scaled span already sits inside the band; when the span is
            // too tall, the upper limit collapses to minOffset, which keeps the bottom on lower.
            return (factor, Mathf.Clamp(0f, minOffset, Mathf.Max(minOffset, maxOffset)));
        }

        /// <summary>
        /// Puts every changed rect and row back to its recorded local state, removes the right
        /// panel and resets spacing and scale; destroyed objects are skipped.
        /// </summary>
        internal void Restore()
        {
            foreach ((RectTransform rt, (Vector3 position, Vector3 scale)) in resized)
                if (rt) { rt.localScale = scale; rt.localPosition = position; }
            resized.Clear();
            foreach ((MenuPlayerListed player, Vector3 scale) in rowScales)
                if (player) player.transform.localScale = scale;
            rowScales.Clear(); placements.Clear();
            DestroyRightPanel();
            lineSpacing = 32f; rowScale = 1f;
        }

        /// <summary>
        /// Records the rect's current state, scales it vertically by factor around the world height
        /// anchor, and shifts it by offset; a second call for the same rect before Restore throws.
        /// </summary>
        private void Resize(RectTransform rect, float anchor, float factor, float offset)
        {
            resized.Add(rect, (rect.localPosition, rect.localScale));
            Vector3 scale = rect.localScale; scale.y *= factor; rect.localScale = scale;
            Vector3 p = rect.position;
            p.y = anchor + (p.y - anchor) * factor + offset;
            rect.position = p;
        }

        /// <summary>
        /// A row counts as the host when its avatar's PhotonView is owned by the Photon master
        /// client.
        /// </summary>
        private static bool IsHost(MenuPlayerListed player)
            => PlayerAvatarField?.GetValue(player) is PlayerAvatar avatar
               && avatar.photonView && avatar.photonView.Owner == PhotonNetwork.MasterClient;

        private static int LobbySignature(MenuPageLobby lobby)
        {
            int count = 0;
            foreach (MenuPlayerListed player in lobby.playerListTransform.GetComponentsInChildren<MenuPlayerListed>())
                if (!player.forceCrown && player.transform.parent == lobby.playerListTransform) count++;
            // 12 rows with a host of actor number 3 give 12003, so a change in either the row
            // count or the host changes the value.
            return count * 1000 + (PhotonNetwork.MasterClient?.ActorNumber ?? 0);
        }

        private void EnsureRightPanel(RectTransform list, int totalPlayers)
        {
            int extra = Mathf.Max(0, totalPlayers - 10);
            // Ten or fewer rows use a single column, so no panel is needed.
            if (extra == 0) { DestroyRightPanel(); return; }
            if (!rightPanel)
            {
                Type image = FindImageType();
                // Without a UI Image type, no panel is created and the rows are still placed.
                if (image == null) return;
                var go = new GameObject("RoomToolsLobbyRightPanel", typeof(RectTransform));
                go.transform.SetParent(list, false);
                rightPanel = go.AddComponent(image);
                // Set by reflection because the type is only known at runtime; raycastTarget false
                // keeps the panel from taking clicks meant for the rows.
                image.GetProperty("raycastTarget")?.SetValue(rightPanel, false);
                image.GetProperty("color")?.SetValue(rightPanel, new Color(.02f, .025f, .035f, .72f));
            }
            // As the first sibling, the panel is drawn before the rows and so sits behind them.
            rightPanel.transform.SetAsFirstSibling();
            int width = MenuManager.instance && MenuWidth?.GetValue(MenuManager.instance)
                is int natural ? natural : Screen.width;
            const float gap = 8f;
            // Example: a menu width of 720 gives (720 - 8) / 2 = 356, with 120 as the floor.
            float halfWidth = Mathf.Max(120f, (width - gap) * .5f);
            if (rightPanel.transform is not RectTransform rect) return;
            rect.anchorMin = rect.anchorMax = new Vector2(0f, 1f);
            rect.pivot = new Vector2(0f, 1f);
            // Anchored at the list's top-left and shifted by one column plus the gap, which is the
            // same x that Place gives column 1.
            rect.anchoredPosition = new Vector2(halfWidth + gap, 0f);
            // Covers up to ten second-column lines; with 14 players and spacing 40, the height is
            // 4 × 40 + 6 = 166.
            rect.sizeDelta = new Vector2(halfWidth, Mathf.Min(extra, 10) * lineSpacing + 6f);
        }

        /// <summary>
        /// Tries the usual assembly-qualified name first, then scans every loaded assembly; null
        /// means no panel is made.
        /// </summary>
        private static Type FindImageType()
        {
            Type type = Type.GetType("UnityEngine.UI.Image, UnityEngine.UI");
            if (type != null) return type;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
                if ((type = assembly.GetType("UnityEngine.UI.Image")) != null) return type;
            return null;
        }

        private void DestroyRightPanel()
        {
            if (!rightPanel) return;
            UnityEngine.Object.Destroy(rightPanel.gameObject);
            rightPanel = null;
        }

        /// <summary>
        /// Runs after each row's own Update and overwrites the position and scale the game just
        /// set, using the slot and spacing that FitLobby chose.
        /// </summary>
        internal void Place(MenuPlayerListed player)
        {
            if (!placements.TryGetValue(player, out var slot)) return;
            var list = player.transform.parent as RectTransform;
            int width = MenuManager.instance && MenuWidth?.GetValue(MenuManager.instance)
                is int natural ? natural : Screen.width;
            // The menu width is used when above 1; otherwise twice the list width, or 1920 without
            // a list.
            float totalWidth = width > 1f ? width : (list ? list.rect.width * 2f : 1920f);
            const float gap = 8f;
            float nativeColumn = Mathf.Max(120f, (totalWidth - gap) * .5f);
            // Keep ownership of position and scale; the game updates both every frame.
            RectTransform itemRect = player.transform as RectTransform;
            float nativeRowWidth = itemRect != null ? itemRect.rect.width : 0f;
            float pivotY = 0f;
            if (PlayerNameField?.GetValue(player) is Component name
                && name.transform is RectTransform nameRect)
                pivotY = (nameRect.localPosition.y + nameRect.rect.yMax * nameRect.localScale.y) * rowScale;
            float listTop = list ? list.rect.yMax : 0f;
            float x = slot.Column * (nativeColumn + gap);
            // Each line steps down by lineSpacing from the list top.
            float y = listTop - pivotY - slot.Line * lineSpacing;
            player.transform.localPosition = new Vector3(x, y, 0f);
            Vector3 scale = player.transform.localScale;
            // Stretches the row horizontally so its width equals one column, falling back to half
            // width when the row has no usable width.
            scale.x = nativeRowWidth > 1f ? nativeColumn / nativeRowWidth : .5f;
            scale.y = rowScale;
            player.transform.localScale = scale;
        }
        /// <summary>
        /// True when the transform or any ancestor is a rect that Resize changed.
        /// </summary>
        private bool Contains(Transform transform)
        {
            if (resized.Count == 0) return false;
            for (Transform t = transform; t; t = t.parent)
                if (t is RectTransform rt && resized.ContainsKey(rt)) return true;
            return false;
        }

        internal static void Install(Harmony harmony)
        {
            // Registers the hit-area fix, the per-frame row placement and the restore that runs
            // before a player is added.
            harmony.PatchAll(typeof(CorrectHitArea));
            harmony.PatchAll(typeof(PositionLobbyRows)); harmony.PatchAll(typeof(RestoreBeforeAddingPlayer));
        }

        /// <summary>
        /// Column 0 or 1 and the line within that column.
        /// </summary>
        private readonly struct ColumnSlot
        {
            internal ColumnSlot(int column, int line) { Column = column; Line = line; }
            internal int Column { get; }
            internal int Line { get; }
        }

        [HarmonyPatch(typeof(SemiFunc), "UIGetRectTransformPositionOnScreen")]
        private static class CorrectHitArea
        {
            // REPO uses authored height and full lossy scale; Unity keeps the
            // unscaled-height portion fixed around the pivot.
            private static void Postfix(RectTransform __0, ref Vector2 __result)
            {
                // Example: height 100, pivot 0.5 and lossy scale 0.8 move the reported y up by 100
                // × 0.5 × 0.2 = 10.
                if (__0 && Instance?.Contains(__0) == true)
                    __result.y += __0.rect.height * __0.pivot.y
                                  * (1f - __0.lossyScale.y);
            }
        }

        [HarmonyPatch(typeof(MenuPageLobby), "PlayerAdd")]
        private static class RestoreBeforeAddingPlayer
        {
            private static void Prefix(MenuPageLobby __instance)
            {
                // Only acts when this lobby's list is currently moved.
                if (Instance == null || !__instance.playerListTransform
                    || !Instance.resized.ContainsKey(__instance.playerListTransform)) return;
                // The game measures the expanded list before appending the row.
                Instance.Restore(); Instance.nextUpdate = 0f;
            }
        }

        [HarmonyPatch(typeof(MenuPlayerListed), "Update")]
        private static class PositionLobbyRows
        {
            private static void Postfix(MenuPlayerListed __instance)
            {
                // Crowned rows and menus other than the lobby keep the game's placement, matching
                // the rows FitLobby skips.
                if (__instance.forceCrown || !SemiFunc.RunIsLobbyMenu()) return;
                Instance?.Place(__instance);
            }
        }
    }
}
