// Stand-in for UI Toolkit's element tree (UnityEngine.UIElements.VisualElement, Focusable,
// FocusController): children, names, class lists, inline styles, enabled state, focus, pointer
// capture and panel membership. An element joining a tree that is on a panel gets an
// AttachToPanelEvent, one leaving it a DetachFromPanelEvent. Layout is the panel's (see Panel.cs).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Keeps each element's child list, parent link and panel pointer in step. Add, Insert and
    /// Remove on an element act on its content container, while Hierarchy acts on the element's own
    /// list. Both go through InsertChild and RemoveChild, which mark the panel's layout dirty and
    /// attach or detach the moved subtree. Detaching first clears focus and pointer captures held
    /// inside the subtree, then sends the events, and only then drops the panel and its scheduler
    /// registrations, so handlers still see the panel. Pointer capture is kept on the panel, and
    /// SendEvent sends pointer events other than click, enter and leave to the capturing element.
    /// </summary>
    public enum PickingMode { Position, Ignore }

    public abstract class Focusable : CallbackEventHandler
    {
        public abstract FocusController focusController { get; }
        public bool focusable { get; set; }
        public int tabIndex { get; set; }
        public bool delegatesFocus { get; set; }
        public virtual bool canGrabFocus => focusable;
        public abstract void Focus();

        public virtual void Blur()
        {
            if (focusController?.focusedElement == this) focusController.SwitchFocus(null);
        }
    }

    public class FocusController
    {
        internal FocusController() { }

        public Focusable focusedElement { get; private set; }

        /// <summary>Sends FocusOutEvent to the element losing focus, then FocusInEvent to the one gaining it.</summary>
        internal void SwitchFocus(Focusable next)
        {
            // Only FocusOutEvent and FocusInEvent are sent in this stub, whereas Unity's focus
            // change also sends BlurEvent to the old element and FocusEvent to the new one.
            Focusable previous = focusedElement;
            if (previous == next) return;
            if (previous != null)
                using (FocusOutEvent evt = FocusOutEvent.GetPooled(previous, next)) previous.SendEvent(evt);
            focusedElement = next;
            if (next != null)
                using (FocusInEvent evt = FocusInEvent.GetPooled(next, previous)) next.SendEvent(evt);
        }
    }

    public static class PointerId
    {
        public const int mousePointerId = 0;
    }

    public static class PointerCaptureHelper
    {
        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            handler is VisualElement element && element.elementPanel?.GetCapture(pointerId) == element;

        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (handler is VisualElement element) element.elementPanel?.SetCapture(pointerId, element);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (handler.HasPointerCapture(pointerId)) ((VisualElement)handler).elementPanel.SetCapture(pointerId, null);
        }

        public static IEventHandler GetCapturingElement(this IPanel panel, int pointerId) => (panel as Panel)?.GetCapture(pointerId);
    }

    public class VisualElement : Focusable
    {
        public enum MeasureMode { Undefined, Exactly, AtMost }

        /// <summary>The element's own children, as opposed to those of its content container.</summary>
        public struct Hierarchy
        {
            private readonly VisualElement owner;

            internal Hierarchy(VisualElement owner) => this.owner = owner;

            public VisualElement parent => owner.parentElement;
            public int childCount => owner.children.Count;
            public VisualElement this[int key] => owner.children[key];
            public void Add(VisualElement child) => owner.InsertChild(owner.children.Count, child);
            public void Insert(int index, VisualElement child) => owner.InsertChild(index, child);
            public void Remove(VisualElement child) => owner.RemoveChild(child);
            public void RemoveAt(int index) => owner.RemoveChild(owner.children[index]);
            public void Clear() { foreach (VisualElement child in owner.children.ToArray()) owner.RemoveChild(child); }
            public int IndexOf(VisualElement element) => owner.children.IndexOf(element);
            public VisualElement ElementAt(int index) => owner.children[index];
            public IEnumerable<VisualElement> Children() => owner.children.ToArray();
        }

        internal readonly List<VisualElement> children = new List<VisualElement>();
        private readonly List<string> classes = new List<string>();
        private readonly InlineStyle inlineStyle;
        private ResolvedStyle resolved;
        private VisualElement parentElement;
        private bool enabledSelfValue = true;
        private ElementScheduler scheduler;
        internal Panel elementPanel;
        internal Rect layoutRect = new Rect(0f, 0f, float.NaN, float.NaN);
        internal bool repaintPending = true;
        /// <summary>Takes its parent's whole box, as a document root and a dropdown menu do.</summary>
        internal bool fillsParent;
        /// <summary>Set on a scroll view's viewport, whose one child is the scrolled content.</summary>
        internal ScrollView scrollView;
        /// <summary>The last size measured in a layout pass, with the pass and the sizes it was measured against.</summary>
        internal ((int Pass, float Width, float Height) Key, Vector2 Size) measured;

        public VisualElement() => inlineStyle = new InlineStyle(this);

        public string name { get; set; }
        public PickingMode pickingMode { get; set; }
        public string tooltip { get; set; }
        public object userData { get; set; }

        public IStyle style => inlineStyle;
        public IResolvedStyle resolvedStyle => resolved ??= new ResolvedStyle(this);

        /// <summary>False when this element or an ancestor has visibility Hidden set, as the style inherits.</summary>
        public bool visible
        {
            get
            {
                for (VisualElement e = this; e != null; e = e.parentElement)
                    if (e.style.visibility.keyword == StyleKeyword.Undefined) return e.style.visibility.value == Visibility.Visible;
                return true;
            }
            set => style.visibility = value ? Visibility.Visible : Visibility.Hidden;
        }

        public IPanel panel => elementPanel;
        public override FocusController focusController => elementPanel?.focusController;
        public IVisualElementScheduler schedule => scheduler ??= new ElementScheduler(this);

        public Action<MeshGenerationContext> generateVisualContent { get; set; }

        public void MarkDirtyRepaint() => repaintPending = true;

        internal void MarkLayoutDirty()
        {
            if (elementPanel != null) elementPanel.layoutDirty = true;
        }

        // Hierarchy -------------------------------------------------------------------------

        public VisualElement parent => parentElement;
        public Hierarchy hierarchy => new Hierarchy(this);
        public virtual VisualElement contentContainer => this;

        public int childCount => Content.children.Count;
        public VisualElement this[int key] => ElementAt(key);
        public void Add(VisualElement child) => Content.InsertChild(Content.children.Count, child);
        public void Insert(int index, VisualElement element) => Content.InsertChild(index, element);
        public void Remove(VisualElement element) => Content.RemoveChild(element);
        public void RemoveAt(int index) => Content.RemoveChild(Content.children[index]);
        public void Clear() => Content.hierarchy.Clear();
        public VisualElement ElementAt(int index) => Content.children[index];
        public int IndexOf(VisualElement element) => Content.children.IndexOf(element);
        public IEnumerable<VisualElement> Children() => Content.children.ToArray();

        private VisualElement Content => contentContainer ?? this;

        public void RemoveFromHierarchy() => parentElement?.RemoveChild(this);

        public void BringToFront()
        {
            if (parentElement is null) return;
            parentElement.children.Remove(this);
            parentElement.children.Add(this);
            MarkLayoutDirty();
        }

        /// <summary>True for a descendant; false for the element itself.</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement e = child?.parentElement; e != null; e = e.parentElement)
                if (e == this) return true;
            return false;
        }

        public T GetFirstAncestorOfType<T>() where T : class
        {
            for (VisualElement e = parentElement; e != null; e = e.parentElement)
                if (e is T match) return match;
            return null;
        }

        private void InsertChild(int index, VisualElement child)
        {
            if (child is null) throw new ArgumentNullException(nameof(child));
            if (child == this || child.Contains(this)) throw new InvalidOperationException("Cannot insert an element into itself or into one of its children.");
            if (index < 0 || index > children.Count) throw new ArgumentOutOfRangeException(nameof(index));
            if (child.parentElement != null)
            {
                if (child.parentElement == this && children.IndexOf(child) < index) index--;
                child.parentElement.RemoveChild(child);
            }
            children.Insert(Math.Min(index, children.Count), child);
            child.parentElement = this;
            MarkLayoutDirty();
            if (elementPanel != null) child.AttachToPanel(elementPanel);
        }

        private void RemoveChild(VisualElement child)
        {
            if (child is null) throw new ArgumentNullException(nameof(child));
            if (child.parentElement != this) throw new ArgumentException("This element is not my child.");
            if (child.elementPanel != null) child.DetachFromPanel();
            children.Remove(child);
            child.parentElement = null;
            MarkLayoutDirty();
        }

        internal IEnumerable<VisualElement> SelfAndDescendants()
        {
            var stack = new Stack<VisualElement>();
            stack.Push(this);
            while (stack.Count > 0)
            {
                VisualElement e = stack.Pop();
                yield return e;
                for (int i = e.children.Count - 1; i >= 0; i--) stack.Push(e.children[i]);
            }
        }

        internal void AttachToPanel(Panel target)
        {
            List<VisualElement> subtree = SelfAndDescendants().ToList();
            foreach (VisualElement e in subtree)
            {
                e.elementPanel = target;
                e.repaintPending = true;
                target.Register(e.scheduler);
            }
            target.layoutDirty = true;
            foreach (VisualElement e in subtree)
                if (e.elementPanel == target)
                    using (AttachToPanelEvent evt = AttachToPanelEvent.GetPooled(null, target)) e.SendEvent(evt);
        }

        internal void DetachFromPanel()
        {
            Panel origin = elementPanel;
            List<VisualElement> subtree = SelfAndDescendants().ToList();
            if (origin.focusController.focusedElement is VisualElement focused && subtree.Contains(focused))
                origin.focusController.SwitchFocus(null);
            origin.ReleaseCaptures(subtree);
            foreach (VisualElement e in subtree)
                using (DetachFromPanelEvent evt = DetachFromPanelEvent.GetPooled(origin, null)) e.SendEvent(evt);
            foreach (VisualElement e in subtree)
            {
                origin.Unregister(e.scheduler);
                e.elementPanel = null;
            }
            origin.layoutDirty = true;
        }

        // Classes ---------------------------------------------------------------------------

        public void AddToClassList(string className)
        {
            if (string.IsNullOrEmpty(className) || classes.Contains(className)) return;
            classes.Add(className);
        }

        public void RemoveFromClassList(string className) => classes.Remove(className);

        public void EnableInClassList(string className, bool enable)
        {
            if (enable) AddToClassList(className);
            else RemoveFromClassList(className);
        }

        public bool ClassListContains(string cls) => classes.Contains(cls);

        public void ClearClassList() => classes.Clear();

        public IEnumerable<string> GetClasses() => classes.ToArray();

        // Enabled state and focus -----------------------------------------------------------

        public bool enabledSelf => enabledSelfValue;

        public bool enabledInHierarchy => enabledSelfValue && (parentElement is null || parentElement.enabledInHierarchy);

        public void SetEnabled(bool value)
        {
            if (enabledSelfValue == value) return;
            enabledSelfValue = value;
            repaintPending = true;
            if (!value && focusController?.focusedElement is VisualElement focused && (focused == this || Contains(focused)))
                focusController.SwitchFocus(null);
        }

        /// <summary>Focusable, enabled, on a panel and displayed.</summary>
        public override bool canGrabFocus
        {
            get
            {
                if (!focusable || elementPanel is null || !enabledInHierarchy) return false;
                for (VisualElement e = this; e != null; e = e.parentElement)
                    if (e.style.display == DisplayStyle.None) return false;
                return true;
            }
        }

        /// <summary>Gives focus to this element, or with delegatesFocus to its first child that can take it.</summary>
        public override void Focus()
        {
            if (delegatesFocus)
            {
                VisualElement delegated = SelfAndDescendants().Skip(1).FirstOrDefault(e => e.canGrabFocus);
                if (delegated != null) { delegated.Focus(); return; }
            }
            if (canGrabFocus) elementPanel.focusController.SwitchFocus(this);
        }

        /// <summary>Releases the focus held by this element, or with delegatesFocus by one of its children.</summary>
        public override void Blur()
        {
            if (focusController?.focusedElement is VisualElement focused && (focused == this || delegatesFocus && Contains(focused)))
                focusController.SwitchFocus(null);
        }

        // Events ----------------------------------------------------------------------------

        /// <summary>
        /// Dispatches the event to its target, or to this element when it has none. A pointer
        /// press, move, release or cancel goes to the element that holds that pointer's capture.
        /// </summary>
        public override void SendEvent(EventBase e)
        {
            if (e is null) return;
            if (e is IPointerEvent pointer && !(e is ClickEvent || e is PointerEnterEvent || e is PointerLeaveEvent)
                && elementPanel?.GetCapture(pointer.pointerId) is VisualElement capturing)
                e.target = capturing;
            e.target ??= this;
            EventDispatch.Dispatch(e, e.target as VisualElement ?? this);
        }

        // Geometry --------------------------------------------------------------------------

        public Rect layout => layoutRect;

        /// <summary>The layout less padding and borders, in the element's own space.</summary>
        public Rect contentRect
        {
            get
            {
                LayoutEngine.Edges inset = LayoutEngine.Padding(this, parentElement?.layoutRect.width ?? float.NaN) + LayoutEngine.Border(this);
                return new Rect(inset.Left, inset.Top, layoutRect.width - inset.Left - inset.Right, layoutRect.height - inset.Top - inset.Bottom);
            }
        }

        /// <summary>The layout in panel space: each ancestor's position and translate added.</summary>
        public Rect worldBound => new Rect(WorldOrigin(), layoutRect.size);

        /// <summary>
        /// This sums only each element's position and translate, so in this stub worldBound,
        /// WorldToLocal and LocalToWorld ignore scale and rotation, which Unity applies through
        /// each ancestor's full transform.
        /// </summary>
        internal Vector2 WorldOrigin()
        {
            Vector2 origin = Vector2.zero;
            for (VisualElement e = this; e != null; e = e.parentElement)
                origin += e.layoutRect.position + LayoutEngine.Translation(e);
            return origin;
        }

        /// <summary>
        /// This stub gives only the type name and the element name, while Unity's ToString also
        /// appends the layout and the world rect.
        /// </summary>
        public override string ToString() => $"{GetType().Name} {name}".TrimEnd();
    }

    public static class VisualElementExtensions
    {
        public static void StretchToParentSize(this VisualElement elem)
        {
            if (elem is null) throw new ArgumentNullException(nameof(elem));
            IStyle style = elem.style;
            style.position = Position.Absolute;
            style.left = style.top = style.right = style.bottom = 0f;
        }

        public static Vector2 WorldToLocal(this VisualElement ele, Vector2 p) => p - ele.WorldOrigin();

        public static Vector2 LocalToWorld(this VisualElement ele, Vector2 p) => p + ele.WorldOrigin();
    }
}
