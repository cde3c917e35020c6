// Stands in for the Unity engine: UI Toolkit events and their dispatch (trickle down, target, bubble up), and KeyCode.
using System;
using System.Collections.Generic;

namespace UnityEngine
{
    /// <summary>Key codes of the keys the UI reacts to (values as in the engine).</summary>
    public enum KeyCode
    {
        None = 0, Backspace = 8, Return = 13, Escape = 27, KeypadEnter = 271, UpArrow = 273, DownArrow = 274,
    }
}

namespace UnityEngine.UIElements
{
    public abstract class EventBase : IDisposable
    {
        internal bool stopped, stoppedNow;
        public IEventHandler target { get; set; }
        public IEventHandler currentTarget { get; internal set; }
        public void StopPropagation() => stopped = true;
        public void StopImmediatePropagation() => stopped = stoppedNow = true;
        /// <summary>
        /// Nothing is pooled in this stub: GetPooled always builds a new event and Dispose does
        /// nothing, whereas Unity returns disposed events to a pool for reuse.
        /// </summary>
        public void Dispose() { }
        internal virtual bool bubbles => true;
        // Input events skip disabled elements.
        internal virtual bool isInput => false;
        internal virtual void Localize(VisualElement at) { }
    }

    public abstract class EventBase<T> : EventBase where T : EventBase<T>, new()
    {
        public static T GetPooled() => new T();
    }

    public static class PointerType
    {
        public const string mouse = "mouse", touch = "touch", pen = "pen";
    }

    /// <summary>Pointer data; position is in panel coordinates, localPosition relative to currentTarget.</summary>
    public abstract class PointerEventBase<T> : EventBase<T> where T : PointerEventBase<T>, new()
    {
        public Vector3 position { get; internal set; }
        public Vector3 localPosition { get; internal set; }
        public int button { get; internal set; }
        public int pointerId { get; internal set; }
        public string pointerType { get; internal set; } = PointerType.mouse;
        public bool shiftKey { get; internal set; }
        internal override bool isInput => true;
        internal override void Localize(VisualElement at)
        {
            var o = at.WorldOrigin();
            localPosition = new Vector3(position.x - o.x, position.y - o.y, 0);
        }
    }

    public class PointerDownEvent : PointerEventBase<PointerDownEvent> { }
    public class PointerUpEvent : PointerEventBase<PointerUpEvent> { }
    public class PointerMoveEvent : PointerEventBase<PointerMoveEvent> { }
    public class ClickEvent : PointerEventBase<ClickEvent> { }
    public class PointerEnterEvent : PointerEventBase<PointerEnterEvent> { internal override bool bubbles => false; }
    public class PointerLeaveEvent : PointerEventBase<PointerLeaveEvent> { internal override bool bubbles => false; }

    public class WheelEvent : PointerEventBase<WheelEvent>
    {
        /// <summary>Wheel steps; positive y scrolls down.</summary>
        public Vector3 delta { get; internal set; }
    }

    public class PointerCaptureOutEvent : EventBase<PointerCaptureOutEvent>
    {
        public int pointerId { get; internal set; }
        internal override bool bubbles => false;
    }

    public class KeyDownEvent : EventBase<KeyDownEvent>
    {
        public KeyCode keyCode { get; internal set; }
        public char character { get; internal set; }
        internal override bool isInput => true;
    }

    public class NavigationSubmitEvent : EventBase<NavigationSubmitEvent>
    {
        internal override bool isInput => true;
    }

    public class FocusOutEvent : EventBase<FocusOutEvent> { }

    public class ChangeEvent<T> : EventBase<ChangeEvent<T>>
    {
        public T previousValue { get; internal set; }
        public T newValue { get; internal set; }
        public static ChangeEvent<T> GetPooled(T previousValue, T newValue) => new ChangeEvent<T> { previousValue = previousValue, newValue = newValue };
    }

    public class AttachToPanelEvent : EventBase<AttachToPanelEvent>
    {
        internal override bool bubbles => false;
    }

    public class DetachFromPanelEvent : EventBase<DetachFromPanelEvent>
    {
        internal override bool bubbles => false;
    }

    public class GeometryChangedEvent : EventBase<GeometryChangedEvent>
    {
        public Rect oldRect { get; internal set; }
        public Rect newRect { get; internal set; }
        internal override bool bubbles => false;
    }

    public interface INotifyValueChanged<T>
    {
        T value { get; set; }
        void SetValueWithoutNotify(T newValue);
    }

    public static class INotifyValueChangedExtensions
    {
        public static bool RegisterValueChangedCallback<T>(this INotifyValueChanged<T> control, EventCallback<ChangeEvent<T>> callback)
        {
            if (control is not VisualElement e) return false;
            e.RegisterCallback(callback);
            return true;
        }
    }

    static class Dispatcher
    {
        internal static void Send(EventBase e, VisualElement target) { e.target = target; Dispatch(e, target); }

        // Trickle-down callbacks from the root to the target, then the target's own handling and bubble-up
        // callbacks from the target to the root. StopPropagation ends it after the current element,
        // StopImmediatePropagation at once. Exceptions are logged, as the engine does.
        internal static void Dispatch(EventBase e, VisualElement target)
        {
            e.target ??= target;
            var path = new List<VisualElement>();
            // Events that do not bubble reach their target only.
            if (e.bubbles) for (var v = target; v != null; v = v.parent) path.Add(v);
            else path.Add(target);
            for (int i = path.Count - 1; i >= 0 && !e.stopped; i--) Invoke(path[i], e, true);
            for (int i = 0; i < path.Count && !e.stopped; i++)
            {
                var v = path[i];
                if (e.isInput && !v.enabledInHierarchy) continue;
                e.currentTarget = v;
                e.Localize(v);
                try { v.HandleEvent(e); }
                catch (Exception ex) { Debug.LogException(ex); }
                Invoke(v, e, false);
            }
            e.currentTarget = null;
        }

        static void Invoke(VisualElement v, EventBase e, bool trickle)
        {
            if (v.callbacks == null || (e.isInput && !v.enabledInHierarchy)) return;
            e.currentTarget = v;
            e.Localize(v);
            var type = e.GetType();
            foreach (var c in v.callbacks.ToArray())
            {
                if (c.type != type || c.trickle != trickle) continue;
                if (e.stoppedNow) return;
                try { c.invoke(e); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
        }
    }
}
