// Stands in for the Unity engine: UI Toolkit layout, as a plain box model instead of the engine's flexbox.
using System;

namespace UnityEngine.UIElements
{
    // Column (default) or row flow; width/height in px or percent; margins, paddings and flex-grow; left/top/
    // right/bottom as offsets, or as placement for position absolute. Children of a column stretch to its
    // width; an auto height is the content's. Text is measured from character counts. A scroll view's auto
    // height is capped at the panel height. Enough for real, non-zero sizes; it does not match the engine.
    static class BoxLayout
    {
        /// <summary>A set length in px (percent of basis; null when unset, auto, or a percent of an unknown basis).</summary>
        internal static float? Len(StyleLength s, float? basis) =>
            s.keyword != StyleKeyword.Undefined ? null
            : s.value.unit == LengthUnit.Percent ? basis * s.value.value / 100f : s.value.value;

        static float Px(StyleLength s, float basis) => Len(s, basis) ?? 0;
        static bool Absolute(VisualElement e) => e.style.position.keyword == StyleKeyword.Undefined && e.style.position.value == Position.Absolute;
        static float Grow(VisualElement e) => e.style.flexGrow.keyword == StyleKeyword.Undefined ? e.style.flexGrow.value : 0;
        static bool Row(VisualElement e)
        {
            var d = e.style.flexDirection;
            return d.keyword == StyleKeyword.Undefined && (d.value == FlexDirection.Row || d.value == FlexDirection.RowReverse);
        }

        internal static void Run(Panel p)
        {
            var root = p.visualTree;
            Size(root, p.size.x, p.size.y, p.size.y);
            root.next = new Rect(0, 0, p.size.x, p.size.y);
        }

        // Lays out e's children for width w and height h (null: from content); returns e's height.
        static float Size(VisualElement e, float w, float? h, float panelH)
        {
            var s = e.style;
            float pl = Px(s.paddingLeft, w), pr = Px(s.paddingRight, w), pt = Px(s.paddingTop, w), pb = Px(s.paddingBottom, w);
            float cw = Math.Max(0, w - pl - pr);
            float? ch = h.HasValue ? Math.Max(0, h.Value - pt - pb) : null;
            float used = e is ScrollView sv ? Scroll(sv, cw, ch, pl, pt, panelH) : Flow(e, cw, ch, pl, pt, panelH);
            if (e is TextElement t) used = Math.Max(used, t.TextHeight());
            float height = h ?? used + pt + pb;
            foreach (var c in e.kids) if (c.Displayed && Absolute(c)) Place(c, w, height, pl, pt, panelH);
            return height;
        }

        static float Flow(VisualElement e, float cw, float? ch, float pl, float pt, float panelH)
        {
            bool row = Row(e);
            var (main, cross) = Pass(e, row, cw, ch, pl, pt, panelH, 0, 0);
            float? room = row ? cw : ch;
            float grow = 0;
            foreach (var c in e.kids) if (c.Displayed && !Absolute(c)) grow += Grow(c);
            if (room.HasValue && room.Value > main && grow > 0) (main, cross) = Pass(e, row, cw, ch, pl, pt, panelH, room.Value - main, grow);
            return row ? cross : main;
        }

        // Places the flow children one after another; free space is shared by flex-grow.
        static (float, float) Pass(VisualElement e, bool row, float cw, float? ch, float pl, float pt, float panelH, float free, float grow)
        {
            float main = 0, cross = 0;
            foreach (var c in e.kids)
            {
                if (!c.Displayed) { c.next = new Rect(0, 0, 0, 0); continue; }
                if (Absolute(c)) continue;
                var s = c.style;
                float ml = Px(s.marginLeft, cw), mr = Px(s.marginRight, cw), mt = Px(s.marginTop, cw), mb = Px(s.marginBottom, cw);
                float extra = grow > 0 ? free * Grow(c) / grow : 0;
                float w = Len(s.width, cw) ?? (row ? Intrinsic(c) : cw - ml - mr);
                float? fh = Len(s.height, ch);
                if (row) w += extra;
                else if (extra > 0) fh = c.next.height + extra;
                float hgt = Size(c, Math.Max(0, w), fh, panelH);
                float x = row ? pl + main + ml : pl + ml, y = row ? pt + mt : pt + main + mt;
                x += Len(s.left, cw) ?? -(Len(s.right, cw) ?? 0);
                y += Len(s.top, ch) ?? -(Len(s.bottom, ch) ?? 0);
                c.next = new Rect(x, y, Math.Max(0, w), hgt);
                if (row) { main += ml + w + mr; cross = Math.Max(cross, mt + hgt + mb); }
                else { main += mt + hgt + mb; cross = Math.Max(cross, ml + w + mr); }
            }
            return (main, cross);
        }

        // Position absolute: placed in the parent's box by left/top/right/bottom (padding corner otherwise).
        static void Place(VisualElement c, float w, float h, float pl, float pt, float panelH)
        {
            var s = c.style;
            float? l = Len(s.left, w), r = Len(s.right, w), t = Len(s.top, h), b = Len(s.bottom, h);
            float cw = Len(s.width, w) ?? (l.HasValue && r.HasValue ? Math.Max(0, w - l.Value - r.Value) : Intrinsic(c));
            float? fh = Len(s.height, h) ?? (t.HasValue && b.HasValue ? Math.Max(0, h - t.Value - b.Value) : null);
            float hgt = Size(c, cw, fh, panelH);
            c.next = new Rect(l ?? (r.HasValue ? w - r.Value - cw : pl), t ?? (b.HasValue ? h - b.Value - hgt : pt), cw, hgt);
        }

        // The width an element wants when not stretched: a set px width, else its content's.
        static float Intrinsic(VisualElement e)
        {
            var s = e.style;
            if (Len(s.width, null) is float set) return set;
            bool row = Row(e);
            float inner = 0;
            foreach (var c in e.kids)
            {
                if (!c.Displayed || Absolute(c)) continue;
                float cw = Intrinsic(c) + Px(c.style.marginLeft, 0) + Px(c.style.marginRight, 0);
                inner = row ? inner + cw : Math.Max(inner, cw);
            }
            if (e is TextElement t) inner = Math.Max(inner, t.TextWidth());
            return inner + Px(s.paddingLeft, 0) + Px(s.paddingRight, 0);
        }

        // A scroll view: the viewport fills the content box; the content takes its own size and sets the
        // scrollers' ranges (the offsets are clamped again to them).
        static float Scroll(ScrollView sv, float cw, float? ch, float pl, float pt, float panelH)
        {
            var vp = sv.contentViewport;
            var content = sv.contentContainer;
            bool across = sv.mode != ScrollViewMode.Vertical, down = sv.mode != ScrollViewMode.Horizontal;
            float contentW = across ? Math.Max(cw, Intrinsic(content)) : cw;
            float contentH = Size(content, contentW, null, panelH);
            float vh = ch ?? (down ? Math.Min(contentH, panelH) : contentH);
            content.next = new Rect(0, 0, contentW, contentH);
            vp.next = new Rect(pl, pt, cw, vh);
            sv.horizontalScroller.highValue = Math.Max(0, contentW - cw);
            sv.verticalScroller.highValue = Math.Max(0, contentH - vh);
            sv.scrollOffset = sv.scrollOffset;
            return vh;
        }
    }
}
