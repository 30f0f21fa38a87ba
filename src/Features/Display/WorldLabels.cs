/*
 * Draws floating name-and-detail labels over scene objects, plus a separate marker over the
 * delivery button, as a UI Toolkit overlay. Refresh is the per-frame entry point. It resets all
 * state when the LevelGenerator instance changes, and rereads candidates into targets at most
 * every 0.35 seconds, or at once on a scan press. It then projects each active target through the
 * main camera, keeps those that pass the Always or Scan rules, and sorts them for UpdateLabels.
 * UpdateLabels fills a pool of label elements that only grows and hides the unused ones. A scan
 * press captures the matching sources until the scan duration ends and sends valuables among them
 * to the game's discovery display.
 */
using HarmonyLib;
using RoomTools.Game;
using RoomTools.Localization;
using RoomTools.UI.Styling;
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;
using static RoomTools.Game.SceneItems;
using Category = RoomTools.Features.Display.LabelSettings.Category;
using Detail = RoomTools.Features.Display.LabelSettings.Detail;
using Kind = RoomTools.Features.Display.LabelSettings.Kind;
using Mode = RoomTools.Features.Display.LabelSettings.Mode;

namespace RoomTools.Features.Display;

// Floating scene labels plus hold-to-scan pings.
internal sealed class WorldLabels : VisualElement
{
    /// <summary>
    /// Reflection handle for ValuableObject's private "discovered" field, read by
    /// ShareScanDiscoveries. If this handle is null, the null-conditional read yields null and the
    /// item counts as undiscovered.
    /// </summary>
    private static readonly FieldInfo Discovered = AccessTools.Field(typeof(ValuableObject), "discovered");
    /// <summary>
    /// At most this many labels are drawn per frame; lower-ranked or farther targets past this
    /// count in the sorted list are dropped. It is also the pool's initial capacity.
    /// </summary>
    private const int LabelLimit = 36;
    /// <summary>
    /// Upper bound in pixels for text measurement and label width; widths are clamped to the range
    /// 32 to 230.
    /// </summary>
    private const float LabelWidth = 230f;
    /// <summary>
    /// One text line in pixels: a label is 16 tall with only a name, or 32 with a detail line, and
    /// the delivery marker is raised by one line.
    /// </summary>
    private const float LineHeight = 16f;

    /// <summary>
    /// Snapshot of one labellable object made by ReadTargets. Source is its identity for scan
    /// membership, the sort tie-break and detail lookups. Anchor plus Height set the world point of
    /// the label.
    /// </summary>
    private readonly struct Target
    {
        internal readonly Component Source;
        internal readonly Transform Anchor;
        internal readonly float Height;
        internal readonly Kind Kind;
        internal readonly string Name;
        internal readonly string Status;
        internal readonly EnemyHealth Health;
        internal readonly bool InTruck;
        internal readonly bool InCart;
        internal readonly PlayerLife Life;
        /// <summary>
        /// Set only for vehicles, from ReadStoredValue; FormatInfo prefers it over the item's own
        /// value.
        /// </summary>
        internal readonly int? StoredValue;

        internal Target(
            Component source, Transform anchor, float height, Kind kind, string name,
            string status = null, EnemyHealth enemyHealth = null, bool inTruck = false,
            bool inCart = false, PlayerLife life = PlayerLife.Unknown, int? storedValue = null)
        {
            Source = source;
            Anchor = anchor;
            Height = height;
            Kind = kind;
            Name = name;
            Status = status;
            Health = enemyHealth;
            InTruck = inTruck;
            InCart = inCart;
            Life = life;
            StoredValue = storedValue;
        }

        // Only grabbable objects carry a dead flag.
        internal bool Active => Source && Anchor && Anchor.gameObject.activeInHierarchy &&
                                Source is not PhysGrabObject { dead: true };
    }

    private readonly UiText text;
    private readonly LabelSettings settings;
    private readonly EnemyHealthSync enemyHealthSync;

