/*
 * Squeezes the native player-list rows vertically so they fit inside the menu's screen height,
 * without replacing any vanilla control. Refresh first restores any earlier resize and then
 * measures the rows' world-space edges. It asks Fit for a scale of at most 1 plus an offset, and
 * Resize applies both around an anchor while recording each transform's original local pose so
 * Restore can undo it. The lobby page scales its whole player-list transform; the escape page
 * scales each mic-gain slider row. Two Harmony patches reach the live layout through the static
 * Instance: one corrects the screen position SemiFunc reports for resized transforms, and the
 * other undoes the layout before the lobby adds a player.
 */
using HarmonyLib;
using System.Collections.Generic;
using System.Reflection;
using RoomTools.Features.Players;
using UnityEngine;

namespace RoomTools.Game
{
    // Native PlayerListed rows contain bounded private-volume and mute sliders.
    // Keep every vanilla handler intact, but measure and resize the existing rows
    // instead of introducing a separate volume control for them.
    internal sealed class NativePlayerListLayout
    {
        /// <summary>
        /// These private game fields are read by reflection. If a lookup is null, the ?.GetValue
        /// patterns below fail and the layout is left alone.
        /// </summary>
        private static readonly FieldInfo PauseSliders = AccessTools.Field(typeof(MenuPageEsc), "playerMicGainSliders");
        private static readonly FieldInfo MenuHeight = AccessTools.Field(typeof(MenuManager), "screenUIHeight");
        private static readonly FieldInfo MenuHeader = AccessTools.Field(typeof(MenuPage), "menuHeader");
        private static readonly FieldInfo RoomName = AccessTools.Field(typeof(MenuPageLobby), "roomNameText");
        internal static NativePlayerListLayout Instance { get; set; }
        /// <summary>
        /// Holds the original local position and scale of each resized transform. Resize uses Add,
        /// so a transform may be resized only once between Restore calls, and Refresh restores
        /// before measuring to keep that true.
        /// </summary>
        private readonly Dictionary<RectTransform, (Vector3 position, Vector3 scale)> resized = new Dictionary<RectTransform, (Vector3, Vector3)>();
        private readonly List<RectTransform> rows = new List<RectTransform>();
        private MenuPage lastPage;
        private float nextUpdate;

        internal void Refresh(MenuPage page)
        {
            // The same page is laid out again at most every 0.25 s of unscaled time, while a
            // different page refreshes at once.
            if (page == lastPage && Time.unscaledTime < nextUpdate)
                return;
            lastPage = page;
            nextUpdate = Time.unscaledTime + 0.25f;

            // Restoring first means the bounds below are measured from the original geometry, so
            // repeated refreshes never compound the scale.
            Restore();
            rows.Clear();

            if (!page || !page.isActiveAndEnabled || !MenuManager.instance ||
                MenuHeight?.GetValue(MenuManager.instance) is not int menuHeight)
                return;

            // The in-game Lobby page can also contain PlayerListed entries. Fit that
            // whole transform between a compact top margin and the major actions
            // below it; an ordinary room still resolves to scale 1 and offset 0.
            if (page.TryGetComponent<MenuPageLobby>(out var lobby) && lobby.playerListTransform)
            {
                FitLobby(page, lobby, menuHeight);
                return;
            }

            if (page.TryGetComponent<MenuPageEsc>(out var esc) &&
                PauseSliders?.GetValue(esc) is Dictionary<Photon.Realtime.Player, MenuSliderPlayerMicGain> sliders)
            {
                foreach (var slider in sliders.Values)
                    if (slider && slider.isActiveAndEnabled && slider.transform is RectTransform row)
                        rows.Add(row);
            }
            if (rows.Count == 0)
                return;

            float bottom = float.PositiveInfinity, top = float.NegativeInfinity;
            foreach (var row in rows)
            {
                var p = row.position;
                bottom = Mathf.Min(bottom, p.y + row.rect.yMin * row.lossyScale.y);
                top = Mathf.Max(top, p.y + row.rect.yMax * row.lossyScale.y);
            }

            float pageY = page.transform.position.y;
            // Leaves a 16-unit margin at both ends of the menu height, counted up from the page's
            // y position.
            float lower = pageY + 16f, upper = pageY + menuHeight - 16f;
            // Anchoring at the lowest edge keeps the bottom row in place while the rows above it
            // pull down toward it.
            float anchor = bottom;
            var (factor, offset) = Fit(bottom, top, lower, upper, anchor);
            if (Mathf.Approximately(factor, 1f) && Mathf.Approximately(offset, 0f))
                return;

            foreach (var row in rows)
                Resize(row, anchor, factor, offset);
        }

