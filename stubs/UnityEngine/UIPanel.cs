// Stands in for the Unity engine: UI Toolkit panels, focus, picking, the scheduler and UIDocument.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public interface IPanel
    {
        VisualElement visualTree { get; }
        FocusController focusController { get; }
        /// <summary>The topmost pickable element under point (panel coordinates), or null.</summary>
        VisualElement Pick(Vector2 point);
    }

    public class FocusController
    {
        public VisualElement focusedElement { get; private set; }

        internal void Set(VisualElement e)
        {
            var old = focusedElement;
            if (old == e) return;
            focusedElement = e;
            if (old?.elementPanel != null) Dispatcher.Send(new FocusOutEvent(), old);
        }
    }

    /// <summary>A panel of a given size in panel units (y grows downwards). Its visualTree takes the whole
    /// size; UiScheduler.Tick runs its scheduled items, layout and repaint.</summary>
    public class Panel : IPanel
    {
        internal readonly List<ScheduledItem> items = new List<ScheduledItem>();
        readonly Dictionary<int, VisualElement> captured = new Dictionary<int, VisualElement>();
        internal readonly Dictionary<int, VisualElement> pressed = new Dictionary<int, VisualElement>();
        internal VisualElement hovered;
        internal bool followsScreen;

        public Panel(float width, float height)
        {
            size = new Vector2(width, height);
            visualTree = new VisualElement { name = "panel-root", pickingMode = PickingMode.Ignore };
            visualTree.SetPanel(this);
            UiScheduler.panels.Add(this);
        }

        /// <summary>Width and height; settable to resize (the next tick lays out again).</summary>
        public Vector2 size { get; set; }
        public VisualElement visualTree { get; }
        public FocusController focusController { get; } = new FocusController();

        public VisualElement Pick(Vector2 point) => Pick(visualTree, point);

        // Last children are drawn on top, so they are tried first. Display none and hidden subtrees are
        // skipped, a scroll viewport clips, and PickingMode.Ignore elements pass the point to their children.
        static VisualElement Pick(VisualElement e, Vector2 point)
        {
            if (!e.Displayed || e.resolvedStyle.visibility == Visibility.Hidden) return null;
            var box = e.worldBound;
            bool inside = box.Contains(point);
            if (!inside && e.parent is ScrollView) return null;
            for (int i = e.kids.Count - 1; i >= 0; i--)
            {
                var hit = Pick(e.kids[i], point);
                if (hit != null) return hit;
            }
            return inside && e.pickingMode == PickingMode.Position ? e : null;
        }

        internal VisualElement Captor(int pointerId) => captured.TryGetValue(pointerId, out var e) ? e : null;

        internal void Capture(int pointerId, VisualElement e)
        {
            var old = Captor(pointerId);
            if (e == null) captured.Remove(pointerId); else captured[pointerId] = e;
            if (old != null && old != e) Dispatcher.Send(new PointerCaptureOutEvent { pointerId = pointerId }, old);
        }

        // An element joining the panel brings its scheduled items; one leaving takes them, its focus and captures.
        internal void Adopt(VisualElement e) { if (e.items != null) items.AddRange(e.items); }

        internal void Forget(VisualElement e)
        {
            if (e.items != null) foreach (var i in e.items) items.Remove(i);
            if (focusController.focusedElement == e) focusController.Set(null);
            foreach (var id in new List<int>(captured.Keys)) if (captured[id] == e) captured.Remove(id);
            if (hovered == e) hovered = null;
        }

        // One frame: due scheduled items, then layout (again while GeometryChanged callbacks move things,
        // up to a few passes), then generateVisualContent for elements that need a repaint.
        internal void Update()
        {
            if (followsScreen) size = new Vector2(Screen.width, Screen.height);
            long now = UiScheduler.Now;
            foreach (var item in items.ToArray()) if (item.Due(now) && item.owner.elementPanel == this) item.Run(now);
            for (int pass = 0; pass < 5; pass++)
            {
                BoxLayout.Run(this);
                var changed = new List<(VisualElement e, Rect old)>();
                Publish(visualTree, changed);
                if (changed.Count == 0) break;
                foreach (var (e, old) in changed)
                    if (e.elementPanel == this) Dispatcher.Send(new GeometryChangedEvent { oldRect = old, newRect = e.rect }, e);
            }
            Repaint(visualTree);
        }

        static void Publish(VisualElement e, List<(VisualElement, Rect)> changed)
        {
            Rect a = e.rect, b = e.next;
            if (!(a.x.Equals(b.x) && a.y.Equals(b.y) && a.width.Equals(b.width) && a.height.Equals(b.height)))
            {
                changed.Add((e, a));
                e.rect = b;
                e.repaint = true;
            }
            foreach (var k in e.kids) Publish(k, changed);
        }

        static void Repaint(VisualElement e)
        {
            if (!e.Displayed) return;
            if (e.repaint && e.generateVisualContent != null)
            {
                e.repaint = false;
                try { e.generateVisualContent(new MeshGenerationContext()); }
                catch (Exception ex) { Debug.LogException(ex); }
            }
            foreach (var k in e.kids.ToArray()) Repaint(k);
        }

        internal void Close() => UiScheduler.panels.Remove(this);
    }

    public static class RuntimePanelUtils
    {
        /// <summary>Screen pixels (y from the top) to panel units: scaled by panel size over screen size.</summary>
        public static Vector2 ScreenToPanel(IPanel panel, Vector2 screenPosition)
        {
            var s = (panel as Panel)?.size ?? new Vector2(Screen.width, Screen.height);
            float sx = Screen.width > 0 ? s.x / Screen.width : 1, sy = Screen.height > 0 ? s.y / Screen.height : 1;
            return new Vector2(screenPosition.x * sx, screenPosition.y * sy);
        }
    }

    /// <summary>A component owning a panel the size of the screen; rootVisualElement fills it.</summary>
    public class UIDocument : MonoBehaviour
    {
        Panel docPanel;
        VisualElement root;

        public VisualElement rootVisualElement { get { Build(); return root; } }

        void Build()
        {
            if (root != null) return;
            docPanel = new Panel(Screen.width, Screen.height) { followsScreen = true };
            root = new VisualElement { name = "document-root", pickingMode = PickingMode.Ignore };
            root.style.flexGrow = 1;
            docPanel.visualTree.Add(root);
        }

        void Awake() => Build();

        void OnEnable()
        {
            Build();
            if (!UiScheduler.panels.Contains(docPanel)) UiScheduler.panels.Add(docPanel);
            if (root.parent == null) docPanel.visualTree.Add(root);
        }

        void OnDisable() => root?.RemoveFromHierarchy();

        void OnDestroy() => docPanel?.Close();
    }

    public interface IVisualElementScheduler
    {
        IVisualElementScheduledItem Execute(Action timerUpdateEvent);
        IVisualElementScheduledItem Execute(Action<TimerState> timerUpdateEvent);
    }

    /// <summary>Times in ms: start is the previous run (or the scheduling), now this run.</summary>
    public struct TimerState
    {
        public long start;
        public long now;
        public long deltaTime => now - start;
    }

    public interface IVisualElementScheduledItem
    {
        bool isActive { get; }
        IVisualElementScheduledItem StartingIn(long delayMs);
        IVisualElementScheduledItem Every(long intervalMs);
        void Pause();
        void Resume();
        void ExecuteLater(long delayMs);
    }

    // Runs once (or every interval) after its delay, only while its element is on a panel.
    sealed class ScheduledItem : IVisualElementScheduledItem
    {
        internal readonly VisualElement owner;
        readonly Action<TimerState> action;
        long start, delay, interval = -1, last = UiScheduler.Now;

        internal ScheduledItem(VisualElement owner, Action<TimerState> action) { this.owner = owner; this.action = action; }

        public bool isActive { get; private set; }
        public IVisualElementScheduledItem StartingIn(long delayMs) { delay = delayMs; return this; }
        public IVisualElementScheduledItem Every(long intervalMs) { interval = intervalMs; return this; }
        public void ExecuteLater(long delayMs) { delay = delayMs; Resume(); }

        public void Resume()
        {
            start = UiScheduler.Now;
            if (isActive) return;
            isActive = true;
            (owner.items ??= new List<ScheduledItem>()).Add(this);
            owner.elementPanel?.items.Add(this);
        }

        public void Pause()
        {
            if (!isActive) return;
            isActive = false;
            owner.items.Remove(this);
            owner.elementPanel?.items.Remove(this);
        }

        internal bool Due(long now) => isActive && now >= start + delay;

        internal void Run(long now)
        {
            if (interval >= 0) { start = now; delay = interval; }
            else Pause();
            var state = new TimerState { start = last, now = now };
            last = now;
            try { action?.Invoke(state); }
            catch (Exception ex) { Debug.LogException(ex); }
        }
    }

    /// <summary>Drives every panel; FrameLoop.Step calls Tick once a frame.</summary>
    public static class UiScheduler
    {
        internal static readonly List<Panel> panels = new List<Panel>();
        static readonly System.Diagnostics.Stopwatch clock = System.Diagnostics.Stopwatch.StartNew();
        internal static long Now => clock.ElapsedMilliseconds;

        /// <summary>Runs due scheduled items, lays out every panel (raising GeometryChangedEvent where a layout
        /// rect changed) and calls generateVisualContent where a repaint is due.</summary>
        public static void Tick()
        {
            foreach (var p in panels.ToArray()) p.Update();
        }
    }
}
