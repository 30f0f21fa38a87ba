// Stand-in for UI Toolkit's events (UnityEngine.UIElements.EventBase and the event types the plugin
// registers): callbacks are kept per event type and phase and an event is dispatched along the tree,
// trickling down from the root to the target and bubbling back up. GetPooled makes a new event;
// the stand-in pools nothing. A callback that throws is logged and the dispatch goes on, as the
// engine does.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public enum PropagationPhase { None, TrickleDown, AtTarget, DefaultActionAtTarget, BubbleUp, DefaultAction }

    public enum MouseButton { LeftMouse, RightMouse, MiddleMouse }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class EventBase : IDisposable
    {
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public PropagationPhase propagationPhase { get; internal set; }
        public bool bubbles { get; protected set; }
        public bool tricklesDown { get; protected set; }
        public long timestamp { get; } = (long)(Time.realtimeSinceStartup * 1000f);
        public bool isPropagationStopped { get; private set; }
        public bool isImmediatePropagationStopped { get; private set; }
        public bool isDefaultPrevented { get; private set; }

        /// <summary>Input events (pointer, click, keyboard, navigation) skip disabled elements.</summary>
        internal virtual bool IsInput => false;

        public void StopPropagation() => isPropagationStopped = true;

        public void StopImmediatePropagation()
        {
            isPropagationStopped = true;
            isImmediatePropagationStopped = true;
        }

        public void PreventDefault() => isDefaultPrevented = true;

        /// <summary>
        /// Nothing is returned to a pool here. In Unity, disposing an event taken from GetPooled
        /// releases it for reuse, so there an event must not be kept or read after its using block,
        /// even though nothing here stops that.
        /// </summary>
        public virtual void Dispose() { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>Bubbling and trickling events; the ones that stay on their target set both to false.</summary>
        protected EventBase()
        {
            bubbles = true;
            tricklesDown = true;
        }

        public static T GetPooled() => new T();
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        Vector3 position { get; }
        int button { get; }
        EventModifiers modifiers { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        public int pointerId { get; protected set; } = PointerId.mousePointerId;
        public Vector3 position { get; protected set; }
        public int button { get; protected set; }
        public EventModifiers modifiers { get; protected set; }

        internal override bool IsInput => true;

        /// <summary>The stand-in's way to make a pointer event at a panel position, for the example and tests.</summary>
        public static T GetPooled(Vector2 position, int button = 0, EventModifiers modifiers = EventModifiers.None, int pointerId = PointerId.mousePointerId)
        {
            T evt = GetPooled();
            evt.position = position;
            evt.button = button;
            evt.modifiers = modifiers;
            evt.pointerId = pointerId;
            return evt;
        }

        internal static T From(IPointerEvent source) => GetPooled(source.position, source.button, source.modifiers, source.pointerId);
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() { bubbles = false; tricklesDown = false; }
    }

    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() { bubbles = false; tricklesDown = false; }
    }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public IEventHandler relatedTarget { get; private set; }
        public int pointerId { get; private set; }

        internal static PointerCaptureOutEvent GetPooled(IEventHandler target, IEventHandler relatedTarget, int pointerId)
        {
            PointerCaptureOutEvent evt = GetPooled();
            evt.target = target;
            evt.relatedTarget = relatedTarget;
            evt.pointerId = pointerId;
            return evt;
        }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        public EventModifiers modifiers { get; protected set; }
        public char character { get; protected set; }
        public KeyCode keyCode { get; protected set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;
        public bool ctrlKey => (modifiers & EventModifiers.Control) != 0;
        public bool altKey => (modifiers & EventModifiers.Alt) != 0;
        public bool commandKey => (modifiers & EventModifiers.Command) != 0;

        internal override bool IsInput => true;

        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            T evt = GetPooled();
            evt.character = c;
            evt.keyCode = keyCode;
            evt.modifiers = modifiers;
            return evt;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }
    public sealed class KeyUpEvent : KeyboardEventBase<KeyUpEvent> { }

    public sealed class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
        internal override bool IsInput => true;
    }

    public abstract class FocusEventBase<T> : EventBase<T> where T : FocusEventBase<T>, new()
    {
        public Focusable relatedTarget { get; private set; }

        internal static T GetPooled(IEventHandler target, Focusable relatedTarget)
        {
            T evt = GetPooled();
            evt.target = target;
            evt.relatedTarget = relatedTarget;
            return evt;
        }
    }

    public sealed class FocusInEvent : FocusEventBase<FocusInEvent> { }
    public sealed class FocusOutEvent : FocusEventBase<FocusOutEvent> { }

    public abstract class PanelChangedEventBase<T> : EventBase<T> where T : PanelChangedEventBase<T>, new()
    {
        protected PanelChangedEventBase() { bubbles = false; tricklesDown = false; }

        public IPanel originPanel { get; private set; }
        public IPanel destinationPanel { get; private set; }

        internal static T GetPooled(IPanel originPanel, IPanel destinationPanel)
        {
            T evt = GetPooled();
            evt.originPanel = originPanel;
            evt.destinationPanel = destinationPanel;
            return evt;
        }
    }

    public sealed class AttachToPanelEvent : PanelChangedEventBase<AttachToPanelEvent> { }
    public sealed class DetachFromPanelEvent : PanelChangedEventBase<DetachFromPanelEvent> { }

    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { bubbles = false; tricklesDown = false; }

        public Rect oldRect { get; private set; }
        public Rect newRect { get; private set; }

        public static GeometryChangedEvent GetPooled(Rect oldRect, Rect newRect)
        {
            GeometryChangedEvent evt = GetPooled();
            evt.oldRect = oldRect;
            evt.newRect = newRect;
            return evt;
        }
    }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            ChangeEvent<T> evt = GetPooled();
            evt.previousValue = previousValue;
            evt.newValue = newValue;
            return evt;
        }
    }

    /// <summary>Keeps the callbacks registered on one element, by event type and phase.</summary>
    public abstract class CallbackEventHandler : IEventHandler
    {
        private sealed class Registration
        {
            internal Type EventType;
            internal Delegate Callback;
            internal TrickleDown Phase;
            internal Action<EventBase> Invoke;
            internal bool Removed;
        }

        private List<Registration> registrations;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback is null) throw new ArgumentException("callback parameter is null");
            registrations ??= new List<Registration>();
            if (registrations.Exists(r => r.EventType == typeof(TEventType) && r.Phase == useTrickleDown && r.Callback.Equals(callback))) return;
            registrations.Add(new Registration
            {
                EventType = typeof(TEventType),
                Callback = callback,
                Phase = useTrickleDown,
                Invoke = evt => callback((TEventType)evt),
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (registrations is null || callback is null) return;
            int index = registrations.FindIndex(r => r.EventType == typeof(TEventType) && r.Phase == useTrickleDown && r.Callback.Equals(callback));
            if (index < 0) return;
            registrations[index].Removed = true;
            registrations.RemoveAt(index);
        }

        public abstract void SendEvent(EventBase e);

        /// <summary>Not part of the engine: true when the element takes events of this type itself (a callback at
        /// its target or bubbling up), for the example's screen.</summary>
        public bool StandInHandles<TEventType>() where TEventType : EventBase<TEventType>, new() =>
            registrations != null && registrations.Exists(r => r.EventType == typeof(TEventType) && r.Phase == TrickleDown.NoTrickleDown);

        /// <summary>Runs this element's callbacks for the event in one phase, in registration order.</summary>
        internal void InvokeCallbacks(EventBase evt, TrickleDown phase)
        {
            if (registrations is null) return;
            Type type = evt.GetType();
            foreach (Registration registration in registrations.ToArray())
            {
                if (evt.isImmediatePropagationStopped) return;
                if (registration.Removed || registration.EventType != type || registration.Phase != phase) continue;
                try
                {
                    registration.Invoke(evt);
                }
                catch (Exception exception)
                {
                    Debug.LogException(exception);
                }
            }
        }
    }

    /// <summary>Sends an event along its propagation path, then runs what the panel does after it.</summary>
    internal static class EventDispatch
    {
        private static readonly Dictionary<int, VisualElement> PressedTargets = new Dictionary<int, VisualElement>();

        /// <summary>
        /// Runs all phases at once, even when called from inside another event's callback. Unity's
        /// dispatcher instead queues an event that is sent during a dispatch and runs it after the
        /// current one ends.
        /// </summary>
        internal static void Dispatch(EventBase evt, VisualElement target)
        {
            var path = new List<VisualElement>();
            for (VisualElement e = target.hierarchy.parent; e != null; e = e.hierarchy.parent) path.Insert(0, e);
            bool Skips(VisualElement e) => evt.IsInput && !e.enabledInHierarchy;

            if (evt.tricklesDown)
                foreach (VisualElement e in path)
                {
                    if (evt.isPropagationStopped) break;
                    if (Skips(e)) continue;
                    Run(evt, e, PropagationPhase.TrickleDown, TrickleDown.TrickleDown);
                }
            if (!evt.isPropagationStopped && !Skips(target))
            {
                Run(evt, target, PropagationPhase.AtTarget, TrickleDown.TrickleDown);
                Run(evt, target, PropagationPhase.AtTarget, TrickleDown.NoTrickleDown);
            }
            if (evt.bubbles)
                for (int i = path.Count - 1; i >= 0 && !evt.isPropagationStopped; i--)
                {
                    if (Skips(path[i])) continue;
                    Run(evt, path[i], PropagationPhase.BubbleUp, TrickleDown.NoTrickleDown);
                }
            // Only the TrickleDown, AtTarget and BubbleUp phases are ever set here. Unity also
            // runs the target's default actions after the callbacks, in the DefaultActionAtTarget
            // and DefaultAction phases.
            evt.currentTarget = null;
            evt.propagationPhase = PropagationPhase.None;
            if (evt.IsInput && !target.enabledInHierarchy) return;
            AfterDispatch(evt, target);
        }

        private static void Run(EventBase evt, VisualElement element, PropagationPhase phase, TrickleDown callbacks)
        {
            evt.currentTarget = element;
            evt.propagationPhase = phase;
            element.InvokeCallbacks(evt, callbacks);
        }

        /// <summary>
        /// What the engine's event system does with a pointer press and release: the press moves
        /// focus to the pressed element (or its nearest focusable ancestor), and a release on the
        /// element that was pressed is followed by a ClickEvent on it.
        /// </summary>
        private static void AfterDispatch(EventBase evt, VisualElement target)
        {
            switch (evt)
            {
                case PointerDownEvent down:
                    PressedTargets[down.pointerId] = target;
                    if (down.isDefaultPrevented || target.panel is null) break;
                    VisualElement focusTarget = target;
                    while (focusTarget != null && !focusTarget.canGrabFocus) focusTarget = focusTarget.hierarchy.parent;
                    if (focusTarget != null) focusTarget.Focus();
                    else target.focusController?.SwitchFocus(null);
                    break;
                case PointerUpEvent up:
                    if (PressedTargets.TryGetValue(up.pointerId, out VisualElement pressed) && pressed == target)
                    {
                        PressedTargets.Remove(up.pointerId);
                        using (ClickEvent click = ClickEvent.From(up)) target.SendEvent(click);
                    }
                    break;
            }
        }

        internal static void Reset() => PressedTargets.Clear();
    }
}
