/*
 * Runs one scrolling news ticker. The static Say and Hold calls go to the most recently built
 * instance, which keeps a short queue of one-off messages and one held message that plays whenever
 * the queue is empty. A scheduled Tick slides the label leftward from the track's right edge and
 * moves to the next item once the label has fully left the track. Geometry changes keep the bar
 * inside the spacer, or move it below the parent when the spacer is too narrow, inset to clear
 * nearby panels. Mouse hover pauses scrolling, and non-mouse taps toggle the pause.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    public sealed class News
    {
        /// <summary>
        /// Spacer width below which Place moves the bar beneath the parent.
        /// </summary>
        const float MinInRow = 180f;
        const float SpeedWide = 85f;
        const float SpeedNarrow = 65f;
        /// <summary>
        /// Panel width that picks SpeedWide over SpeedNarrow in Play.
        /// </summary>
        const float Narrow = 600f;
        /// <summary>
        /// Queue cap; SayHere drops the oldest queued entries beyond it.
        /// </summary>
        const int QueueMax = 6;

        /// <summary>
        /// Target of the static Say and Hold calls; each new News replaces it, and it is cleared
        /// when that instance detaches.
        /// </summary>
        static News current;

        public readonly VisualElement El;
        readonly VisualElement bar;
        readonly VisualElement track;
        readonly Label msg;
        readonly List<Item> queue;
        /// <summary>
        /// Persistent message; playing can be this same object, and then new Say text takes over at
        /// once.
        /// </summary>
        Item held;
        Item playing;
        /// <summary>
        /// Label's x translation in track space; NaN means freshly started, so Tick puts it at the
        /// track's right edge once layout widths are known.
        /// </summary>
        float offset;
        float speed;
        bool paused;
        bool below;

        sealed class Item
        {
            public string Text;
            public string Kind;
        }

        public News()
        {
            El = new VisualElement { pickingMode = PickingMode.Ignore };
            bar = new VisualElement();
            track = new VisualElement();
            msg = new Label { enableRichText = false, pickingMode = PickingMode.Ignore };
            queue = new List<Item>();
            El.AddToClassList("kto-spacer");
            bar.AddToClassList("kto-newsbar");
            track.AddToClassList("news-track");
            track.pickingMode = PickingMode.Ignore;
            msg.AddToClassList("news-msg");
            track.Add(msg);
            bar.Add(track);
            El.Add(bar);
            // Stays hidden until Play shows it.
            bar.style.display = DisplayStyle.None;

            bar.RegisterCallback<PointerEnterEvent>(e => { if (e.pointerType == PointerType.mouse) paused = true; });
            bar.RegisterCallback<PointerLeaveEvent>(e => { if (e.pointerType == PointerType.mouse) paused = false; });
            bar.RegisterCallback<PointerUpEvent>(e =>
            {
                // Mouse pausing comes from hover, so taps toggle pause only for touch or pen, and
                // only while something is playing.
                if (e.pointerType == PointerType.mouse || playing == null) return;
                paused = !paused;
                bar.EnableInClassList("paused", paused);
            });
            El.RegisterCallback<GeometryChangedEvent>(_ => Place());

            current = this;
            El.RegisterCallback<DetachFromPanelEvent>(_ => { if (current == this) current = null; });
            // Every(0) runs Tick on each scheduler update; deltaTime is in milliseconds, so it is
            // converted to seconds.
            El.schedule.Execute(t => Tick(t.deltaTime / 1000f)).Every(0);
        }

        public static void Say(string text, string kind = null) { current?.SayHere(text, kind); }
        public static void Hold(string text, string kind = null) { current?.HoldHere(text, kind); }

        void SayHere(string text, string kind)
        {
            var t = (text ?? "").Trim();
            if (t.Length == 0) return;
            // Ignores text that is already queued or is playing as a Say item; matching held text
            // does not block it.
            if ((playing != null && playing != held && playing.Text == t) || queue.Exists(q => q.Text == t)) return;
            queue.Add(new Item { Text = t, Kind = kind });
            while (queue.Count > QueueMax) queue.RemoveAt(0);
            // A held message gives way at once to newly queued text.
            if (playing == null || playing == held) Next();
        }

        void HoldHere(string text, string kind)
        {
            var t = (text ?? "").Trim();
            // Empty text clears the hold; if the held item was on screen, the bar moves to the
            // queue or hides.
            if (t.Length == 0)
            {
                if (held == null) return;
                bool wasPlaying = playing == held;
                held = null;
                if (wasPlaying) Next();
                return;
            }
            if (held != null && held.Text == t && held.Kind == kind) return;
            // Held text that is scrolling now is updated in place, without restarting the scroll.
            if (held != null && playing == held)
            {
                held.Text = t;
                held.Kind = kind;
                Show(held);
                return;
            }
            held = new Item { Text = t, Kind = kind };
            // If a Say item is playing, the held message waits until Next finds the queue empty.
            if (playing == null) Next();
        }

        /// <summary>
        /// Queued items play first in arrival order, then the held message; with neither, the bar
        /// hides. A held message replays after each pass because Tick calls this again.
        /// </summary>
        void Next()
        {
            if (queue.Count > 0)
            {
                var item = queue[0];
                queue.RemoveAt(0);
                Play(item);
                return;
            }
            if (held != null) { Play(held); return; }
            playing = null;
            msg.text = "";
            bar.style.display = DisplayStyle.None;
        }

        void Play(Item item)
        {
            playing = item;
            Show(item);
            paused = false;
            bar.RemoveFromClassList("paused");
            bar.style.display = DisplayStyle.Flex;
            offset = float.NaN;
            // Without a panel the width is taken as wide.
            var width = El.panel != null ? El.panel.visualTree.layout.width : Narrow + 1f;
            bool wide = width > Narrow;
            // Speed grows with the backlog: 3 queued gives 85 × 1.9 = 161.5; from 4 queued on, 1 +
            // 1.2 = 2.2 is capped at 2.
            speed = (wide ? SpeedWide : SpeedNarrow) * Mathf.Min(2f, 1f + queue.Count * 0.3f);
        }

        void Show(Item item)
        {
            msg.text = item.Text;
            // At most one kind class stays on; a null or unknown kind clears all three.
            foreach (var cls in new[] { "win", "lose", "warn" })
                bar.EnableInClassList(cls, item.Kind == cls);
        }

        void Tick(float dt)
        {
            if (playing == null) return;
            var trackWidth = track.layout.width;
            var msgWidth = msg.layout.width;
            // Layout is not resolved yet, so Tick waits instead of animating with bad widths.
            if (float.IsNaN(trackWidth) || float.IsNaN(msgWidth) || trackWidth <= 0f || msgWidth <= 0f) return;
            if (float.IsNaN(offset)) offset = trackWidth;
            else if (!paused) offset -= speed * Mathf.Min(dt, 0.1f);
            msg.style.translate = new Translate(offset, 0f);
            // The item ends once the label's right edge passes the track's left edge.
            if (offset < -msgWidth) Next();
        }

        void Place()
        {
            var parent = El.parent;
            if (parent == null) return;
            bool narrow = El.layout.width < MinInRow;
            // Returns early only when the bar stays inline; while below, every geometry change
            // recomputes the insets.
            if (narrow == below && !below) return;
            below = narrow;
            bar.EnableInClassList("below", below);
            if (!below)
            {
                if (bar.parent != El) El.Add(bar);
                bar.style.left = bar.style.right = bar.style.top = StyleKeyword.Null;
                return;
            }
            if (bar.parent != parent) parent.Add(bar);

            // Walks up to the kto-base ancestor, which is searched for panels the bar must avoid.
            var root = parent.parent;
            while (root != null && !root.ClassListContains("kto-base")) root = root.parent;

            // World-space strip where the bar will sit, 6 units under the parent's bottom and 26
            // tall.
            var band = new Rect(0f, parent.worldBound.yMax + 6f, parent.worldBound.width, 26f);
            float left = 10f, right = 10f;
            foreach (var (cls, onLeft) in new[] { ("kto-side", true), ("kto-lanes", true), ("kto-roomcard", false) })
            {
                var other = root?.Q(className: cls);
                if (other == null || other.resolvedStyle.display == DisplayStyle.None) continue;
                if (!other.worldBound.Overlaps(band)) continue;
                var r = other.worldBound;
                // Example: parent at x=100 and a side panel ending at x=250 give left = 250 − 100
                // + 8 = 158.
                if (onLeft) left = Mathf.Max(left, r.xMax - parent.worldBound.x + 8f);
                else right = Mathf.Max(right, parent.worldBound.xMax - r.xMin + 8f);
            }
            bar.style.left = left;
            bar.style.right = right;
            // Parent-local top, using the same 6-unit gap as the band.
            bar.style.top = parent.layout.height + 6f;
        }
    }
}
