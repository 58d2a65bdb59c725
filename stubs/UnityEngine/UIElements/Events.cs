// Stand-in for UI Toolkit's event system (callbacks, dispatch, the event types), written from the
// TalleNo client's callers. SendEvent dispatches at once, as Unity does outside another dispatch:
// TrickleDown callbacks from the root down to the target, the target's own callbacks, then the
// bubbling callbacks up to the root. Input events skip disabled elements. An event sent to an
// element outside any panel goes nowhere, as in Unity.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    /// <summary>
    /// Each handler keeps a list of registrations, each pairing an event type and a phase with a
    /// typed wrapper, and Dispatch runs them along the chain of PropagationParent links. Pointer
    /// capture is one static table keyed by pointer id. Unlike Unity, events are fresh objects
    /// rather than pooled ones, and pointer events carry only an id, a type, a button and a
    /// position.
    /// </summary>
    public enum TrickleDown { NoTrickleDown = 0, TrickleDown = 1 }

    [Flags]
    public enum EventModifiers
    {
        None = 0, Shift = 1, Control = 2, Alt = 4, Command = 8, Numeric = 16, CapsLock = 32, FunctionKey = 64,
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public abstract class CallbackEventHandler : IEventHandler
    {
        sealed class Registration
        {
            internal Type type;
            internal Delegate callback;
            internal bool trickle;
            internal Action<EventBase> invoke;
        }

        List<Registration> callbacks;

        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            if (callback == null) throw new ArgumentException("callback parameter is null");
            callbacks ??= new List<Registration>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            foreach (var r in callbacks)
                if (r.type == typeof(TEventType) && r.trickle == trickle && r.callback.Equals(callback)) return;
            callbacks.Add(new Registration
            {
                type = typeof(TEventType), callback = callback, trickle = trickle,
                invoke = e => callback((TEventType)e),
            });
            OnRegistered(typeof(TEventType));
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown)
            where TEventType : EventBase<TEventType>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            callbacks?.RemoveAll(r => r.type == typeof(TEventType) && r.trickle == trickle && r.callback.Equals(callback));
        }

        internal virtual void OnRegistered(Type eventType) { }
        internal virtual CallbackEventHandler PropagationParent => null;
        internal virtual bool Takes(EventBase e) => true;

        internal bool HasCallbacks(Type eventType)
        {
            if (callbacks != null) foreach (var r in callbacks) if (r.type == eventType) return true;
            return false;
        }

        /// <summary>Dispatches to the event's target (this element when none is set), if it is in a panel.</summary>
        public void SendEvent(EventBase e)
        {
            if (e == null) throw new ArgumentNullException(nameof(e));
            e.target ??= this;
            if (e.target is VisualElement ve && ve.panel == null) return;
            (e.target as CallbackEventHandler ?? this).Dispatch(e);
        }

        internal void Dispatch(EventBase e)
        {
            var path = new List<CallbackEventHandler>();
            for (var h = PropagationParent; h != null; h = h.PropagationParent) path.Add(h);
            if (e.tricklesDown)
                for (int i = path.Count - 1; i >= 0 && !e.isPropagationStopped; i--) path[i].Invoke(e, true);
            if (!e.isPropagationStopped)
            {
                Invoke(e, true);
                if (!e.isImmediatePropagationStopped) Invoke(e, false);
            }
            if (e.bubbles)
                for (int i = 0; i < path.Count && !e.isPropagationStopped; i++) path[i].Invoke(e, false);
        }

        void Invoke(EventBase e, bool trickle)
        {
            if (callbacks == null || !Takes(e)) return;
            foreach (var r in callbacks.ToArray())
            {
                if (e.isImmediatePropagationStopped) return;
                if (r.trickle != trickle || !r.type.IsInstanceOfType(e) || !callbacks.Contains(r)) continue;
                try { r.invoke(e); }
                catch (Exception ex) { Loop.LogException(ex); }
            }
        }
    }

    public abstract class EventBase : IDisposable
    {
        protected EventBase() { }

        internal bool bubbles = true, tricklesDown = true;
        internal virtual bool isInput => false;

        internal bool isPropagationStopped, isImmediatePropagationStopped;

        public IEventHandler target { get; set; }

        public void StopPropagation() { isPropagationStopped = true; }
        public void StopImmediatePropagation() { isPropagationStopped = true; isImmediatePropagationStopped = true; }

        /// <summary>Returns the event to the (here notional) pool: it forgets its target.</summary>
        public void Dispose() { target = null; }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        /// <summary>
        /// Each call allocates a new event, where Unity hands out a pooled one. Dispose here only
        /// clears the target, so the object stays usable afterwards.
        /// </summary>
        public static T GetPooled() => new T();
    }

    public static class PointerType
    {
        public static readonly string mouse = "mouse";
    }

    public interface IPointerEvent
    {
        int pointerId { get; }
        Vector3 position { get; }
    }

    public abstract class PointerEventBase<T> : EventBase<T>, IPointerEvent where T : PointerEventBase<T>, new()
    {
        internal override bool isInput => true;

        public int pointerId { get; protected set; }
        public string pointerType { get; protected set; } = PointerType.mouse;
        public int button { get; protected set; }
        public Vector3 position { get; protected set; }
    }

    public sealed class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public sealed class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public sealed class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public sealed class PointerCancelEvent : PointerEventBase<PointerCancelEvent> { }
    public sealed class PointerEnterEvent : PointerEventBase<PointerEnterEvent>
    {
        public PointerEnterEvent() { bubbles = false; }
    }
    public sealed class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent>
    {
        public PointerLeaveEvent() { bubbles = false; }
    }
    public sealed class ClickEvent : PointerEventBase<ClickEvent> { }

    public sealed class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent> { }

    public sealed class WheelEvent : EventBase<WheelEvent>
    {
        internal override bool isInput => true;
        /// <summary>
        /// Unity's WheelEvent is a mouse event that also has a position and modifiers; this one
        /// carries only delta.
        /// </summary>
        public Vector3 delta { get; internal set; }
    }

    public abstract class KeyboardEventBase<T> : EventBase<T> where T : KeyboardEventBase<T>, new()
    {
        internal override bool isInput => true;

        EventModifiers modifiers;

        public KeyCode keyCode { get; private set; }
        public bool shiftKey => (modifiers & EventModifiers.Shift) != 0;

        /// <summary>The character is not kept: no field here edits text from key events.</summary>
        public static T GetPooled(char c, KeyCode keyCode, EventModifiers modifiers)
        {
            var e = GetPooled();
            e.keyCode = keyCode; e.modifiers = modifiers;
            return e;
        }
    }

    public sealed class KeyDownEvent : KeyboardEventBase<KeyDownEvent> { }

    public abstract class NavigationEventBase<T> : EventBase<T> where T : NavigationEventBase<T>, new()
    {
        internal override bool isInput => true;

        /// <summary>The modifiers are not kept: nothing here reads them.</summary>
        public static T GetPooled(EventModifiers modifiers = EventModifiers.None) => GetPooled();
    }

    public sealed class NavigationSubmitEvent : NavigationEventBase<NavigationSubmitEvent> { }

    public sealed class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; private set; }
        public T newValue { get; private set; }

        public static ChangeEvent<T> GetPooled(T previousValue, T newValue)
        {
            var e = GetPooled();
            e.previousValue = previousValue; e.newValue = newValue;
            return e;
        }
    }

    /// <summary>Sent (not propagated) by the frame loop when an element's layout rect changes, and once it is first in a panel.</summary>
    public sealed class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public GeometryChangedEvent() { bubbles = false; tricklesDown = false; }
    }

    /// <summary>Sent (not propagated) to each element of a subtree that joins a panel.</summary>
    public sealed class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        public AttachToPanelEvent() { bubbles = false; tricklesDown = false; }
    }

    /// <summary>Sent (not propagated) to each element of a subtree that leaves its panel.</summary>
    public sealed class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        public DetachFromPanelEvent() { bubbles = false; tricklesDown = false; }
    }

    /// <summary>Pointer capture: one element per pointer id and panel.</summary>
    public static class PointerCaptureHelper
    {
        static readonly Dictionary<int, IEventHandler> captured = new Dictionary<int, IEventHandler>();

        /// <summary>
        /// Unity also sends a PointerCaptureEvent to the new holder. Here only the previous holder
        /// learns of the change, through a PointerCaptureOutEvent sent at once.
        /// </summary>
        public static void CapturePointer(this IEventHandler handler, int pointerId)
        {
            if (captured.TryGetValue(pointerId, out var old) && old == handler) return;
            captured[pointerId] = handler;
            if (old != null) CaptureOut(old);
        }

        public static void ReleasePointer(this IEventHandler handler, int pointerId)
        {
            if (!captured.TryGetValue(pointerId, out var h) || h != handler) return;
            captured.Remove(pointerId);
            CaptureOut(handler);
        }

        public static bool HasPointerCapture(this IEventHandler handler, int pointerId) =>
            captured.TryGetValue(pointerId, out var h) && h == handler;

        static void CaptureOut(IEventHandler handler)
        {
            using (var e = PointerCaptureOutEvent.GetPooled())
            {
                e.target = handler;
                handler.SendEvent(e);
            }
        }

        internal static void Reset() { captured.Clear(); }
    }
}
