// Stand-in for UI Toolkit's runtime panels (UnityEngine.UIElements.UIDocument, PanelSettings, IPanel,
// RuntimePanelUtils): one panel per PanelSettings holds the roots of the enabled documents that
// use it. After each frame's LateUpdate the panel sends the pressed keys to the focused element,
// runs the scheduled items of its elements, lays the tree out and sends GeometryChangedEvent where
// a layout moved, then calls generateVisualContent where a repaint is due. Nothing is drawn.
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// A document's root joins the panel of its PanelSettings only while the document is enabled
    /// and has settings. For ConstantPixelSize and ConstantPhysicalSize the scale factor here is
    /// the settings' scale alone, whereas Unity also scales ConstantPhysicalSize by the screen's
    /// DPI against a reference DPI.
    /// </summary>
    public enum PanelScaleMode { ConstantPixelSize, ConstantPhysicalSize, ScaleWithScreenSize }

    public enum PanelScreenMatchMode { MatchWidthOrHeight, Shrink, Expand }

    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
    }

    public class ThemeStyleSheet : ScriptableObject { }

    public class PanelSettings : ScriptableObject
    {
        public ThemeStyleSheet themeStyleSheet { get; set; }
        public float sortingOrder { get; set; }
        public PanelScaleMode scaleMode { get; set; } = PanelScaleMode.ConstantPhysicalSize;
        public float scale { get; set; } = 1f;
        public Vector2Int referenceResolution { get; set; } = new Vector2Int(1200, 800);
        public PanelScreenMatchMode screenMatchMode { get; set; }
        public float match { get; set; }
    }

    /// <summary>Puts its root element on the panel of its PanelSettings while it is enabled.</summary>
    public class UIDocument : MonoBehaviour
    {
        private PanelSettings settings;
        private VisualElement root;

        public PanelSettings panelSettings
        {
            get => settings;
            set
            {
                if (settings == value) return;
                settings = value;
                if (!isActiveAndEnabled) return;
                Detach();
                Attach();
            }
        }

        /// <summary>
        /// The root is made on first read, even before any enable, and keeps its children across
        /// disable and enable; Unity instead rebuilds a document's root from its visual tree asset
        /// each time the document is enabled.
        /// </summary>
        public VisualElement rootVisualElement => root ??= new VisualElement { name = gameObject.name, fillsParent = true };

        private void OnEnable() => Attach();

        private void OnDisable() => Detach();

        private void Attach()
        {
            if (settings) Panel.For(settings).visualTree.Add(rootVisualElement);
        }

        private void Detach() => root?.RemoveFromHierarchy();
    }

    public static class RuntimePanelUtils
    {
        /// <summary>A screen position (pixels, origin top left) in the panel's own units.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition) =>
            panel is Panel runtime ? screenPosition / runtime.ScaleFactor : screenPosition;
    }

    internal sealed class Panel : IPanel
    {
        private static readonly List<Panel> All = new List<Panel>();
        private static bool hooked;

        /// <summary>The screen that panels fill, in pixels.</summary>
        internal static Vector2 ScreenSize => new Vector2(Screen.width, Screen.height);

        private readonly PanelSettings settings;
        private readonly Dictionary<int, VisualElement> captures = new Dictionary<int, VisualElement>();
        private readonly List<ElementScheduler> schedulers = new List<ElementScheduler>();
        internal bool layoutDirty = true;
        private Vector2 laidOutSize;

        private Panel(PanelSettings settings)
        {
            this.settings = settings;
            visualTree = new VisualElement { name = settings.name + " root" };
            visualTree.elementPanel = this;
        }

        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        internal static Panel For(PanelSettings settings)
        {
            Panel panel = All.FirstOrDefault(p => p.settings == settings);
            if (panel != null) return panel;
            if (!hooked)
            {
                hooked = true;
                StandInPlayer.AfterLateUpdate += UpdateAll;
                StandInPlayer.ResetHooks += () => { All.Clear(); EventDispatch.Reset(); };
            }
            panel = new Panel(settings);
            All.Add(panel);
            return panel;
        }

        private static void UpdateAll()
        {
            foreach (Panel panel in All.ToArray())
            {
                if (!panel.settings) All.Remove(panel);
                else panel.Update();
            }
        }

        /// <summary>Panel units per screen pixel, from the settings' scale mode and scale.</summary>
        internal float ScaleFactor
        {
            get
            {
                float factor = 1f;
                Vector2Int reference = settings.referenceResolution;
                if (settings.scaleMode == PanelScaleMode.ScaleWithScreenSize && reference.x > 0 && reference.y > 0)
                {
                    float byWidth = ScreenSize.x / reference.x, byHeight = ScreenSize.y / reference.y;
                    factor = settings.screenMatchMode switch
                    {
                        PanelScreenMatchMode.Shrink => Math.Min(byWidth, byHeight),
                        PanelScreenMatchMode.Expand => Math.Max(byWidth, byHeight),
                        _ => (float)Math.Pow(2, Mathf.Lerp((float)Math.Log(byWidth, 2), (float)Math.Log(byHeight, 2), settings.match)),
                    };
                }
                return settings.scale > 0f ? factor * settings.scale : factor;
            }
        }

        internal VisualElement GetCapture(int pointerId) => captures.TryGetValue(pointerId, out VisualElement element) ? element : null;

        /// <summary>Moves the capture of a pointer; the element losing it gets a PointerCaptureOutEvent.</summary>
        internal void SetCapture(int pointerId, VisualElement element)
        {
            VisualElement previous = GetCapture(pointerId);
            if (previous == element) return;
            if (element is null) captures.Remove(pointerId);
            else captures[pointerId] = element;
            // Only the element losing the capture gets an event here; Unity also sends a
            // PointerCaptureEvent to the element that gains it.
            if (previous != null)
                using (PointerCaptureOutEvent evt = PointerCaptureOutEvent.GetPooled(previous, element, pointerId)) previous.SendEvent(evt);
        }

        internal void ReleaseCaptures(List<VisualElement> leaving)
        {
            foreach (KeyValuePair<int, VisualElement> capture in captures.ToArray())
                if (leaving.Contains(capture.Value)) SetCapture(capture.Key, null);
        }

        internal void Register(ElementScheduler scheduler)
        {
            if (scheduler != null && !schedulers.Contains(scheduler)) schedulers.Add(scheduler);
        }

        internal void Unregister(ElementScheduler scheduler)
        {
            if (scheduler != null) schedulers.Remove(scheduler);
        }

        private void Update()
        {
            SendKeys();
            long now = ScheduledItem.Now;
            foreach (ScheduledItem item in schedulers.SelectMany(s => s.items).ToArray()) item.Tick(now);
            Layout();
            Repaint();
        }

        /// <summary>The keys that went down or up this frame, as keyboard events to the focused element.</summary>
        private void SendKeys()
        {
            if (!(focusController.focusedElement is VisualElement focused)) return;
            EventModifiers modifiers = EventModifiers.None;
            if (Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift)) modifiers |= EventModifiers.Shift;
            if (Input.GetKey(KeyCode.LeftControl) || Input.GetKey(KeyCode.RightControl)) modifiers |= EventModifiers.Control;
            if (Input.GetKey(KeyCode.LeftAlt) || Input.GetKey(KeyCode.RightAlt)) modifiers |= EventModifiers.Alt;
            if (Input.GetKey(KeyCode.LeftCommand) || Input.GetKey(KeyCode.RightCommand)) modifiers |= EventModifiers.Command;
            // Each key gives one KeyDownEvent, on the frame it goes down, and keys are sent in key
            // code order; Unity also repeats KeyDownEvent while a key is held.
            foreach (KeyCode key in Input.Down.Where(k => k < KeyCode.Mouse0).OrderBy(k => k).ToArray())
                using (KeyDownEvent evt = KeyDownEvent.GetPooled(KeyCharacter(key), key, modifiers)) focused.SendEvent(evt);
            foreach (KeyCode key in Input.Up.Where(k => k < KeyCode.Mouse0).OrderBy(k => k).ToArray())
                using (KeyUpEvent evt = KeyUpEvent.GetPooled(KeyCharacter(key), key, modifiers)) focused.SendEvent(evt);
        }

        /// <summary>
        /// The character comes from the key code alone, so Shift and the keyboard layout never
        /// change it, unlike Unity, where it is the character the system typed.
        /// </summary>
        private static char KeyCharacter(KeyCode key) => key > KeyCode.None && key <= KeyCode.Delete ? (char)key : '\0';

        /// <summary>Lays the tree out while something changed, at most a few passes when geometry handlers restyle it.</summary>
        private void Layout()
        {
            Vector2 size = ScreenSize / ScaleFactor;
            if (size != laidOutSize) layoutDirty = true;
            for (int pass = 0; pass < 5 && layoutDirty; pass++)
            {
                layoutDirty = false;
                laidOutSize = size;
                var moved = new List<(VisualElement Element, Rect OldRect)>();
                LayoutEngine.BeginPass();
                LayoutEngine.Place(visualTree, new Rect(Vector2.zero, size), moved);
                foreach ((VisualElement element, Rect oldRect) in moved)
                {
                    element.repaintPending = true;
                    if (element.elementPanel != this) continue;
                    using (GeometryChangedEvent evt = GeometryChangedEvent.GetPooled(oldRect, element.layoutRect)) element.SendEvent(evt);
                }
            }
        }

        /// <summary>Calls generateVisualContent on the displayed elements whose repaint is due.</summary>
        private void Repaint()
        {
            var pending = new Stack<VisualElement>();
            pending.Push(visualTree);
            while (pending.Count > 0)
            {
                VisualElement element = pending.Pop();
                if (element.style.display == DisplayStyle.None || element.elementPanel != this) continue;
                for (int i = element.children.Count - 1; i >= 0; i--) pending.Push(element.children[i]);
                if (!element.repaintPending) continue;
                element.repaintPending = false;
                if (element.generateVisualContent is null) continue;
                try
                {
                    element.generateVisualContent(new MeshGenerationContext(element));
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }

    public struct TimerState
    {
        public long start { get; set; }
        public long now { get; set; }
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action updateEvent);
    }

    public interface IVisualElementScheduledItem
    {
        VisualElement element { get; }
        bool isActive { get; }
        void Resume();
        void Pause();
        void ExecuteLater(long delayMs);
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        IVisualElementScheduledItem Until(Func<bool> stopCondition);
        IVisualElementScheduledItem ForDuration(long durationMs);
    }

    /// <summary>An element's scheduled items; its panel runs them while the element is on it.</summary>
    internal sealed class ElementScheduler : IVisualElementScheduler
    {
        private readonly VisualElement owner;
        internal readonly List<ScheduledItem> items = new List<ScheduledItem>();

        internal ElementScheduler(VisualElement owner)
        {
            this.owner = owner;
            owner.elementPanel?.Register(this);
        }

        public IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new ScheduledItem(owner, timerUpdateEvent ?? throw new ArgumentNullException(nameof(timerUpdateEvent)));
            items.Add(item);
            item.Resume();
            return item;
        }

        public IVisualElementScheduledItem Execute(Action updateEvent)
        {
            if (updateEvent is null) throw new ArgumentNullException(nameof(updateEvent));
            return Execute(_ => updateEvent());
        }
    }

    /// <summary>Runs once after its delay, or every interval with Every, until paused, stopped or out of time.</summary>
    internal sealed class ScheduledItem : IVisualElementScheduledItem
    {
        private readonly Action<TimerState> action;
        private long delay, interval, duration = -1, start, nextRun, lastRun;
        private Func<bool> stopCondition;

        internal ScheduledItem(VisualElement element, Action<TimerState> action)
        {
            this.element = element;
            this.action = action;
        }

        internal static long Now => (long)(Time.unscaledTime * 1000.0);

        public VisualElement element { get; }
        public bool isActive { get; private set; }

        public void Resume()
        {
            isActive = true;
            start = lastRun = Now;
            nextRun = start + delay;
        }

        public void Pause() => isActive = false;

        public void ExecuteLater(long delayMs)
        {
            delay = delayMs;
            Resume();
        }

        public IVisualElementScheduledItem StartingIn(long delayMs)
        {
            delay = delayMs;
            nextRun = start + delay;
            return this;
        }

        public IVisualElementScheduledItem Every(long intervalMs)
        {
            interval = intervalMs;
            return this;
        }

        public IVisualElementScheduledItem Until(Func<bool> stopCondition)
        {
            this.stopCondition = stopCondition;
            return this;
        }

        public IVisualElementScheduledItem ForDuration(long durationMs)
        {
            duration = durationMs;
            return this;
        }

        internal void Tick(long now)
        {
            if (!isActive) return;
            if (stopCondition?.Invoke() == true || duration >= 0 && now - start > duration)
            {
                isActive = false;
                return;
            }
            if (now < nextRun) return;
            if (interval <= 0) isActive = false;
            else nextRun = now + interval;
            try
            {
                action(new TimerState { start = lastRun, now = now });
            }
            catch (Exception exception)
            {
                Debug.LogException(exception);
            }
            lastRun = now;
        }
    }
}