    /// <summary>
    /// Reused buffer that ReadInto refills with scene item entries on every target read.
    /// </summary>
    private readonly List<Entry> items = [];
    /// <summary>
    /// Buffer refilled by RoundControls.ReadExtractionPoints; only the point and its state key are
    /// used here.
    /// </summary>
    private readonly List<(ExtractionPoint, string, bool, bool)> points = [];
    /// <summary>
    /// Rebuilt at most every 0.35 s, so it can hold objects destroyed since the read; Target.Active
    /// filters them out.
    /// </summary>
    private readonly List<Target> targets = [];
    // Cached display names; destroyed keys are pruned on every read.
    private readonly Dictionary<Component, string> names = [];
    /// <summary>
    /// Destroyed keys are gathered here first and removed afterwards, because a dictionary cannot
    /// be changed while its keys are being enumerated.
    /// </summary>
    private readonly List<Component> staleNames = [];
    /// <summary>
    /// Sources captured by the last scan press. A nonempty set is what counts as an active scan,
    /// and it is emptied when the scan expires or is disabled.
    /// </summary>
    private readonly HashSet<Component> scanned = [];
    /// <summary>
    /// Per valuable, the time before which another discovery for it is skipped.
    /// </summary>
    private readonly Dictionary<ValuableObject, float> discoveredAt = [];
    /// <summary>
    /// Per frame: target, HUD pixel position, distance, and whether the Always and Scan rules
    /// matched.
    /// </summary>
    private readonly List<(Target, Vector2, float, bool, bool)> visibleTargets = [];
    /// <summary>
    /// Pool indexed by draw slot; LabelAt only ever adds entries, and unused ones are hidden.
    /// </summary>
    private readonly List<(VisualElement Container, Label Name, Label Detail)> labels = new(LabelLimit);
    /// <summary>
    /// Scratch list of detail parts, joined into one line by FormatInfo.
    /// </summary>
    private readonly List<string> details = new(5);
    private readonly Label deliveryMarker;

    /// <summary>
    /// Unscaled time at which the current scan expires.
    /// </summary>
    private float scanUntil;
    /// <summary>
    /// Unscaled time of the next scheduled ReadTargets.
    /// </summary>
    private float refreshAt;
    // Guest retry cadence for finding the delivery button.
    private float findGuestButtonAt;
    /// <summary>
    /// Cached result of the last guest search, possibly null until the button is found.
    /// </summary>
    private PhysGrabObject guestDeliveryButton;
    /// <summary>
    /// Owner of the current state; when the detected instance differs, Refresh calls Reset.
    /// </summary>
    private LevelGenerator scene;

    /// <summary>
    /// The setting is scaled by 0.01, so a value of 50 lifts every label 0.5 units higher.
    /// </summary>
    private float HeightOffset => settings.HeightOffset.Value * 0.01f;

    internal WorldLabels(UiText text, LabelSettings settings, EnemyHealthSync enemyHealthSync)
    {
        this.text = text;
        this.settings = settings;
        this.enemyHealthSync = enemyHealthSync;

        // Ignoring pointer input lets clicks pass through the overlay to UI underneath.
        pickingMode = PickingMode.Ignore;
        style.position = Position.Absolute;
        style.overflow = Overflow.Hidden;
        // Filling the parent keeps this element in the same pixel space as parent.contentRect,
        // which Refresh uses for projection.
        this.StretchToParentSize();
        // Stays hidden until Refresh finds a usable camera.
        style.display = DisplayStyle.None;
        // A single marker element reused every frame; UpdateDeliveryMarker moves or hides it.
        deliveryMarker = UiStyle.MakeLabel(text["manualExtractionMarker"], 11, Color.white);
        deliveryMarker.pickingMode = PickingMode.Ignore;
        deliveryMarker.style.position = Position.Absolute;
        deliveryMarker.style.unityTextAlign = TextAnchor.MiddleCenter;
        deliveryMarker.style.textShadow = new TextShadow
        {
            offset = new Vector2(1f, 1f),
            blurRadius = 2f,
            color = Color.black
        };
        deliveryMarker.style.display = DisplayStyle.None;
        Add(deliveryMarker);
    }

