/*
 * Shows a floating table of room players, either as loading diagnostics while a load can be shown
 * or as the plain player list when expanded, with each row's role, stage, stall time, distance,
 * ping and a kick button. Refresh picks one of three sources: the loading roster, the room's
 * active players, or the local avatar alone. It sizes the list through SetHeight, then fills one
 * cached Row per actor number through UpdateRow, and finally drops rows that were not placed this
 * pass. Rows are moved within the scroll view rather than rebuilt, so pending kick confirmations
 * are dismissed whenever a row changes player, entry or interactivity. Hide hides the panel and
 * clears its rows but leaves it attached to the tree.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using Photon.Realtime;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Controls;
using RoomTools.UI.Styling;
using UnityEngine;
using UnityEngine.UIElements;

namespace RoomTools.Features.Rooms;

internal sealed class LoadingPanel:VisualElement
{
    /// <summary>
    /// Rows shrink below this height so up to MaxVisibleRows fit within MaxListHeight: 20 rows get
    /// 740/20=37px each, while 10 rows get min(46,74)=46px.
    /// </summary>
    private const int DefaultRowHeight=46;
    private const int MaxVisibleRows=20;
    private const int MaxListHeight=740;
    /// <summary>
    /// Fixed column widths in pixels; the name and stage columns instead pass width 0 to SizeColumn
    /// and share the remaining space.
    /// </summary>
    private const int RoleWidth=88,DistanceWidth=52,PingWidth=54,KickWidth=60,RowInset=14;

    /// <summary>
    /// The cells are built in the same order and with the same widths as the captions added by
    /// AddHeader, which keeps each header over its column.
    /// </summary>
    private sealed class Row
    {
        internal readonly VisualElement Root=new();
        internal readonly Label Name,Identity,Stage,Time,Distance,Ping;
        internal readonly Button Kick;
        /// <summary>
        /// Player is null only for the single local row shown without a room; UpdateRow compares
        /// these two fields with the new values to detect a row reused for another guest.
        /// </summary>
        internal Player? Player;
        internal LoadingStatus.Entry? Entry;

        internal Row(LoadingPanel panel)
        {
            ListControls.StyleListRow(Root);
            Root.style.paddingTop=Root.style.paddingBottom=1;
            Root.style.flexDirection=FlexDirection.Row;
            Root.style.alignItems=Align.Center;
            Root.style.paddingLeft=Root.style.paddingRight=RowInset;

            Name=UiStyle.MakeLabel(string.Empty,12,UiStyle.Ink);
            UiStyle.Truncate(Name);SizeColumn(Name,0);Root.Add(Name);

            VisualElement identityCell=new();SizeColumn(identityCell,RoleWidth);
            Identity=UiStyle.MakeStatusBadge();identityCell.Add(Identity);Root.Add(identityCell);

            VisualElement stageCell=new();SizeColumn(stageCell,0);
            Stage=UiStyle.MakeStatusBadge();stageCell.Add(Stage);
            Time=UiStyle.MakeLabel(string.Empty,11,UiStyle.Muted);UiStyle.Truncate(Time);Time.style.marginLeft=5;stageCell.Add(Time);
            Root.Add(stageCell);

            Distance=MakeReadout(string.Empty,DistanceWidth);Ping=MakeReadout(string.Empty,PingWidth);
            Root.Add(Distance);Root.Add(Ping);

            // The callback captures the row rather than a player, so AskKick reads whichever
            // player the row holds at click time.
            Kick=Buttons.MakeButton(panel.text["loadKick"],()=>panel.AskKick(this),UiStyle.DangerBackground,UiStyle.Danger);
            SizeColumn(Kick,KickWidth);Kick.style.marginRight=0;Kick.style.height=24;
            Kick.style.paddingLeft=Kick.style.paddingRight=4;Kick.style.fontSize=11;
            Root.Add(Kick);
        }
    }

    private readonly UiText text;
    private readonly LoadingStatus loading;
    private readonly ConfigEntry<KeyboardShortcut> shortcut;
    private readonly Label title,count;
    private readonly VisualElement track,fill,columns;
    private readonly ScrollView list;
    /// <summary>
    /// Keyed by actor number, with 0 for the row that has no player.
    /// </summary>
    private readonly Dictionary<int,Row> rows=[];
    /// <summary>
    /// Keys are collected here and removed after the loop, because the dictionary cannot be changed
    /// while it is enumerated.
    /// </summary>
    private readonly List<int> removed=[];
    private readonly List<Player> members=[];
    /// <summary>
    /// The room and loading mode last shown; a change in either forces Hide, so the next pass
    /// starts with fresh rows.
    /// </summary>
    private Room? displayedRoom;
    private bool displayedLoading;
    /// <summary>
    /// The number of rows the current pass places; at the end of Refresh, rows at or past this
    /// index are removed.
    /// </summary>
    private int memberCount;
    private int rowHeight;

    internal bool Visible=>style.display==DisplayStyle.Flex;
    internal bool Interactive{get;private set;}

    internal LoadingPanel(UiText text,LoadingStatus loading,ConfigEntry<KeyboardShortcut> shortcut)
    {
        this.text=text;this.loading=loading;this.shortcut=shortcut;
        style.position=Position.Absolute;style.top=style.right=18;style.width=518;
        style.maxWidth=Length.Percent(92);style.backgroundColor=UiStyle.Surface;style.overflow=Overflow.Hidden;
        UiStyle.Round(this,10);UiStyle.Outline(this);

        VisualElement header=new();
        header.style.paddingLeft=header.style.paddingRight=14;header.style.paddingTop=10;header.style.paddingBottom=9;
        header.style.borderBottomWidth=1;header.style.borderBottomColor=UiStyle.Divider;header.style.backgroundColor=UiStyle.Surface;
        Add(header);
        VisualElement titleRow=UiStyle.MakeActionRow();titleRow.style.flexWrap=Wrap.NoWrap;header.Add(titleRow);
        title=UiStyle.MakeLabel(string.Empty,15,UiStyle.Ink);title.style.flexGrow=1;titleRow.Add(title);
        count=UiStyle.MakeLabel(string.Empty,12,UiStyle.Positive);count.style.flexShrink=0;titleRow.Add(count);
        track=new VisualElement{style={height=4,marginTop=7,backgroundColor=UiStyle.Divider,overflow=Overflow.Hidden}};
        UiStyle.Round(track,2);header.Add(track);
        fill=new VisualElement{style={height=Length.Percent(100),backgroundColor=UiStyle.Accent}};
        track.Add(fill);

        columns=UiStyle.MakeActionRow();
        columns.style.flexWrap=Wrap.NoWrap;
        columns.style.paddingLeft=columns.style.paddingRight=RowInset;
        columns.style.borderBottomWidth=1;columns.style.borderBottomColor=UiStyle.Divider;
        ListControls.StyleTableHeader(columns);
        AddHeader(text["guest"],0);AddHeader(text["loadRole"],RoleWidth);
        AddHeader(text["labelsStatus"],0);AddHeader(text["loadDistance"],DistanceWidth);
        AddHeader(text["loadPing"],PingWidth);AddHeader(text["loadKick"],KickWidth).style.marginRight=0;
        Add(columns);
        list=ListControls.MakeScrollView(false);
        list.style.flexGrow=list.style.flexShrink=0;
        // Reserve columns first, then cap the scroll viewport. A larger adaptive row height would otherwise
        // grow the flex-basis-0 viewport past the 740px cap and displace the vertical scroller.
        list.contentViewport.parent.style.flexBasis=0;
        list.contentContainer.style.flexShrink=0;
        // The header's right padding grows by the gap between the list's width and the viewport's
        // right edge, which is the width of a visible vertical scroller, so header captions stay
        // aligned with row cells.
        list.contentViewport.RegisterCallback<GeometryChangedEvent>(evt=>columns.style.paddingRight=RowInset+Mathf.Max(0,list.layout.width-evt.newRect.xMax));
        Add(list);
        // The panel starts hidden; Visible reads this display value.
        style.display=DisplayStyle.None;
    }

    private Label AddHeader(string caption,int width)
    {
        Label label=ListControls.MakeTableHeaderLabel(caption);SizeColumn(label,width);columns.Add(label);return label;
    }

    internal void Refresh(Room? room,LateJoining lateJoining,bool expanded,bool allowInput,bool refreshRoster)
    {
        bool loadingActive=loading.CanShow;
        if(!loadingActive&&!expanded){Hide();return;}
        bool hostActive=RoomControls.HostRoom!=null;
        // A live player-list panel may stay beside the search, but a startup-only panel closes with the search.
        bool nextInteractive=allowInput&&(!loadingActive||hostActive);
        // Skips all work when the room, mode and interactivity are unchanged, unless refreshRoster
        // asks for row contents to be redrawn.
        if(Visible&&!refreshRoster&&displayedRoom==room&&displayedLoading==loadingActive&&Interactive==nextInteractive)return;
        if(displayedRoom!=room||displayedLoading!=loadingActive)Hide();
        displayedRoom=room;displayedLoading=loadingActive;
        style.display=DisplayStyle.Flex;Interactive=nextInteractive;
        list.SetEnabled(allowInput);
        if(!Interactive)
        {
            ConfirmationOverlay.Dismiss(this);
            // Blurring a focused child keeps keyboard input from reaching a panel that can no
            // longer act.
            if(focusController?.focusedElement is VisualElement focused&&Contains(focused))focused.Blur();
        }
        title.text=loadingActive?text["loadingDiagnostics"]:text["loadRoomPlayers"];
        bool hasHostProgress=hostActive||loading.HasHostProgress;
        track.style.display=loadingActive&&hasHostProgress?DisplayStyle.Flex:DisplayStyle.None;
        if(loadingActive)
        {
            int expected=loading.Roster.Count;SetHeight(expected);
            // Without a confirmed host snapshot, these are only what this client has received so far.
            count.text=hasHostProgress?text.Format("loadProgress",loading.ReadyCount,expected):text.Format("loadObserved",expected);
            // The bar width is the ready share of the roster: 3 of 4 ready gives 75%.
            if(hasHostProgress)fill.style.width=Length.Percent(100f*loading.ReadyCount/expected);
            for(int index=0;index<expected;index++)
            {
                LoadingStatus.Entry entry=loading.Roster[index];
                // Ready entries pass null seconds, so they show as not waiting; unready entries
                // pass their elapsed seconds.
                UpdateRow(index,entry.Player,entry.Player.NickName,entry.StageKey,entry.Ready?null:entry.Seconds,entry);
            }
        }
        else if(room!=null)
        {
            members.Clear();
            // Inactive players are left out, and ties in identity order fall back to actor number,
            // so the order stays stable between passes.
            foreach(Player player in room.Players.Values)if(!player.IsInactive)members.Add(player);
            members.Sort((first,second)=>
            {
                int compared=LoadingStatus.CompareIdentity(first,second);
                return compared==0?first.ActorNumber.CompareTo(second.ActorNumber):compared;
            });
            SetHeight(members.Count);
            count.text=text.Format("count",members.Count);
            for(int index=0;index<members.Count;index++)
            {
                Player player=members[index];
                // LateJoining progress is network-only; lobby joins have no entry.
                var progress=lateJoining.Progress.Find(candidate=>candidate.Item1==player);
                UpdateRow(index,player,player.NickName,progress.Item2??"loadConnected",progress.Item1==null?null:progress.Item3);
            }
        }
        else
        {
            // Without a room, a single row with no player shows the local avatar's name; UpdateRow
            // treats a null player as both local and host.
            PlayerAvatar? local=SemiFunc.PlayerAvatarLocal();
            string name=local?SemiFunc.PlayerGetName(local):"";
            SetHeight(1);
            count.text=text.Format("count",1);
            UpdateRow(0,null,name,"loadConnected",null);
        }
        // Each updated row is inserted at its own index, which pushes rows left over from earlier
        // passes to positions at or beyond memberCount, where they are removed here.
        foreach(var pair in rows)
        {
            int index=list.IndexOf(pair.Value.Root);
            if(index<0||index>=memberCount)
            {
                pair.Value.Root.RemoveFromHierarchy();
                removed.Add(pair.Key);
            }
        }
        foreach(int actor in removed)rows.Remove(actor);
        removed.Clear();
    }

    private void SetHeight(int count)
    {
        // When the list shrinks from scrolling back to 20 rows or fewer, resetting the offset
        // keeps rows from staying scrolled out of view.
        if(memberCount>MaxVisibleRows&&count<=MaxVisibleRows)list.scrollOffset=Vector2.zero;
        memberCount=count;
        int visible=Mathf.Min(count,MaxVisibleRows);
        // An empty list still gets the default row height, which avoids dividing by zero.
        rowHeight=visible==0?DefaultRowHeight:Mathf.Min(DefaultRowHeight,MaxListHeight/visible);
        list.style.height=visible*rowHeight;
        // The scroller appears only when there are more rows than fit, for example at 21 rows or
        // more.
        list.verticalScrollerVisibility=count>MaxVisibleRows?ScrollerVisibility.Auto:ScrollerVisibility.Hidden;
    }

    private void UpdateRow(int index,Player? player,string name,string stage,int? seconds,LoadingStatus.Entry? entry=null)
    {
        // Rows without a player share key 0.
        int actor=player?.ActorNumber??0;
        if(!rows.TryGetValue(actor,out Row? row))
        {
            row=new(this);
            rows.Add(actor,row);
        }
        row.Root.style.height=rowHeight;
        // A row is moved only when its position differs, so rows that stay in place are not
        // detached and re-added.
        if(list.IndexOf(row.Root)!=index){row.Root.RemoveFromHierarchy();list.Insert(index,row.Root);}
        // Reused virtual rows must cancel a confirmation that belongs to another guest or screen state.
        if(row.Player!=player||row.Entry!=entry)ConfirmationOverlay.Dismiss(row.Kick);
        row.Player=player;row.Entry=entry;

        // A null player stands for the local client without a room, so the row counts as both
        // local and host.
        bool isLocal=player?.IsLocal??true;
        bool isHost=player?.IsMasterClient??true;
        row.Name.text=string.IsNullOrWhiteSpace(name)?text[isLocal?"loadYou":"unnamed"]:name;
        row.Name.tooltip=row.Name.text;
        row.Identity.text=isHost?isLocal?text["loadLocalHost"]:text["host"]:isLocal?text["loadYou"]:text["loadTeammate"];
        row.Identity.style.color=isHost||isLocal?UiStyle.Accent:UiStyle.Muted;
        row.Identity.style.backgroundColor=isHost||isLocal?UiStyle.AccentBackground:UiStyle.WindowBackground;

        bool waiting=seconds.HasValue;
        // Treat >= 20s as a stall only when the confirmed host roster has this identity;
        // joiners' Photon snapshots remain observations, not kick authority.
        bool stalled=stage!="midRunAwaitRejoin"&&seconds>=20&&(entry!=null&&RoomControls.HostRoom==null?loading.HasHostProgress:true);
        // The unconfirmed-kick label replaces the stage text only while the row is still waiting.
        bool awaitingKick=waiting&&entry?.KickStatus=="loadKickUnconfirmed";
        row.Stage.text=awaitingKick?text["loadKickUnconfirmed"]:text[stage];
        row.Stage.tooltip=row.Stage.text;
        row.Stage.style.color=awaitingKick||stalled?UiStyle.Danger:waiting?UiStyle.Muted:UiStyle.Positive;
        row.Stage.style.backgroundColor=awaitingKick||stalled?UiStyle.DangerBackground:waiting?UiStyle.WindowBackground:UiStyle.AccentBackground;
        row.Time.text=stalled?text.Format("loadWaitLong",seconds??0):"";
        row.Time.style.color=UiStyle.Danger;row.Time.style.display=stalled?DisplayStyle.Flex:DisplayStyle.None;

        var (meters,milliseconds)=PlayerRoster.ReadDistanceAndPing(player);
        // A missing reading shows a dash instead of a number.
        row.Distance.text=meters is float value?text.Format("sceneItemDistance",Mathf.RoundToInt(value)):"—";
        row.Ping.text=milliseconds is int latency?text.Format("playerMilliseconds",latency):"—";

        bool pending=player!=null&&loading.IsKickPending(player);
        bool canKick=Interactive&&!pending&&player!=null&&PlayerRoster.CanKick(player)
            &&(!displayedLoading||entry?.Ready==false);
        // A confirmation left open on a row that can no longer kick is closed, so it cannot fire
        // later.
        if(!canKick)ConfirmationOverlay.Dismiss(row.Kick);
        row.Kick.text=text[pending?"loadKickPending":"loadKick"];
        row.Kick.style.backgroundColor=canKick?UiStyle.DangerBackground:UiStyle.WindowBackground;
        row.Kick.style.color=canKick?UiStyle.Danger:UiStyle.Muted;
        UiStyle.SetControlEnabled(row.Kick,canKick);
    }

    internal void Hide()
    {
        // Clearing rows here means the next Refresh builds every Row anew.
        if(!Visible)return;
        Interactive=false;
        ConfirmationOverlay.Dismiss(this);
        list.Clear();rows.Clear();list.scrollOffset=Vector2.zero;
        // Keep the UIElements tree attached; detaching this VisualElement recreates all title UIText entries.
        style.display=DisplayStyle.None;
    }

    private static Label MakeReadout(string caption,int width)
    {
        Label label=UiStyle.MakeLabel(caption,11,UiStyle.Muted);SizeColumn(label,width);
        label.style.unityTextAlign=TextAnchor.MiddleLeft;UiStyle.Truncate(label);return label;
    }
    /// <summary>
    /// Headers and row cells share this sizing: width 0 lets a column grow into leftover space and
    /// shrink to nothing, while any other width is fixed and never shrinks.
    /// </summary>
    private static void SizeColumn(VisualElement column,int width)
    {
        column.style.marginRight=8;
        if(width==0)
        {
            column.style.flexBasis=0;column.style.flexGrow=1;column.style.minWidth=0;
        }
        else
        {
            column.style.width=width;column.style.flexShrink=0;
        }
    }
    /// <summary>
    /// Room, player and entry are captured when the prompt opens; the confirm callback checks again
    /// that the panel is interactive, that the window has focus and that the row still holds the
    /// same player, and it marks the button as pending only when TryKick succeeds.
    /// </summary>
    private void AskKick(Row row)
    {
        // Fullscreen/window swaps can leave a previous hover in the UI Toolkit tree. Require this panel's
        // confirmation at the moment the Kick control is actually clicked.
        if(!Interactive||!Application.isFocused||!row.Kick.enabledInHierarchy||displayedRoom is not Room room
           ||row.Player is not Player player)return;
        LoadingStatus.Entry? entry=row.Entry;
        ConfirmationOverlay.Show(row.Kick,text["confirmKick"],() => {
            if(!Interactive||!Application.isFocused||row.Player!=player
               ||!loading.TryKick(room,player,entry,Time.unscaledTime))return;
            row.Kick.text=text["loadKickPending"];
            row.Kick.style.backgroundColor=UiStyle.WindowBackground;row.Kick.style.color=UiStyle.Muted;
            UiStyle.SetControlEnabled(row.Kick,false);
        },text.Format("kickPrompt",$"{row.Name.text} · #{player.ActorNumber}"),false);
    }

    /// <summary>
    /// Returns false when the window is unfocused or no main key is set; an Alt main key is met by
    /// either Alt key, and every modifier must also be held down.
    /// </summary>
    internal bool ShortcutHeld()
    {
        KeyboardShortcut value=shortcut.Value;
        if(!Application.isFocused||value.MainKey==KeyCode.None)return false;
        var input=UnityInput.Current;
        if(!(value.MainKey is KeyCode.RightAlt or KeyCode.LeftAlt
            ?input.GetKey(KeyCode.LeftAlt)||input.GetKey(KeyCode.RightAlt):input.GetKey(value.MainKey)))return false;
        foreach(KeyCode modifier in value.Modifiers)if(!input.GetKey(modifier))return false;
        return true;
    }
}
