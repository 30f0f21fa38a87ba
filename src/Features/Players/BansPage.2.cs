/*
 * Lists banned players, plus saved room admins when the user may edit them, as rows filtered by a
 * search box. Each row has a remove button guarded by a confirmation. Refresh is meant to be
 * polled. It requests the remote ban list at most every three seconds when admin requests are
 * possible. It rebuilds only while attached to a panel, and only when the ban revision, the admin
 * revision or the unban permission differs from what the last Render recorded. Render clears and
 * rebuilds every row through AddEntry, which applies the current query and wires each button to a
 * remote request or a local action.
 */
using System.Linq;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Controls.Fields;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Players;

internal sealed class BansPage : VisualElement
{
    private readonly UiText text;
    private readonly PlayerBans bans;
    private readonly RoomAdmins admins;
    private readonly TextField search;
    private readonly System.Action<string, bool> notify;
    private readonly ScrollView rows;
    private bool canManage;
    /// <summary>
    /// Unscaled time before which no new ban-list request is sent. It starts at zero, so the first
    /// eligible Refresh sends at once.
    /// </summary>
    private float nextRemoteRequest;
    /// <summary>
    /// These hold the revisions seen by the last Render. Refresh compares them with the live ones
    /// to decide whether to rebuild.
    /// </summary>
    private int revision = -1;
    private int adminRevision = -1;
    /// <summary>
    /// Render stores the trimmed search text here before calling AddEntry, which filters against
    /// it. AddEntry therefore only sees a current query when it is called from Render.
    /// </summary>
    private string query = string.Empty;

    internal BansPage(
        UiText text, PlayerBans bans, RoomAdmins admins, System.Action<string, bool> notify)
    {
        this.text = text;
        this.bans = bans;
        this.admins = admins;
        this.notify = notify;
        style.flexGrow = 1f;
        style.minHeight = 0f;
        VisualElement card = UiStyle.MakeCard();
        card.style.flexGrow = 1f;
        card.style.minHeight = 0f;
        Add(card);
        search = TextFields.MakeTextField(250, TextAnchor.MiddleLeft);
        search.style.maxWidth = Length.Percent(100f);
        search.textEdition.placeholder = text["playerSearch"];
        card.Add(search);
        search.style.marginBottom = 8f;
        rows = ListControls.MakeScrollView(false);
        card.Add(rows);
        // Any edit to the search text triggers a full rebuild with the new filter.
        search.RegisterValueChangedCallback(_ => Render());
        RegisterCallback<AttachToPanelEvent>(_ => Render());
    }

    internal void Refresh()
    {
        // The request is throttled: a request sent at 10.0 s blocks another until 13.0 s, however
        // often Refresh runs.
        if (RoomAdmins.CanAdminRequest && Time.unscaledTime >= nextRemoteRequest)
        {
            nextRemoteRequest = Time.unscaledTime + 3f;
            admins.SendBanList();
        }
        // While detached there is nothing to rebuild. The attach callback renders once the page
        // returns.
        if (panel is not null && (revision != bans.Revision ||
                                  adminRevision != admins.Revision ||
                                  canManage != bans.CanUnban(true)))
            Render();
    }

    private void Render()
    {
        rows.Clear();
        query = search.value?.Trim() ?? string.Empty;
        rows.Add(UiStyle.MakeHeading(text["banList"]));
        // The child count after the heading tells whether any ban row passed the filter. If none
        // did, whether the list is empty or the query matched nothing, the empty label is added.
        int count = rows.childCount;
        // Sorting by Forever puts false first, so room bans come before permanent bans, each group
        // ordered by player name.
        foreach ((string id, string player, bool forever) in bans.ReadBans().OrderBy(entry => entry.Forever)
                     .ThenBy(entry => entry.Player))
            AddEntry(player, id, forever ? text["banPermanent"] : text["banRoom"],
                text["banRemove"], text["banConfirmRemove"], bans.CanUnban(forever),
                () => bans.Unban(id, forever));
        if (rows.childCount == count)
            rows.Add(UiStyle.MakeLabel(text["banEmpty"], 12, UiStyle.Muted));
        if (admins.CanEditSaved)
        {
            Label heading = UiStyle.MakeHeading(text["adminSaved"]);
            heading.style.marginTop = 12f;
            rows.Add(heading);
            int sectionStart = rows.childCount;
            foreach (System.Collections.Generic.KeyValuePair<string, string> entry in
                     admins.Saved.OrderBy(entry => entry.Value))
                AddEntry(entry.Value, entry.Key, text["adminRole"], text["adminRevoke"],
                    text["adminConfirmRevoke"], true, () => admins.Revoke(entry.Key));
            if (rows.childCount == sectionStart)
                rows.Add(UiStyle.MakeLabel(text["adminEmpty"], 12, UiStyle.Muted));
        }
        revision = bans.Revision;
        adminRevision = admins.Revision;
        // Caching the permanent-unban permission lets Refresh rebuild when the permission changes,
        // even if neither revision moved.
        canManage = bans.CanUnban(true);
    }

    private void AddEntry(string player, string account, string scope, string caption,
        string confirm, bool enabled, System.Func<string> action)
    {
        string name = string.IsNullOrWhiteSpace(player) ? text["unnamed"] : player;
        // An empty query matches everything, because Contains with an empty string is true. Names
        // are compared with culture-aware case folding, and account ids ordinally ignoring case.
        if (!name.Contains(query, System.StringComparison.CurrentCultureIgnoreCase) &&
            !account.Contains(query, System.StringComparison.OrdinalIgnoreCase)) return;
        VisualElement row = UiStyle.MakeControlRow(rows, string.Empty, rows.childCount == 0);
        // Removes the row's first child, so the row holds only the identity block and the actions
        // added below.
        row[0].RemoveFromHierarchy();
        VisualElement identity = new() { style = { flexGrow = 1f, minWidth = 100f, flexShrink = 1f } };
        Label playerLabel = UiStyle.MakeLabel(name, 12);
        UiStyle.Truncate(playerLabel);
        playerLabel.tooltip = name;
        identity.Add(playerLabel);
        Label stateLabel = UiStyle.MakeLabel(scope + " · " + account, 11, UiStyle.Muted);
        UiStyle.Truncate(stateLabel);
        stateLabel.tooltip = stateLabel.text;
        identity.Add(stateLabel);
        row.Add(identity);
        VisualElement actions = UiStyle.MakeActionRow();
        row.Add(actions);
        Button unban = Buttons.MakeButton(caption, null, UiStyle.Surface, UiStyle.Accent);
        actions.Add(unban);
        UiStyle.SetControlEnabled(unban, enabled);
        unban.clicked += () => ConfirmationOverlay.Show(unban, confirm, () =>
        {
            // When RoomAdmins.Instance can send requests, the remote SendUnban result is used.
            // Permanence is taken from whether the row's scope text equals the permanent-ban
            // label. Otherwise the row's own action runs locally.
            string result = RoomAdmins.Instance is { CanRequest: true } admins
                ? admins.SendUnban(account, scope == text["banPermanent"])
                : action();
            // The result is a text key. It is shown localized and counts as success only for the
            // three keys listed.
            notify(text[result], result == "banRemoved" || result == "banOtherScopeRemains" ||
                                 result == "adminRequestSent");
            // Rebuilds at once, so a locally removed entry disappears without waiting for a
            // revision change.
            Render();
        }, name);
    }
}