    // Match a new scene so points, discoveries, and scan pings cannot leak across rounds.
    internal void Reset()
    {
        scene = null;
        // Zeroed timers make the next Refresh read targets immediately and treat any scan as
        // expired.
        scanUntil = refreshAt = 0f;
        findGuestButtonAt = 0f;
        guestDeliveryButton = null;
        scanned.Clear();
        discoveredAt.Clear();
        names.Clear();
        targets.Clear();
        visibleTargets.Clear();
        items.Clear();
        points.Clear();
        style.display = DisplayStyle.None;
    }

    // Always labels respect the toggle; scans use the held key independently.
    internal void Refresh(bool gameplay, bool scanPressed)
    {
        // Scene is null whenever SceneItems cannot be read, which resets everything and draws
        // nothing.
        LevelGenerator detectedScene = SceneItems.CanRead ? LevelGenerator.Instance : null;
        if (scene != detectedScene)
        {
            Reset();
            scene = detectedScene;
        }
        if (!scene) return;

        float now = Time.unscaledTime;
        // Expired or disabled scans are dropped first, so scanActive only reflects a live scan.
        if (!settings.Scan.Enabled.Value || scanUntil <= now) scanned.Clear();

        bool scanActive = scanned.Count > 0;
        // Looked up before the camera test so a delivery button alone keeps the overlay visible
        // when both label modes are idle.
        PhysGrabObject deliveryButton = gameplay ? FindDeliveryButton(now) : null;
        // A null panel means the element is not attached, so no camera is fetched.
        Camera camera = gameplay && (settings.Always.Enabled.Value
                || scanActive || scanPressed || deliveryButton)
            && panel != null
            ? SemiFunc.MainCamera()
            : null;
        if (camera == null || !camera.isActiveAndEnabled)
        {
            style.display = DisplayStyle.None;
            return;
        }
        // A press forces a fresh read so the scan sees current objects. Kinds enabled only for
        // scanning are read while a scan is running or pressed.
        if (scanPressed || now >= refreshAt)
        {
            refreshAt = now + 0.35f;
            ReadTargets(camera.transform.position, scanActive || scanPressed);
        }

        Vector3 eye = camera.transform.position;
        // Layers that block line of sight, both for labels without through-wall and for the
        // delivery marker.
        int walls = LayerMask.GetMask("Default", "StaticGrabObject", "PhysGrabObjectHinge");

        // Each press restarts the scan. Only sources matching the Scan rules at this moment join
        // the set, and objects that come into range later are not added until the next press.
        if (scanPressed)
        {
            scanned.Clear();
            scanUntil = now + settings.ScanDuration.Value;
            foreach (Target candidate in targets)
                if (candidate.Active && Matches(settings.Scan, candidate, eye, walls,
                    Vector3.Distance(eye, candidate.Anchor.position)))
                    scanned.Add(candidate.Source);

            scanActive = scanned.Count > 0;
            ShareScanDiscoveries(now);
        }

        // Labels are placed in the parent's content rect; if it has no area, drawing is skipped
        // and the display state is left unchanged.
        Rect hud = parent.contentRect;
        if (hud.width <= 0 || hud.height <= 0) return;
        // Render textures map the viewport to their full rect, not the UI panel.
        Rect cameraArea = camera.targetTexture ? new Rect(0, 0, 1, 1) : camera.rect;

        style.display = DisplayStyle.Flex;
        UpdateDeliveryMarker(deliveryButton, camera, cameraArea, hud, walls);

        visibleTargets.Clear();
        foreach (Target target in targets)
        {
            if (!target.Active) continue;

            Vector3 anchor = PositionOf(target);
            Vector3 viewport = camera.WorldToViewportPoint(anchor);
            // Rejects points behind or at the near plane and points on or outside the viewport
            // edges, since the bounds are exclusive.
            if (viewport.z <= camera.nearClipPlane || viewport.x <= 0 || viewport.x >= 1 || viewport.y <= 0
                || viewport.y >= 1)
                continue;

            // Distance is measured to the anchor itself, while the line-of-sight test in Matches
            // aims at the raised label point.
            float distance = Vector3.Distance(eye, target.Anchor.position);
            bool always = Matches(settings.Always, target, eye, walls, distance);
            // A scanned label needs both membership from the press and a current Scan match. An
            // item that leaves range or goes behind a wall disappears before the scan ends.
            bool scanned = scanActive && this.scanned.Contains(target.Source)
                && Matches(settings.Scan, target, eye, walls, distance);
            if (!always && !scanned) continue;

            // Maps the viewport into the camera's sub-rect, then into HUD pixels, flipping y
            // because viewport y grows upward. Example: (0.5, 0.25) with a full-rect camera on a
            // 1920x1080 HUD gives (960, 810).
            Vector2 normalized = Rect.NormalizedToPoint(cameraArea, new Vector2(viewport.x, viewport.y));
            Vector2 screen = new(normalized.x * hud.width, (1 - normalized.y) * hud.height);
            visibleTargets.Add((target, screen, distance, always, scanned));
        }
        // Stable priority-then-nearby ordering makes truncation deterministic and readable.
        visibleTargets.Sort((left, right) =>
        {
            // Higher rank comes first, so teammates precede the truck, which precedes everything
            // else. Ties go to the nearer target, then to instance ID for a total order.
            int result = KindPriority(right.Item1.Kind).CompareTo(KindPriority(left.Item1.Kind));
            if (result == 0) result = left.Item3.CompareTo(right.Item3);
            return result == 0 ? left.Item1.Source.GetInstanceID().CompareTo(right.Item1.Source.GetInstanceID()) : result;
        });

        UpdateLabels();
    }

