// Stands in for the Unity engine: UI Toolkit's VisualElement (tree, classes, queries, styles, layout results, callbacks).
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IEventHandler
    {
        void SendEvent(EventBase e);
    }

    public delegate void EventCallback<in TEventType>(TEventType evt);

    public enum TrickleDown { NoTrickleDown, TrickleDown }

    public class VisualElement : IEventHandler, IResolvedStyle, IVisualElementScheduler
    {
        internal readonly List<VisualElement> kids = new List<VisualElement>();
        readonly List<string> classes = new List<string>();
        internal List<Callback> callbacks;
        internal List<ScheduledItem> items;
        internal Panel elementPanel;
        // Published layout (NaN until the first layout pass) and the one being computed.
        internal Rect rect = new Rect(float.NaN, float.NaN, float.NaN, float.NaN), next;
        internal bool repaint = true;

        public string name { get; set; }
        public object userData { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public bool focusable { get; set; }
        public IStyle style { get; } = new InlineStyle();
        public IResolvedStyle resolvedStyle => this;
        public VisualElement parent { get; private set; }
        public IPanel panel => elementPanel;
        public virtual VisualElement contentContainer => this;
        public Action<MeshGenerationContext> generateVisualContent { get; set; }
        public IVisualElementScheduler schedule => this;

        // ----- tree (Add/Insert/indexer/childCount work on contentContainer, as in the engine) -----

        public void Add(VisualElement child) { var c = contentContainer; c.Attach(c.kids.Count, child); }
        public void Insert(int index, VisualElement child) => contentContainer.Attach(index, child);
        public void Remove(VisualElement child)
        {
            if (child?.parent != contentContainer) throw new ArgumentException("The element is not a child of this element.");
            child.RemoveFromHierarchy();
        }
        public void RemoveAt(int index) => contentContainer.kids[index].RemoveFromHierarchy();
        public void Clear() { var c = contentContainer; while (c.kids.Count > 0) c.kids[^1].RemoveFromHierarchy(); }
        public int IndexOf(VisualElement element) => contentContainer.kids.IndexOf(element);
        public VisualElement this[int index] => contentContainer.kids[index];
        public int childCount => contentContainer.kids.Count;
        public IEnumerable<VisualElement> Children() => contentContainer.kids;

        /// <summary>True when this element is an ancestor of child.</summary>
        public bool Contains(VisualElement child)
        {
            for (var p = child?.parent; p != null; p = p.parent) if (p == this) return true;
            return false;
        }

        public void RemoveFromHierarchy()
        {
            if (parent == null) return;
            parent.kids.Remove(this);
            parent = null;
            SetPanel(null);
        }

        public void BringToFront()
        {
            if (parent == null) return;
            parent.kids.Remove(this);
            parent.kids.Add(this);
        }

        public T GetFirstAncestorOfType<T>() where T : VisualElement
        {
            for (var p = parent; p != null; p = p.parent) if (p is T t) return t;
            return null;
        }

        internal void Attach(int index, VisualElement child)
        {
            if (child == null) throw new ArgumentNullException(nameof(child));
            if (child == this || child.Contains(this)) throw new InvalidOperationException("An element cannot be added to itself or to its own descendant.");
            if (child.parent == this)
            {
                // Moving within the same parent: no panel change.
                int at = kids.IndexOf(child);
                kids.RemoveAt(at);
                kids.Insert(Math.Min(at < index ? index - 1 : index, kids.Count), child);
                return;
            }
            if (index < 0 || index > kids.Count) throw new ArgumentOutOfRangeException(nameof(index));
            child.RemoveFromHierarchy();
            kids.Insert(index, child);
            child.parent = this;
            child.SetPanel(elementPanel);
        }

        // Moves a subtree on or off a panel: DetachFromPanelEvent while still on the old one, AttachToPanelEvent once on the new.
        internal void SetPanel(Panel p)
        {
            if (elementPanel == p) return;
            var all = new List<VisualElement>();
            Collect(all);
            var old = elementPanel;
            if (old != null)
            {
                foreach (var e in all) if (e.elementPanel == old) Dispatcher.Send(new DetachFromPanelEvent(), e);
                foreach (var e in all) { old.Forget(e); e.elementPanel = null; }
            }
            if (p == null) return;
            foreach (var e in all) { e.elementPanel = p; e.repaint = true; p.Adopt(e); }
            foreach (var e in all) if (e.elementPanel == p) Dispatcher.Send(new AttachToPanelEvent(), e);
        }

        internal void Collect(List<VisualElement> into)
        {
            into.Add(this);
            foreach (var k in kids) k.Collect(into);
        }

        // ----- classes, names, queries -----

        public void AddToClassList(string className) { if (!classes.Contains(className)) classes.Add(className); }
        public void RemoveFromClassList(string className) => classes.Remove(className);
        public void EnableInClassList(string className, bool enable) { if (enable) AddToClassList(className); else RemoveFromClassList(className); }
        public bool ClassListContains(string className) => classes.Contains(className);
        public IEnumerable<string> GetClasses() => classes;

        /// <summary>The first element (this one included, depth first) with the given name and class, or null.</summary>
        public VisualElement Q(string name = null, string className = null) => Q<VisualElement>(name, className);
        public T Q<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className).First();
        public UQueryBuilder<T> Query<T>(string name = null, string className = null) where T : VisualElement => new UQueryBuilder<T>(this, name, className);

        // ----- enabled state and focus -----

        public bool enabledSelf { get; private set; } = true;
        public bool enabledInHierarchy => enabledSelf && (parent?.enabledInHierarchy ?? true);
        /// <summary>
        /// Only the flag changes in this stub; Unity also switches the unity-disabled class on the
        /// element and its descendants as their enabled state changes.
        /// </summary>
        public void SetEnabled(bool value) => enabledSelf = value;

        public void Focus() { if (elementPanel != null && focusable && enabledInHierarchy) elementPanel.focusController.Set(this); }
        public void Blur() { if (elementPanel?.focusController.focusedElement == this) elementPanel.focusController.Set(null); }

        // ----- layout results -----

        /// <summary>Position in the parent and size, from the last layout pass (NaN before the first).</summary>
        public Rect layout => rect;
        /// <summary>The layout box minus padding, in local coordinates.</summary>
        public Rect contentRect
        {
            get
            {
                // Only padding is taken off in this stub, whereas Unity's contentRect also
                // subtracts border widths.
                float w = rect.width, pl = Pad(style.paddingLeft), pt = Pad(style.paddingTop);
                return new Rect(pl, pt, Mathf.Max(0, w - pl - Pad(style.paddingRight)), Mathf.Max(0, rect.height - pt - Pad(style.paddingBottom)));
            }
        }
        float Pad(StyleLength s) => BoxLayout.Len(s, rect.width) ?? 0;

        /// <summary>
        /// The world origin here adds up only layout positions and translate offsets (plus a scroll
        /// view's scroll); Unity also applies the scale and rotation of the element and its
        /// ancestors.
        /// </summary>
        public Rect worldBound { get { var o = WorldOrigin(); return new Rect(o.x, o.y, rect.width, rect.height); } }
        public Rect WorldToLocal(Rect r) { var o = WorldOrigin(); return new Rect(r.x - o.x, r.y - o.y, r.width, r.height); }

        internal Vector2 WorldOrigin()
        {
            var o = parent?.WorldOrigin() ?? new Vector2(0, 0);
            var d = Offset();
            return new Vector2(o.x + rect.x + d.x, o.y + rect.y + d.y);
        }

        // Translation applied on top of the layout (style.translate; a scroll view's content adds its scroll).
        internal virtual Vector2 Offset()
        {
            var t = style.translate;
            if (t.keyword != StyleKeyword.Undefined) return new Vector2(0, 0);
            return new Vector2(BoxLayout.Len(t.value.x, rect.width) ?? 0, BoxLayout.Len(t.value.y, rect.height) ?? 0);
        }

        internal bool Displayed => !(style.display.keyword == StyleKeyword.Undefined && style.display.value == DisplayStyle.None);

        DisplayStyle IResolvedStyle.display => Displayed ? DisplayStyle.Flex : DisplayStyle.None;
        Visibility IResolvedStyle.visibility =>
            style.visibility.keyword == StyleKeyword.Undefined ? style.visibility.value : parent?.resolvedStyle.visibility ?? Visibility.Visible;
        float IResolvedStyle.width => rect.width;
        float IResolvedStyle.height => rect.height;

        public void MarkDirtyRepaint() => repaint = true;

        // ----- events -----

        public void RegisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
        {
            callbacks ??= new List<Callback>();
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            // The same callback for the same phase is registered once, as in the engine.
            foreach (var c in callbacks) if (c.type == typeof(T) && c.trickle == trickle && c.original.Equals(callback)) return;
            callbacks.Add(new Callback(typeof(T), callback, trickle, e => callback((T)e)));
        }

        public void UnregisterCallback<T>(EventCallback<T> callback, TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where T : EventBase<T>, new()
        {
            bool trickle = useTrickleDown == TrickleDown.TrickleDown;
            callbacks?.RemoveAll(c => c.type == typeof(T) && c.trickle == trickle && c.original.Equals(callback));
        }

        /// <summary>Dispatches e to its target (this element when none is set). As in the engine, nothing is
        /// dispatched while the target is not on a panel.</summary>
        public void SendEvent(EventBase e)
        {
            var target = e.target as VisualElement ?? this;
            if (target.elementPanel != null) Dispatcher.Dispatch(e, target);
        }

        // The element's own reaction to an event reaching it (the engine's default actions), before its callbacks.
        internal virtual void HandleEvent(EventBase e) { }

        public void CapturePointer(int pointerId) => elementPanel?.Capture(pointerId, this);
        public void ReleasePointer(int pointerId) { if (HasPointerCapture(pointerId)) elementPanel.Capture(pointerId, null); }
        public bool HasPointerCapture(int pointerId) => elementPanel != null && elementPanel.Captor(pointerId) == this;

        // ----- scheduler -----

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action timerUpdateEvent) =>
            schedule.Execute(_ => timerUpdateEvent?.Invoke());

        IVisualElementScheduledItem IVisualElementScheduler.Execute(Action<TimerState> timerUpdateEvent)
        {
            var item = new ScheduledItem(this, timerUpdateEvent);
            item.Resume();
            return item;
        }

        /// <summary>
        /// Unity's VisualElement.ToString also appends the layout rect and the world bound, while
        /// this stub gives only the type and the name.
        /// </summary>
        public override string ToString() => $"{GetType().Name} {name}";
    }

    sealed class Callback
    {
        internal readonly Type type;
        internal readonly Delegate original;
        internal readonly bool trickle;
        internal readonly Action<EventBase> invoke;
        internal Callback(Type type, Delegate original, bool trickle, Action<EventBase> invoke)
        {
            this.type = type; this.original = original; this.trickle = trickle; this.invoke = invoke;
        }
    }

    /// <summary>Depth-first search of an element's subtree (the element itself included) by type, name and class.</summary>
    public struct UQueryBuilder<T> where T : VisualElement
    {
        readonly VisualElement root;
        readonly string name, className;

        internal UQueryBuilder(VisualElement root, string name, string className) { this.root = root; this.name = name; this.className = className; }

        public List<T> ToList() { var l = new List<T>(); Walk(root, l, false); return l; }
        public T First() { var l = new List<T>(); Walk(root, l, true); return l.Count > 0 ? l[0] : null; }
        public void ForEach(Action<T> action) { foreach (var e in ToList()) action(e); }

        bool Walk(VisualElement e, List<T> into, bool firstOnly)
        {
            if (e is T t && (name == null || e.name == name) && (className == null || e.ClassListContains(className)))
            {
                into.Add(t);
                if (firstOnly) return true;
            }
            foreach (var k in e.kids) if (Walk(k, into, firstOnly)) return true;
            return false;
        }
    }
}