        private void FitLobby(MenuPage page, MenuPageLobby lobby, int menuHeight)
        {
            var list = lobby.playerListTransform;
            float top = float.NegativeInfinity, bottom = float.PositiveInfinity;
            int rows = 0;
            foreach (var row in list.GetComponentsInChildren<MenuPlayerListed>())
            {
                // Native locked rows intentionally reuse the complete PlayerListed
                // component for the start-hosting crown. Their parent is the full-size
                // crown row, unlike real room members whose direct parent is this
                // scaled transform; measuring that parent would corrupt the fit.
                if (row.forceCrown || row.transform.parent != list || row.transform is not RectTransform rt) continue;
                rows++;
                top = Mathf.Max(top, rt.position.y + rt.rect.yMax * rt.lossyScale.y);
                bottom = Mathf.Min(bottom, rt.position.y + rt.rect.yMin * rt.lossyScale.y);
            }
            if (rows == 0) return;

            // Fit the rows between the action buttons below and the header labels
            // above, keeping them anchored at their original top edge.
            float actionBottom = float.NegativeInfinity;
            foreach (var button in new[] { lobby.leaveButton, lobby.customizeButton, lobby.inviteButton, lobby.startButton })
                if (button && button.isActiveAndEnabled && button.transform is RectTransform rect)
                    actionBottom = Mathf.Max(actionBottom, rect.position.y + rect.rect.yMax * rect.lossyScale.y);

            float pageY = page.transform.position.y;
            float gap = 10f * Mathf.Abs(list.lossyScale.y);
            // The lower limit sits a gap above the highest top edge of any active action button,
            // and never below the page margin.
            float lower = Mathf.Max(pageY + 16f, actionBottom + gap);
            float upper = pageY + menuHeight - 16f;
            void ReserveHeader(Component label)
            {
                if (!label || !label.gameObject.activeInHierarchy || label.transform is not RectTransform rt)
                    return;
                // TransformPoint of the rect's yMin gives the label's bottom edge in world space,
                // and the list must stay a gap below it.
                upper = Mathf.Min(upper, rt.TransformPoint(0f, rt.rect.yMin, 0f).y - gap);
            }
            ReserveHeader(MenuHeader?.GetValue(page) as Component);
            ReserveHeader(RoomName?.GetValue(lobby) as Component);
            if (upper <= lower) return;

            // One ordinary row has no measured span; never inflate it.
            float factor = Fit(bottom, top, lower, upper, top).factor;
            // The lobby list is pinned by its top edge, so the offset moves that edge straight to
            // the upper limit, up or down.
            float offset = upper - top;
            if (!Mathf.Approximately(factor, 1f) || !Mathf.Approximately(offset, 0f))
                Resize(list, top, factor, offset);
        }

        private static (float factor, float offset) Fit(float bottom, float top, float lower, float upper, float anchor)
        {
            // Example: rows span 100..500 and the band is 116..316, so factor = min(1, 200/400) =
            // 0.5. Around anchor 100 the rows span 100..300, and the offset is Clamp(0, 16,
            // max(16, 16)) = 16, which moves them to 116..316. Rows already inside the band get
            // factor 1 and offset 0. Max(1, ...) keeps a zero span from dividing by zero.
            float factor = Mathf.Min(1f, (upper - lower) / Mathf.Max(1f, top - bottom));
            float finalBottom = anchor + (bottom - anchor) * factor;
            float finalTop = anchor + (top - anchor) * factor;
            return (factor, Mathf.Clamp(0f, lower - finalBottom, Mathf.Max(lower - finalBottom, upper - finalTop)));
        }

        internal void Restore()
        {
            foreach (var (rect, (position, scale)) in resized)
                if (rect)
                {
                    rect.localScale = scale;
                    rect.localPosition = position;
                }
            resized.Clear();
        }

        /// <summary>
        /// Only the y scale changes. The world y is then remapped so the anchor stays fixed.
        /// Example: anchor 100, row y 300, factor 0.5 and offset 16 give 100 + 200 * 0.5 + 16 =
        /// 216.
        /// </summary>
        private void Resize(RectTransform rect, float anchor, float factor, float offset)
        {
            resized.Add(rect, (rect.localPosition, rect.localScale));
            var scale = rect.localScale;
            scale.y *= factor;
            rect.localScale = scale;
            var position = rect.position;
            position.y = anchor + (position.y - anchor) * factor + offset;
            rect.position = position;
        }

        private bool Contains(Transform transform)
        {
            if (resized.Count == 0)
                return false;
            // Walks up the parent chain, so any descendant of a resized transform, such as a row
            // inside the scaled lobby list, counts as resized.
            for (var current = transform; current; current = current.parent)
                if (current is RectTransform rectTransform && resized.ContainsKey(rectTransform))
                    return true;
            return false;
        }

        internal static void Install(Harmony harmony)
        {
            // SemiFunc computes the slider's hit area assuming its original height.
            harmony.PatchAll(typeof(CorrectHitArea));
            harmony.PatchAll(typeof(RestoreBeforeAddingPlayer));
        }

        [HarmonyPatch(typeof(SemiFunc), nameof(SemiFunc.UIGetRectTransformPositionOnScreen))]
        private static class CorrectHitArea
        {
            private static void Postfix(RectTransform __0, ref Vector2 __result)
            {
                // Adds height * pivot.y * (1 - lossy y scale) to the reported y. For example,
                // height 40, pivot 0.5 and scale 0.5 add 10. A transform with lossy scale 1 gets
                // no shift.
                if (__0 && NativePlayerListLayout.Instance?.Contains(__0) == true)
                    __result.y += __0.rect.height * __0.pivot.y * (1f - __0.lossyScale.y);
            }
        }

        [HarmonyPatch(typeof(MenuPageLobby), nameof(MenuPageLobby.PlayerAdd))]
        private static class RestoreBeforeAddingPlayer
        {
            private static void Prefix(MenuPageLobby __instance)
            {
                var layout = NativePlayerListLayout.Instance;
                if (layout == null || !__instance.playerListTransform ||
                    !layout.resized.ContainsKey(__instance.playerListTransform))
                    return;
                // Undoes the scaling so the new row joins the list at its original geometry, and
                // zeroes the throttle so the next Refresh measures again even on the same page.
                layout.Restore();
                layout.nextUpdate = 0f;
            }
        }
    }
}