    /// <summary>
    /// Sends each scanned valuable to the discovery display at most once per 10 seconds. With
    /// sharing on it calls Discover unless the reflected field already reads true; with sharing off
    /// it calls ValuableDiscover.instance.New directly.
    /// </summary>
    private void ShareScanDiscoveries(float now)
    {
        foreach (Component source in scanned)
        {
            PhysGrabObject item = source as PhysGrabObject;
            // The null check catches sources that are not grabbable objects; the Unity bool test
            // catches destroyed ones.
            if (item == null || !item || item.dead || !item.TryGetComponent(out ValuableObject value) || !value) continue;

            // Discovery is per item/scan, not per elapsed millisecond.
            if (discoveredAt.TryGetValue(value, out float discoveredUntil) && now < discoveredUntil) continue;

            // Example: a scan at 100 s reports the item, one at 105 s skips it, and one at 110 s
            // reports it again.
            discoveredAt[value] = now + 10f;
            if (settings.ScanShareDiscovery.Value)
            {
                if (ValuableDiscover.instance && !(Discovered?.GetValue(value) is bool discovered && discovered))
                    value.Discover(ValuableDiscoverGraphic.State.Discover);
            }
            else if (ValuableDiscover.instance)
                ValuableDiscover.instance.New(item, ValuableDiscoverGraphic.State.Discover, null);
        }
    }

    /// <summary>
    /// ManualExtraction's local button wins. Otherwise only a guest, meaning in a room with no
    /// HostRoom, searches cosmetic world objects. The search runs at most every 0.5 s and caches
    /// the result, including null, in between.
    /// </summary>
    private PhysGrabObject FindDeliveryButton(float now)
    {
        PhysGrabObject local = ManualExtraction.LocalButton;
        if (local != null && local) return local;
        if (RoomControls.CurrentRoom == null || RoomControls.HostRoom != null) return null;

        if (now >= findGuestButtonAt)
        {
            findGuestButtonAt = now + 0.5f;
            guestDeliveryButton = RoundDirector.instance?.cosmeticWorldObjects
                ?.FirstOrDefault(box => box && ManualExtraction.IsButton(box))
                ?.GetComponent<PhysGrabObject>();
        }
        return guestDeliveryButton;
    }

