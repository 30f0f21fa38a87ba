/*
 * Shows two searchable lists side by side: the room's bans and the saved admins, each row carrying
 * a remove button behind a confirmation. Refresh is meant to be called repeatedly; it throttles
 * the remote ban-list request and rebuilds rows only when a store's revision or the unban
 * permission has changed since the last Render. Render clears and rebuilds both lists from
 * scratch, and every confirmed removal triggers another Render.
 */
using System;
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
  private readonly ScrollView banRows;
  private readonly ScrollView adminRows;
  private readonly Action<string, bool> notify;
  /// <summary>
  /// Both revisions start at -1, marking that nothing has been rendered yet.
  /// </summary>
  private int revision = -1;
  private int adminRevision = -1;
  private bool canManage;
  /// <summary>
  /// Unscaled time before which no new ban-list request is sent.
  /// </summary>
  private float nextRemoteRequest;

  internal BansPage(UiText text, PlayerBans bans, RoomAdmins admins, Action<string, bool> notify)
  {
    this.text = text;
    this.bans = bans;
    this.admins = admins;
    this.notify = notify;
    style.flexGrow = 1;
    style.minHeight = 0;
    ActionToolbar toolbar = new();
    search = TextFields.MakeTextField(280, TextAnchor.MiddleLeft);
    search.style.maxWidth = Length.Percent(100);
    search.textEdition.placeholder = text["playerSearch"];
    toolbar.AddControl(search);
    Add(toolbar);
    SplitWorkspace split = new();
    Add(split);
    SectionCard banCard = new(text["banList"]);
    SectionCard adminCard = new(text["adminSaved"]);
    banCard.style.marginBottom = adminCard.style.marginBottom = 0;
    banCard.FillBody();
    adminCard.FillBody();
    split.ListPane.Add(banCard);
    split.DetailPane.Add(adminCard);
    banRows = ListControls.MakeScrollView(false);
    adminRows = ListControls.MakeScrollView(false);
    banCard.AddContent(banRows);
    adminCard.AddContent(adminRows);
    search.RegisterValueChangedCallback(_ => Render());
    RegisterCallback<AttachToPanelEvent>(_ => Render());
  }

  internal void Refresh()
  {
    if (RoomAdmins.CanAdminRequest && Time.unscaledTime >= nextRemoteRequest)
    {
      // The request goes out at most once every 3 seconds, even while the page is detached,
      // because this runs before the panel check.
      nextRemoteRequest = Time.unscaledTime + 3f;
      admins.SendBanList();
    }
    if (panel == null) return;
    // Besides the two revisions, a change in whether permanent bans may be removed also forces a
    // rebuild, so the buttons' enabled state stays current.
    if (revision != bans.Revision || adminRevision != admins.Revision || canManage != bans.CanUnban(true))
      Render();
  }

  private void Render()
  {
    banRows.Clear();
    adminRows.Clear();
    string query = search.value?.Trim() ?? string.Empty;
    int visible = 0;
    // Ordering by the Permanent flag puts room bans (false) before permanent bans (true), then
    // sorts each group by player name.
    var roomRows = bans.ReadBans().OrderBy(entry => entry.Permanent).ThenBy(entry => entry.Name).ToArray();
    foreach (var ban in roomRows)
    {
      if (AddEntry(banRows, ban.Name, ban.Account,
        text[ban.Permanent ? "banPermanent" : "banRoom"], text["banRemove"], text["banConfirmRemove"],
        bans.CanUnban(ban.Permanent), () => bans.Unban(ban.Account, ban.Permanent), ban.Permanent, query)) visible++;
    }
    // The empty label appears when no ban passed the search, not only when the list is empty.
    if (visible == 0) banRows.Add(UiStyle.MakeLabel(text["banEmpty"], 12, UiStyle.Muted));
    int adminVisible = 0;
    // The admin list stays empty, showing only the adminEmpty label, unless saved admins may be
    // edited.
    if (admins.CanEditSaved)
    {
      var rows = admins.Saved.OrderBy(entry => entry.Value).ToArray();
      foreach (var entry in rows)
      {
        if (AddEntry(adminRows, entry.Value, entry.Key, text["adminRole"], text["adminRevoke"],
          text["adminConfirmRevoke"], true, () => admins.Revoke(entry.Key), false, query)) adminVisible++;
      }
    }
    if (adminVisible == 0) adminRows.Add(UiStyle.MakeLabel(text["adminEmpty"], 12, UiStyle.Muted));
    revision = bans.Revision;
    adminRevision = admins.Revision;
    canManage = bans.CanUnban(true);
  }

  private bool AddEntry(VisualElement parent, string player,
    string account, string scope, string caption, string confirm, bool enabled,
    Func<string> action, bool permanent, string query)
  {
    string name = string.IsNullOrWhiteSpace(player) ? text["unnamed"] : player;
    // A row matches when either the shown name or the account id contains the query; an empty
    // query matches every row. Names compare ignoring case under the current culture, account ids
    // ignoring case ordinally.
    if (!name.Contains(query, StringComparison.CurrentCultureIgnoreCase)
      && !account.Contains(query, StringComparison.OrdinalIgnoreCase)) return false;
    VisualElement row = UiStyle.MakeActionRow();
    row.style.flexWrap = Wrap.NoWrap;
    row.style.minHeight = 48;
    row.style.flexShrink = 0;
    row.style.paddingTop = row.style.paddingBottom = 5;
    row.style.borderBottomWidth = 1;
    row.style.borderBottomColor = UiStyle.Divider;
    VisualElement identity = new();
    identity.style.flexGrow = 1;
    identity.style.minWidth = 0;
    Label playerLabel = UiStyle.MakeLabel(name, 12, UiStyle.Ink);
    UiStyle.Truncate(playerLabel);
    playerLabel.tooltip = name;
    identity.Add(playerLabel);
    // The second line joins the scope text and the account id, for example "room · id".
    Label accountLabel = UiStyle.MakeLabel(scope + " · " + account, 11, UiStyle.Muted);
    UiStyle.Truncate(accountLabel);
    accountLabel.tooltip = accountLabel.text;
    identity.Add(accountLabel);
    row.Add(identity);
    var remove = Buttons.MakeButton(caption, null, UiStyle.Surface, UiStyle.Accent);
    remove.style.flexShrink = 0;
    row.Add(remove);
    parent.Add(row);
    remove.SetControlEnabled(enabled);
    // The action runs only after the overlay confirms, and the row rebuilds the lists afterwards.
    remove.clicked += () => ConfirmationOverlay.Show(remove, confirm, () =>
    {
      RoomAdmins instance = RoomAdmins.Instance;
      // While a RoomAdmins instance can send requests, the confirmed click always calls SendUnban
      // with this row's account and permanent flag instead of the row's own action.
      string result = instance != null && instance.CanRequest
        ? instance.SendUnban(account, permanent)
        : action();
      // The returned string is both the text key shown and the success flag: only banRemoved,
      // banOtherScopeRemains and adminRequestSent count as success.
      notify(text[result], result is "banRemoved" or "banOtherScopeRemains" or "adminRequestSent");
      Render();
    }, name, true);
    return true;
  }
}
