/*
 * Draws a full-screen overlay of name tags above world objects: the truck, teammates, equipment,
 * valuables, vehicles, enemies and extraction points, plus a marker over a delivery button.
 * Refresh drives everything. It resets when the level instance changes, rebuilds the target list
 * at most every 0.35 seconds or on a scan press, and filters each target per frame through the
 * always-on and scan modes of LabelSettings. It then projects the survivors into HUD coordinates,
 * ranks them, and writes them into a reused pool of at most 36 label elements. Targets, the
 * scanned set and a display-name cache persist between calls and are cleared by Reset.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using RoomTools.Features.Players;
using RoomTools.Game;
using RoomTools.Localization;
using UnityEngine;
using UnityEngine.UIElements;
using RoomTools.UI.Styling;

namespace RoomTools.Features.Display;

internal sealed class WorldLabels : VisualElement
{
    /// <summary>
    /// Caps the label pool; only the first 36 ranked visible targets get a label each frame.
    /// </summary>
    private const int LabelLimit = 36;
    private const float LabelWidth = 230f;
    private const float LineHeight = 16f;

    private readonly UiText text;
    private readonly LabelSettings settings;
    private readonly List<SceneItems.Entry> items = new();
    private readonly List<(ExtractionPoint Point, string Key, bool Door, bool Elevator)> points = new();
    private readonly List<Target> targets = new();
    /// <summary>
    /// Caches resolved display names per source component so text lookups are not repeated on every
    /// reread; entries for destroyed components are purged at the end of ReadTargets.
    /// </summary>
    private readonly Dictionary<Component, string> names = new();
    private readonly List<Component> staleNames = new();
    /// <summary>
    /// Holds the sources that matched the scan rules at the moment of the last scan press. It is
    /// emptied once scanUntil passes or scanning is disabled.
    /// </summary>
    private readonly HashSet<Component> scanned = new();
    private readonly EnemyHealthSync enemyHealthSync;
    private readonly List<(Target Target, Vector2 Position, float Distance, bool Always, bool Scan)> visibleTargets = new();
    private readonly List<(VisualElement Container, Label Name, Label Info)> labels = new(LabelLimit);
    private readonly List<string> details = new(5);
    private readonly Label deliveryMarker;
    /// <summary>
    /// Expiry of the current scan, in unscaled seconds.
    /// </summary>
    private float scanUntil;
    private LevelGenerator scene;
    private float refreshAt;
    private float findGuestButtonAt;
    private PhysGrabObject guestDeliveryButton;
    /// <summary>
    /// The setting is in hundredths of a world unit; a value of 25 raises every label by 0.25.
    /// </summary>
    private float HeightOffset => this.settings.HeightOffset.Value * 0.01f;

    internal WorldLabels(UiText text, LabelSettings settings, EnemyHealthSync enemyHealthSync)
    {
        this.text = text;
        this.settings = settings;
        this.enemyHealthSync = enemyHealthSync;
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.overflow = Overflow.Hidden;
        this.StretchToParentSize();
        style.display = DisplayStyle.None;
        deliveryMarker = UiStyle.MakeLabel(this.text["manualExtractionMarker"], 11, Color.white);
        deliveryMarker.pickingMode = PickingMode.Ignore;
        deliveryMarker.style.position = Position.Absolute;
        deliveryMarker.style.unityTextAlign = TextAnchor.MiddleCenter;
        deliveryMarker.style.textShadow = new StyleTextShadow(new TextShadow
        {
            offset = new Vector2(1f, 1f),
            blurRadius = 2f,
            color = Color.black
        });
        deliveryMarker.style.display = DisplayStyle.None;
        Add(deliveryMarker);
    }

    /// <summary>
    /// Drops all scene-derived state and hides the whole overlay; the pooled label elements
    /// themselves are kept for reuse.
    /// </summary>
    internal void Reset()
    {
        scene = null;
        scanUntil = refreshAt = 0f;
        findGuestButtonAt = 0f;
        guestDeliveryButton = null;
        scanned.Clear(); names.Clear();
        targets.Clear();
        visibleTargets.Clear();
        items.Clear(); points.Clear();
        style.display = DisplayStyle.None;
    }

    internal void Refresh(bool gameplay, bool scanPressed)
    {
        // A level change is detected by comparing the current LevelGenerator instance, so stale
        // targets from the previous level are never drawn.
        var current = SceneItems.CanRead ? LevelGenerator.Instance : null;
        if (scene != current)
        {
            Reset();
            scene = current;
        }
        if (!scene)
            return;
        var now = Time.unscaledTime;
        // Lets an expired or disabled scan lapse before deciding whether scan labels are active
        // this frame.
        if (!settings.Scan.Enabled.Value || scanUntil <= now)
            scanned.Clear();
        var active = scanned.Count > 0;
        var deliveryButton = gameplay ? FindDeliveryButton(now) : null;
        // The camera is fetched only when something could be drawn: always-on mode, a running
        // scan, a fresh scan press or a delivery button. Otherwise the overlay hides below.
        var camera = gameplay && (settings.Always.Enabled.Value || active || scanPressed || deliveryButton)
            && panel != null ? SemiFunc.MainCamera() : null;
        if (!camera || !camera.isActiveAndEnabled)
        {
            style.display = DisplayStyle.None;
            return;
        }
        // Rereads are throttled to every 0.35 seconds, but a scan press forces one so the scan
        // sees current objects. The scanning flag also pulls in kinds that only scan mode
        // includes.
        if (scanPressed || now >= refreshAt)
        {
            refreshAt = now + 0.35f;
            ReadTargets(camera.transform.position, active || scanPressed);
        }
        var eye = camera.transform.position;
        var walls = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");
        // A scan snapshots which targets qualify now. Each frame those targets must still pass the
        // scan rules again in the loop below.
        if (scanPressed)
        {
            scanned.Clear();
            scanUntil = now + settings.ScanDuration.Value;
            foreach (var target in targets)
                if (target.Active && Matches(settings.Scan, target, eye, walls, Vector3.Distance(eye, target.Anchor.position)))
                    scanned.Add(target.Source);
            active = scanned.Count > 0;
        }
        // With an unsized parent the projection would be meaningless, so the frame is skipped and
        // the previous display state is left as is.
        var hud = parent.contentRect;
        if (hud.width <= 0f || hud.height <= 0f)
            return;
        // A camera rendering into a texture is treated as covering the whole viewport rather than
        // using its sub-rect.
        var cameraArea = camera.targetTexture ? new Rect(0f, 0f, 1f, 1f) : camera.rect;
        style.display = DisplayStyle.Flex;
        UpdateDeliveryMarker(deliveryButton, camera, cameraArea, hud, walls);
        visibleTargets.Clear();
        foreach (var target in targets)
        {
            if (!target.Active)
                continue;
            var position = PositionOf(target);
            var screen = camera.WorldToViewportPoint(position);
            // Drops targets behind the near plane or outside the viewport; the strict comparisons
            // also exclude points exactly on the edge.
            if (screen.z <= camera.nearClipPlane || screen.x <= 0f || screen.x >= 1f || screen.y <= 0f || screen.y >= 1f)
                continue;
            var distance = Vector3.Distance(eye, target.Anchor.position);
            var always = Matches(settings.Always, target, eye, walls, distance);
            var scan = active && scanned.Contains(target.Source) && Matches(settings.Scan, target, eye, walls, distance);
            if (!always && !scan)
                continue;
            var normal = Rect.NormalizedToPoint(cameraArea, new Vector2(screen.x, screen.y));
            // The Y axis is flipped because viewport origin is bottom-left while UI origin is
            // top-left. For example, viewport (0.5, 0.25) on a 1920×1080 HUD becomes (960, 810).
            visibleTargets.Add((target, new Vector2(normal.x * hud.width, (1f - normal.y) * hud.height), distance, always, scan));
        }
        // Ranks by kind priority (higher first), then nearest first, then instance ID so equal
        // entries keep a stable order across frames.
        visibleTargets.Sort((left, right) =>
        {
            var kind = KindPriority(right.Target.Kind).CompareTo(KindPriority(left.Target.Kind));
            if (kind != 0)
                return kind;
            var nearness = left.Distance.CompareTo(right.Distance);
            return nearness != 0 ? nearness : left.Target.Source.GetInstanceID().CompareTo(right.Target.Source.GetInstanceID());
        });
        UpdateLabels();
    }

    /// <summary>
    /// Teammates outrank the truck, which outranks every other kind.
    /// </summary>
    internal static int KindPriority(LabelSettings.Kind kind) =>
        kind switch
        {
            LabelSettings.Kind.Teammate => 2,
            LabelSettings.Kind.Truck => 1,
            _ => 0,
        };

    /// <summary>
    /// Prefers the local manual-extraction button, checked both for a null reference and for a
    /// destroyed Unity object. Otherwise, only while in a room without a host room, it searches the
    /// round's cosmetic world objects. That search is limited to every 0.5 seconds, and the cached
    /// result is returned between searches.
    /// </summary>
    private PhysGrabObject FindDeliveryButton(float now)
    {
        var local = ManualExtraction.LocalButton;
        if (local != null && local)
            return local;
        if (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null)
            return null;
        if (now >= findGuestButtonAt)
        {
            findGuestButtonAt = now + 0.5f;
            guestDeliveryButton = (RoundDirector.instance?.cosmeticWorldObjects?
                .FirstOrDefault(box => box && ManualExtraction.IsButton(box)))?.GetComponent<PhysGrabObject>();
        }
        return guestDeliveryButton;
    }

    /// <summary>
    /// Hides the marker first, then shows it only for a live button within 8 units whose point 0.8
    /// above it has a clear line of sight and falls inside the viewport. The 152-wide label is
    /// centred by shifting left 76 and sits one line height above the projected point.
    /// </summary>
    private void UpdateDeliveryMarker(
        PhysGrabObject button,
        Camera camera,
        Rect cameraArea,
        Rect hud,
        int walls)
    {
        deliveryMarker.style.display = DisplayStyle.None;
        if (!button || button.dead || !button.isActiveAndEnabled)
            return;
        var eye = camera.transform.position;
        var point = button.transform.position + Vector3.up * 0.8f;
        if ((point - eye).sqrMagnitude > 8f * 8f || Physics.Linecast(eye, point, walls, QueryTriggerInteraction.Ignore))
            return;
        var screen = camera.WorldToViewportPoint(point);
        if (screen.z <= camera.nearClipPlane || screen.x <= 0f || screen.x >= 1f || screen.y <= 0f || screen.y >= 1f)
            return;
        var normal = Rect.NormalizedToPoint(cameraArea, new Vector2(screen.x, screen.y));
        deliveryMarker.style.width = 152f;
        deliveryMarker.style.left = normal.x * hud.width - 76f;
        deliveryMarker.style.top = (1f - normal.y) * hud.height - LineHeight;
        deliveryMarker.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// A target qualifies for a mode when the mode includes its kind, it is within that category's
    /// distance, and truck or cart hiding does not exclude it. It must also either be allowed
    /// through walls or have a clear line from the eye to the label position. Distance is measured
    /// to the anchor, but the wall test is cast to the raised label point.
    /// </summary>
    private bool Matches(LabelSettings.Mode mode, Target target, Vector3 eye, int walls, float distance)
    {
        if (!mode.Includes(target.Kind))
            return false;
        var category = mode.Categories[(int)target.Kind];
        return distance <= category.Distance.Value
            && (!mode.HideTruckItems.Value || !target.InTruck)
            && (!mode.HideCartItems.Value || !target.InCart)
            && (category.ThroughWalls.Value
                || !Physics.Linecast(eye, PositionOf(target), walls, QueryTriggerInteraction.Ignore));
    }

    private Vector3 PositionOf(Target target) => target.Anchor.position + Vector3.up * (target.Height + HeightOffset);

    /// <summary>
    /// Rebuilds the target list from the scene, adding only kinds that either mode wants; scan-only
    /// kinds are included just while scanning.
    /// </summary>
    private void ReadTargets(Vector3 eye, bool scanning)
    {
        targets.Clear();
        var truck = TruckSafetySpawnPoint.instance;
        if (Wants(LabelSettings.Kind.Truck) && truck && truck.isActiveAndEnabled)
            targets.Add(new(truck, truck.transform, 2f, LabelSettings.Kind.Truck, text["roomTruck"]));
        if (Wants(LabelSettings.Kind.Teammate))
        {
            var local = SemiFunc.PlayerAvatarLocal();
            foreach (var player in SemiFunc.PlayerGetAll())
            {
                if (!player || player == local)
                    continue;
                var state = PlayerRoster.GetLife(player);
                if (state == PlayerLife.Despawned)
                    continue;
                // Anchors are tried in order: the death head for non-alive players (height 0.5),
                // the top-of-head attach point for alive players (0.36), else the player root
                // (1.81).
                var head = state != PlayerLife.Alive ? PlayerRoster.GetDeathHead(player) : null;
                var visuals = player.playerAvatarVisuals;
                var attach = visuals && state == PlayerLife.Alive ? visuals.attachPointTopHeadMiddle : null;
                var anchor = head ? head.transform : attach ? attach : player.transform;
                var height = head ? 0.5f : attach ? 0.36f : 1.81f;
                var name = SemiFunc.PlayerGetName(player);
                targets.Add(new(player, anchor, height, LabelSettings.Kind.Teammate,
                    string.IsNullOrWhiteSpace(name) ? text["unnamed"] : name,
                    state is PlayerLife.Downed or PlayerLife.DownedRevived ? text["labelsDown"] : null));
            }
        }
        if (Wants(LabelSettings.Kind.Equipment) || Wants(LabelSettings.Kind.Valuable) || Wants(LabelSettings.Kind.Vehicle))
        {
            // Truck membership and cart contents are computed only if some active mode hides them,
            // avoiding those queries otherwise.
            var hideTruck = settings.Always.Enabled.Value && settings.Always.HideTruckItems.Value
                || scanning && settings.Scan.HideTruckItems.Value;
            var cart = settings.Always.Enabled.Value && settings.Always.HideCartItems.Value
                || scanning && settings.Scan.HideCartItems.Value
                    ? SceneItems.ReadCartContents() : null;
            SceneItems.ReadInto(items);
            foreach (var entry in items)
            {
                var kind = entry.Category switch
                {
                    SceneItems.Kind.Equipment => LabelSettings.Kind.Equipment,
                    SceneItems.Kind.Vehicle => LabelSettings.Kind.Vehicle,
                    _ => LabelSettings.Kind.Valuable,
                };
                var instance = entry.Object;
                if (!Wants(kind) || !instance || instance.dead)
                    continue;
                var always = settings.Always.Categories[(int)kind];
                var scan = settings.Scan.Categories[(int)kind];
                // The cutoff is the larger configured distance plus a 5-unit margin. With always
                // at 20 and scan at 40 while scanning it is 45, compared squared against the
                // item's distance. Matches still applies the exact limit each frame.
                var maximumDistance = Mathf.Max(
                    settings.Always.Includes(kind) ? always.Distance.Value : 0,
                    scanning && settings.Scan.Includes(kind) ? scan.Distance.Value : 0) + 5;
                if ((instance.transform.position - eye).sqrMagnitude > maximumDistance * maximumDistance)
                    continue;
                if (!names.TryGetValue(instance, out var name))
                    names[instance] = name = text.SceneItemName(entry);
                var bounds = SceneItems.MoveBounds(instance);
                // The label sits 0.16 above the top of the item's movement bounds, measured from
                // its pivot, with a minimum of 0.25. Bounds topping at 1.2 over a pivot at 0.8
                // give 0.56; items without bounds use 0.35.
                var height = bounds is { } box
                    ? Mathf.Max(0.25f, box.max.y - instance.transform.position.y + 0.16f)
                    : 0.35f;
                var inTruck = hideTruck && SceneItems.IsInTruck(instance);
                // Vehicles are never marked as being in the cart.
                var inCart = kind != LabelSettings.Kind.Vehicle && (cart?.Contains(instance) ?? false);
                targets.Add(new(instance, instance.transform, height, kind, name, null, null, inTruck, inCart));
            }
        }
        if (Wants(LabelSettings.Kind.Enemy) && EnemyDirector.instance)
            foreach (var enemy in EnemyDirector.instance.enemiesSpawned)
            {
                if (!EnemyHealthSync.IsSpawned(enemy))
                    continue;
                var gameplay = enemy.GetComponentInChildren<Enemy>();
                if (!gameplay)
                    continue;
                if (!names.TryGetValue(enemy, out var name))
                    names[enemy] = name = text.EnemyName(enemy, enemy.gameObject.name);
                // Enemies are anchored at their centre transform when one exists; health is
                // attached only if an EnemyHealth component is found.
                var anchor = gameplay.CenterTransform ? gameplay.CenterTransform : gameplay.transform;
                gameplay.TryGetComponent(out EnemyHealth health);
                targets.Add(new(enemy, anchor, 1f, LabelSettings.Kind.Enemy, name, null, health));
            }
        if (Wants(LabelSettings.Kind.Extraction))
        {
            RoundControls.ReadExtractionPoints(points);
            // Numbers come from the position in the list plus one, so an inactive point that is
            // skipped still uses up its number.
            for (var i = 0; i < points.Count; i++)
            {
                var (point, key, door, elevator) = points[i];
                if (!point || !point.isActiveAndEnabled)
                    continue;
                targets.Add(new(point, point.transform, 1.8f, LabelSettings.Kind.Extraction,
                    text.Format("extractionPointNumber", i + 1), text[key]));
            }
        }
        // Destroyed components compare equal to null under Unity's equality. They are collected
        // first because the dictionary cannot be changed while it is being enumerated.
        foreach (var source in names.Keys)
            if (source == null)
                staleNames.Add(source);
        foreach (var source in staleNames)
            names.Remove(source);
        staleNames.Clear();

        bool Wants(LabelSettings.Kind kind) => settings.Always.Includes(kind) || scanning && settings.Scan.Includes(kind);
    }

    /// <summary>
    /// Fills pool slots from the lowest-ranked visible target up to the highest, so the top-ranked
    /// target lands in the highest used slot. That slot was added to the hierarchy later and draws
    /// over the others.
    /// </summary>
    private void UpdateLabels()
    {
        float TextWidth(Label label, string caption) => label.MeasureTextSize(caption, LabelWidth,
            MeasureMode.AtMost, 0f, MeasureMode.Undefined).x;
        var shown = 0;
        for (var i = Mathf.Min(LabelLimit, visibleTargets.Count) - 1; i >= 0; i--)
        {
            var (target, screen, rawDistance, always, scan) = visibleTargets[i];
            var info = FormatInfo(target, rawDistance, always, scan);
            var (container, name, details) = LabelAt(shown);
            var hasInfo = info.Length > 0;
            // Width fits the wider of the two lines plus 8 padding, clamped between 32 and
            // LabelWidth.
            var width = Mathf.Clamp(Mathf.Max(TextWidth(name, target.Name),
                hasInfo ? TextWidth(details, info) : 0f) + 8f, 32f, LabelWidth);
            // Top is set so the bottom of the label rests on the projected point: one line of 16
            // without details, two lines of 32 with them.
            var height = hasInfo ? 32f : LineHeight;
            // Texts are assigned only when they change, avoiding needless text updates on
            // unchanged labels.
            if (name.text != target.Name)
                name.text = target.Name;
            if (details.text != info)
                details.text = info;
            // The scan tint wins when the target qualified through scan mode.
            var tint = (scan ? settings.Scan : settings.Always).Categories[(int)target.Kind].Tint;
            name.style.color = details.style.color = tint;
            details.style.display = hasInfo ? DisplayStyle.Flex : DisplayStyle.None;
            container.style.width = width;
            container.style.left = screen.x - width * 0.5f;
            container.style.top = screen.y - height;
            container.style.display = DisplayStyle.Flex;
            shown++;
        }
        // Slots beyond this frame's count are hidden rather than removed so they can be reused.
        for (var i = shown; i < labels.Count; i++)
            labels[i].Container.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Creates slots lazily; callers ask for indexes in order, so a new slot is always appended at
    /// the end of the pool.
    /// </summary>
    private (VisualElement Container, Label Name, Label Details) LabelAt(int index)
    {
        if (index < labels.Count)
            return labels[index];
        var container = new VisualElement { pickingMode = PickingMode.Ignore };
        Label AddLine(int fontSize)
        {
            var line = UiStyle.MakeLabel(string.Empty, fontSize, Color.white);
            line.style.height = LineHeight;
            line.style.marginTop = line.style.marginBottom = line.style.marginLeft = line.style.marginRight = 0f;
            line.style.unityTextAlign = TextAnchor.MiddleCenter;
            line.style.textShadow = new StyleTextShadow(new TextShadow
            {
                offset = new Vector2(1f, 1f),
                blurRadius = 2f,
                color = Color.black
            });
            // Each line has a fixed 16-unit height, no margins, centred text and a black drop
            // shadow to match the delivery marker.
            UiStyle.Truncate(line);
            container.Add(line);
            return line;
        }
        container.style.position = Position.Absolute;
        Add(container);
        var result = (container, AddLine(12), AddLine(11));
        labels.Add(result);
        return result;
    }

    /// <summary>
    /// A detail appears if it is enabled for the target's kind in whichever mode the target
    /// qualified under. Details are joined in the order status, health, value, battery, distance;
    /// an empty result hides the second line.
    /// </summary>
    private string FormatInfo(Target target, float distance, bool always, bool scanning)
    {
        details.Clear();
        var continuous = settings.Always.Categories[(int)target.Kind];
        var scan = settings.Scan.Categories[(int)target.Kind];
        bool Shown(LabelSettings.Detail field) => always && continuous.Shows(field) || scanning && scan.Shows(field);
        if (Shown(LabelSettings.Detail.Status) && target.Status is { } status)
            details.Add(status);
        if (Shown(LabelSettings.Detail.Health))
        {
            // Player health is read through the roster; other targets fall back to the enemy
            // health captured at reread, read through the sync helper.
            if (target.Source is PlayerAvatar player &&
                PlayerRoster.TryReadHealth(player) is { } playerHealth)
                details.Add(text.Format("labelsHealthValue", playerHealth.Item1, playerHealth.Item2));
            else if (target.Health is not null && enemyHealthSync.Read(target.Health) is { } enemyHealth)
                details.Add(text.Format("labelsHealthValue", enemyHealth.Item1, enemyHealth.Item2));
        }
        if (Shown(LabelSettings.Detail.Value) && target.Source is PhysGrabObject item &&
            SceneItems.ReadValue(item) is { } value)
            details.Add("$" + SemiFunc.DollarGetString(value));
        if (Shown(LabelSettings.Detail.Battery) && target.Source is PhysGrabObject battery &&
            battery.TryGetComponent(out ItemBattery itemBattery))
            details.Add(text.Format("labelsBatteryValue", Mathf.RoundToInt(itemBattery.batteryLife)));
        if (Shown(LabelSettings.Detail.Distance))
            details.Add(text.Format("sceneItemDistance", Mathf.RoundToInt(distance)));
        return string.Join(" · ", details);
    }

    /// <summary>
    /// Immutable snapshot taken at reread time. Active rechecks liveness every frame, because
    /// targets can be destroyed, deactivated or marked dead during the up to 0.35 seconds between
    /// rereads.
    /// </summary>
    private readonly struct Target(
        Component source, Transform anchor, float height, LabelSettings.Kind kind,
        string name, string status = null, EnemyHealth enemyHealth = null,
        bool inTruck = false, bool inCart = false)
    {
        internal readonly Component Source = source;
        internal readonly Transform Anchor = anchor;
        internal readonly float Height = height;
        internal readonly LabelSettings.Kind Kind = kind;
        internal readonly string Name = name;
        internal readonly string Status = status;
        internal readonly EnemyHealth Health = enemyHealth;
        internal readonly bool InTruck = inTruck;
        internal readonly bool InCart = inCart;
        internal bool Active => Source && Anchor && Anchor.gameObject.activeInHierarchy
            && !(Source is PhysGrabObject item && item.dead);
    }
}