    private void UpdateDeliveryMarker(PhysGrabObject button, Camera camera, Rect cameraArea, Rect hud, int walls)
    {
        // Hidden first so every early return leaves the marker off.
        deliveryMarker.style.display = DisplayStyle.None;
        if (button == null || !button || button.dead || !button.isActiveAndEnabled) return;

        Vector3 origin = camera.transform.position;
        Vector3 position = button.transform.position + Vector3.up * 0.8f;
        // 64 is a squared distance, so the marker shows only within 8 units with a clear line of
        // sight.
        if ((position - origin).sqrMagnitude > 64f || Physics.Linecast(origin, position, walls, QueryTriggerInteraction.Ignore))
            return;
        Vector3 viewport = camera.WorldToViewportPoint(position);
        if (viewport.z <= camera.nearClipPlane || viewport.x <= 0 || viewport.x >= 1 || viewport.y <= 0 || viewport.y >= 1)
            return;

        Vector2 normalized = Rect.NormalizedToPoint(cameraArea, new Vector2(viewport.x, viewport.y));
        // Centre the fixed-width text above the point.
        deliveryMarker.style.width = 152f;
        // 76 is half the fixed 152 width, centring the text on the point; top is raised one line
        // above it.
        deliveryMarker.style.left = normalized.x * hud.width - 76f;
        deliveryMarker.style.top = (1 - normalized.y) * hud.height - LineHeight;
        deliveryMarker.style.display = DisplayStyle.Flex;
    }

    /// <summary>
    /// A target passes a mode when the mode includes its kind and it is within that kind's
    /// distance. It also must not be a hidden truck or cart item. Finally the category must allow
    /// through-wall, or a linecast to the label point must hit no wall layer. The linecast runs
    /// last, only after the cheaper tests pass.
    /// </summary>
    private bool Matches(LabelSettings.Mode mode, Target target, Vector3 eye, int walls, float distance)
    {
        // Categories are indexed by the integer value of Kind.
        Category category = mode.Categories[(int)target.Kind];
        return mode.Includes(target.Kind)
            && distance <= category.Distance.Value
            && (!mode.HideTruckItems.Value || !target.InTruck)
            && (!mode.HideCartItems.Value || !target.InCart)
            && (category.ThroughWalls.Value || !Physics.Linecast(eye, PositionOf(target), walls, QueryTriggerInteraction.Ignore));
    }

    private Vector3 PositionOf(Target target) => target.Anchor.position + Vector3.up * (target.Height + HeightOffset);

    /// <summary>
    /// Rebuilds targets in a fixed order: truck, teammates, items, enemies, extraction points. A
    /// kind is read only if Always includes it, or if Scan includes it while scanning.
    /// </summary>
    private void ReadTargets(Vector3 eye, bool scanning)
    {
        targets.Clear();

        bool Includes(Kind kind) => settings.Always.Includes(kind) || (scanning && settings.Scan.Includes(kind));

        // Use the truck safety point, not its testing-trigger child.
        TruckSafetySpawnPoint truck = TruckSafetySpawnPoint.instance;
        if (Includes(Kind.Truck) && truck && truck.isActiveAndEnabled)
        {
            // Label sits 2 units above the safety point.
            targets.Add(new Target(truck, truck.transform, 2.0f, Kind.Truck, text["roomTruck"]));
        }

        if (Includes(Kind.Teammate))
        {
            PlayerAvatar localPlayer = SemiFunc.PlayerAvatarLocal();
            foreach (PlayerAvatar player in SemiFunc.PlayerGetAll())
            {
                if (!player || player == localPlayer) continue;
                PlayerLife life = PlayerRoster.GetLife(player);
                if (life == PlayerLife.Unknown) continue;

                // A player who is not alive is labelled at their death head when one exists. A
                // living player is labelled at the head attach point, and anyone else at the
                // avatar root, lifted 1.81 units.
                PlayerDeathHead head = life == PlayerLife.Alive ? null : PlayerRoster.GetDeathHead(player);
                PlayerAvatarVisuals visuals = player.playerAvatarVisuals;
                Transform attachment = visuals && life == PlayerLife.Alive ? visuals.attachPointTopHeadMiddle : null;
                Transform anchor = head ? head.transform : attachment ? attachment : player.transform;
                float height = head ? 0.5f : attachment ? 0.36f : 1.81f;
                string name = SemiFunc.PlayerGetName(player);
                // Standing and Spectating teammates get the down status text, and UpdateLabels
                // also tints them with the danger colour.
                targets.Add(new Target(player, anchor, height, Kind.Teammate,
                    string.IsNullOrWhiteSpace(name) ? text["unnamed"] : name,
                    life is PlayerLife.Dying or PlayerLife.Dead ? text["labelsDown"] : null,
                    inTruck: false, inCart: false, life: life));
            }
        }

        if (Includes(Kind.Equipment) || Includes(Kind.Valuable) || Includes(Kind.Vehicle) || Includes(Kind.Cosmetics))
        {
            bool allComplete = RoundControls.AllPointsCompleted;
            // Computed once for all items, so IsInTruck runs only when some active mode hides
            // truck items.
            bool hideTruck = (settings.Always.Enabled.Value && settings.Always.HideTruckItems.Value)
                             || (scanning && settings.Scan.HideTruckItems.Value);
            // Cart contents are read only when a mode hides cart items; a null set counts every
            // item as outside a cart.
            HashSet<PhysGrabObject> shoppingCart = (settings.Always.Enabled.Value && settings.Always.HideCartItems.Value)
                                                   || (scanning && settings.Scan.HideCartItems.Value)
                ? ReadCartContents()
                : null;

            ReadInto(items);
            foreach (Entry entry in items)
            {
                // Any SceneItems category not listed here counts as a valuable.
                Kind kind = entry.Category switch
                {
                    SceneItems.Kind.Equipment => Kind.Equipment,
                    SceneItems.Kind.Vehicle => Kind.Vehicle,
                    SceneItems.Kind.CosmeticBox => Kind.Cosmetics,
                    _ => Kind.Valuable
                };
                // Once all extraction points are complete, equipment and cosmetic boxes are no
                // longer labelled.
                if (allComplete && kind is Kind.Equipment or Kind.Cosmetics) continue;

                PhysGrabObject item = entry.Object;
                if (!Includes(kind) || !item || item.dead) continue;

                Category always = settings.Always.Categories[(int)kind];
                Category scan = settings.Scan.Categories[(int)kind];
                // Read range is the larger distance of the modes that apply, since one that does
                // not apply adds 0, plus 5 units of slack. The list is kept for 0.35 s while the
                // player moves. Example: Always 20 and Scan 40 while scanning give 45, compared as
                // 2025 squared.
                float range = Mathf.Max(settings.Always.Includes(kind) ? always.Distance.Value : 0,
                    scanning && settings.Scan.Includes(kind) ? scan.Distance.Value : 0) + 5;
                if ((item.transform.position - eye).sqrMagnitude > range * range) continue;

                // Names are built once per object and kept until the object is destroyed.
                if (!names.TryGetValue(item, out string name)) names[item] = name = text.SceneItemName(entry);
                // Place status over the mesh top so large equipment does not cover its own ping.
                Bounds? moveBounds = MoveBounds(item);
                // The label goes 0.16 above the top of the move bounds, relative to the item
                // origin, so a top 1.2 above gives 1.36. It is never below 0.25, and 0.35 when
                // there are no bounds.
                float height = moveBounds is { } bounds ? Mathf.Max(0.25f, bounds.max.y - item.transform.position.y + 0.16f) : 0.35f;
                bool inTruck = hideTruck && IsInTruck(item);
                // Vehicles never count as being in a cart.
                bool cartEncloses = kind != Kind.Vehicle && (shoppingCart?.Contains(item) ?? false);
                int? storedValue = kind == Kind.Vehicle ? ReadStoredValue(item) : null;
                targets.Add(new Target(item, item.transform, height, kind, name, inTruck: inTruck, inCart: cartEncloses,
                    storedValue: storedValue));
            }
        }

        if (Includes(Kind.Enemy) && EnemyDirector.instance)
        {
            foreach (EnemyParent enemy in EnemyDirector.instance.enemiesSpawned)
            {
                if (!EnemyHealthSync.IsSpawned(enemy)) continue;
                Enemy component = enemy.GetComponentInChildren<Enemy>();
                if (!component) continue;

                if (!names.TryGetValue(enemy, out string name))
                    names[enemy] = name = text.EnemyName(enemy, enemy.gameObject.name);
                Transform anchor = component.CenterTransform ? component.CenterTransform : component.transform;
                // Health may stay null, in which case FormatInfo shows no health for this enemy.
                component.TryGetComponent(out EnemyHealth health);
                targets.Add(new Target(enemy, anchor, 1.0f, Kind.Enemy, name, enemyHealth: health));
            }
        }

        if (Includes(Kind.Extraction))
        {
            RoundControls.ReadExtractionPoints(points);

            for (int i = 0; i < points.Count; i++)
            {
                (ExtractionPoint point, string stateKey, _, _) = points[i];
                if (!point || !point.isActiveAndEnabled) continue;
                // Points are numbered from 1 by list position, and the state key selects the
                // status text.
                targets.Add(new Target(point, point.transform, 1.8f, Kind.Extraction, text.Format("extractionPointNumber", i + 1),
                    text[stateKey]));
            }
        }

        // Drop cached names of destroyed objects.
        foreach (Component source in names.Keys)
            if (!source) staleNames.Add(source);

        // Pruning runs after every read, so names cannot keep entries for destroyed objects.
        foreach (Component stale in staleNames)
            names.Remove(stale);
        staleNames.Clear();
    }

    /// <summary>
    /// Walks the top-ranked targets backwards, so the best one takes the last slot used and, as a
    /// later child, draws above the rest.
    /// </summary>
    private void UpdateLabels()
    {
        static float TextWidth(Label label, string caption) => label.MeasureTextSize(caption, LabelWidth, MeasureMode.AtMost,
            0, MeasureMode.Undefined).x;

        int used = 0;
        for (int i = Mathf.Min(LabelLimit, visibleTargets.Count) - 1; i >= 0; i--)
        {
            (Target target, Vector2 screen, float distance, bool always, bool scanning) = visibleTargets[i];
            string detail = FormatInfo(target, distance, always, scanning);
            (VisualElement container, Label nameLabel, Label detailLabel) = LabelAt(used);
            bool hasDetail = detail.Length > 0;
            // Width is the wider line plus 8 padding, clamped. Example: a 60-pixel name and a
            // 140-pixel detail give 148.
            float width = Mathf.Clamp(Mathf.Max(TextWidth(nameLabel, target.Name),
                hasDetail ? TextWidth(detailLabel, detail) : 0) + 8, 32, LabelWidth);
            float height = hasDetail ? LineHeight * 2 : LineHeight;
            // Text is assigned only when it differs from what the label already holds.
            if (nameLabel.text != target.Name) nameLabel.text = target.Name;
            if (detailLabel.text != detail) detailLabel.text = detail;
            // The Scan tint wins whenever the target was scanned, even if Always also matched.
            Mode mode = scanning ? settings.Scan : settings.Always;
            Color color = target.Kind == Kind.Teammate && target.Life is PlayerLife.Dying or PlayerLife.Dead
                ? UiStyle.Danger
                : mode.Categories[(int)target.Kind].Tint;
            nameLabel.style.color = detailLabel.style.color = color;
            detailLabel.style.display = hasDetail ? DisplayStyle.Flex : DisplayStyle.None;
            container.style.width = width;
            // Centred horizontally on the point, with the label's bottom edge at the point.
            container.style.left = screen.x - width * 0.5f;
            container.style.top = screen.y - height;
            container.style.display = DisplayStyle.Flex;
            used++;
        }

        // Slots beyond this frame's count stay in the pool but are hidden.
        for (int i = used; i < labels.Count; i++) labels[i].Container.style.display = DisplayStyle.None;
    }

    private (VisualElement Container, Label Name, Label Detail) LabelAt(int index)
    {
        if (index < labels.Count) return labels[index];

        // A fixed pool avoids visual allocation while labels move between frames.
        VisualElement container = new() { pickingMode = PickingMode.Ignore };
        container.style.position = Position.Absolute;

        // Builds one fixed-height, centred, shadowed, truncating line and appends it to the
        // container.
        Label AddLine(int fontSize)
        {
            Label line = UiStyle.MakeLabel(string.Empty, fontSize, Color.white);
            line.style.height = LineHeight;
            line.style.marginTop = line.style.marginBottom = line.style.marginLeft = line.style.marginRight = 0;
            line.style.unityTextAlign = TextAnchor.MiddleCenter;
            line.style.textShadow = new TextShadow { offset = new Vector2(1f, 1f), blurRadius = 2f, color = Color.black };
            UiStyle.Truncate(line);
            container.Add(line);
            return line;
        }

        Add(container);
        (VisualElement, Label, Label) item = (container, AddLine(12), AddLine(11));
        labels.Add(item);
        return item;
    }

    /// <summary>
    /// Builds the detail line in the fixed order status, health, value, battery, distance. Each
    /// part appears if any matching mode shows it, joined with " · ". An empty result hides the
    /// detail line.
    /// </summary>
    private string FormatInfo(Target target, float distance, bool always, bool scanning)
    {
        details.Clear();
        Category continuous = settings.Always.Categories[(int)target.Kind];
        Category scan = settings.Scan.Categories[(int)target.Kind];
        bool Shows(Detail field) => (always && continuous.Shows(field)) || (scanning && scan.Shows(field));

        if (Shows(Detail.Status) && target.Status is { } completion) details.Add(completion);

        if (Shows(Detail.Health))
        {
            // Teammates read health through PlayerRoster and enemies through EnemyHealthSync. If
            // neither yields a pair, health is left out.
            if ((object)target.Source is PlayerAvatar player && PlayerRoster.TryReadHealth(player) is (int health, int maximum))
                details.Add(text.Format("labelsHealthValue", health, maximum));
            else if (target.Health is { } enemyHealth && enemyHealthSync.Read(enemyHealth) is (int current, int limit))
                details.Add(text.Format("labelsHealthValue", current, limit));
        }

        if (Shows(Detail.Value))
        {
            // A vehicle's stored value takes precedence over reading the item's value.
            if (target.StoredValue is int stored) details.Add($"${SemiFunc.DollarGetString(stored)}");
            else if (target.Source is PhysGrabObject item && SceneItems.ReadValue(item) is int value)
                details.Add($"${SemiFunc.DollarGetString(value)}");
        }

        if (Shows(Detail.Battery) && target.Source is PhysGrabObject battery && battery.TryGetComponent(out ItemBattery charge))
            details.Add(text.Format("labelsBatteryValue", Mathf.RoundToInt(charge.batteryLife)));

        // Distance is rounded to whole units.
        if (Shows(Detail.Distance)) details.Add(text.Format("sceneItemDistance", Mathf.RoundToInt(distance)));

        return string.Join(" · ", details);
    }

    // Small integer rank keeps hot-path pattern matching allocation-free.
    internal static int KindPriority(Kind kind) => kind switch
    {
        Kind.Teammate => 2,
        Kind.Truck => 1,
        _ => 0
    };
}
