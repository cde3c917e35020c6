#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit;

/// The resource strip: the live ledger, top of every base3d view. Silent
/// while no commander holds a base, and re-reading itself only when the
/// card its numbers came from does.
public class ResBar
{
    public readonly VisualElement El = new() { pickingMode = PickingMode.Ignore };
    string print;

    public void Update(JObject card)
    {
        var res = card?["resources"] as JObject;
        // Clearing the stamp too means the next card with resources always rebuilds, even if it
        // matches the last one shown.
        if (res == null) { El.Clear(); print = null; return; }

        var era = (int?)(card["era"] as JObject)?["current"];
        // A card without an era keeps the previous Session.Era instead of resetting it.
        Session.Era = era ?? Session.Era;
        var cap = ((double?)card["storageCap"]).GetValueOrDefault();
        var rates = card["production"] as JObject;
        var raw = card["raw"] as JObject;

        // Re-stamping the UI every frame would be the same kind of mistake
        // as rebuilding the room every frame: state, not refresh.
        var stamp = $"{Api.Lang}|{cap}|{res.ToString(Newtonsoft.Json.Formatting.None)}|{rates?.ToString(Newtonsoft.Json.Formatting.None)}|{raw?.ToString(Newtonsoft.Json.Formatting.None)}";
        // The stamp joins language, storage cap and the three JSON bodies, so a change in any of
        // them, including a language switch, rebuilds the strip. Identical cards cost one string
        // compare.
        if (stamp == print) return;
        print = stamp;

        El.Clear();
        foreach (var key in Keys)
        {
            // Amounts are floored, so 99.9 shows as 99 and, with a cap of 100, is not marked full.
            var n = Math.Floor(((double?)res[key]).GetValueOrDefault());
            var wait = Math.Floor(((double?)raw?[key]).GetValueOrDefault());
            var heavy = key == "wood" || key == "stone";
            // Wood and stone always show. Other resources are skipped while their amount is zero
            // and fewer than one raw unit is waiting.
            if (!heavy && n <= 0 && wait < 1) continue;
            var label = new Label(Tr.Compact(n)) { tooltip = Tr.T("common.res." + key) + ": " + Tr.Num(n) + (cap > 0 ? " / " + Tr.Num(cap) : "") };
            var cell = Ui.Row("res", Ui.Icon(Ui.ResIcon(key), 18f));
            var text = new VisualElement(); text.AddToClassList("res-text");
            text.Add(label);
            // Wood and stone get their production rate rounded to two places. Others get the raw
            // count only when at least one is waiting, otherwise no note.
            var rate = heavy ? Tr.T("views3d.base.res.rate", ("rate", Tr.Num(Math.Round(((double?)rates?[key]).GetValueOrDefault(), 2)))) : wait >= 1 ? Tr.T("views3d.base.res.raw", ("n", Tr.Num(wait))) : null;
            if (rate != null) text.Add(Ui.Text(rate, "res-note"));
            cell.Add(text);
            // A cap of zero or less means no limit, so nothing is ever marked full.
            if (cap > 0 && n >= cap) cell.AddToClassList("full");
            El.Add(cell);
        }
    }

    static readonly string[] Keys = { "wood", "stone", "coal", "oil", "gas", "metal", "uranium", "energy" };
}

/// Names over rooms. In 3D, every room of one game shapes up from the same
/// core hexagon — a group cannot be judged from the shape, so its NUMBER is
/// what tells one node from its fellows. The label is projected from 3D into
/// the panel; UIToolkit may read the scene, never own it.
public class RoomTags
{
    public readonly VisualElement Layer = new() { pickingMode = PickingMode.Ignore };
    readonly Dictionary<string, Badge> badges = new();
    readonly Dictionary<string, VisualElement> icons = new();
    readonly HashSet<string> seen = new();

    public RoomTags()
    {
        Layer.AddToClassList("kto-tags");
    }

    static readonly Dictionary<string, string> ResIcon = new()
    {
        ["wood"] = "drewno", ["stone"] = "kamien", ["coal"] = "wegiel", ["oil"] = "ropa",
        ["gas"] = "gaz", ["metal"] = "metal", ["uranium"] = "uran", ["energy"] = "energia",
    };

    class Badge : VisualElement
    {
        static readonly Color Fill = new(0.03137255f, 0.13333334f, 0.23529412f, 0.82f);
        static readonly Color Stroke = new Color32(0x8f, 0xe6, 0xff, 0xff);
        bool hex;
        readonly Label text = new() { pickingMode = PickingMode.Ignore };

        public Badge()
        {
            pickingMode = PickingMode.Ignore;
            AddToClassList("room-badge");
            text.AddToClassList("room-badge-text");
            Add(text);
            generateVisualContent += Draw;
        }

        public void Show(int n, bool isHex, Vector2 at, float size)
        {
            var label = n.ToString();
            if (text.text != label) text.text = label;
            // Repaint only when the shape changes. The label redraws itself when its text changes.
            if (hex != isHex) { hex = isHex; MarkDirtyRepaint(); }
            style.display = DisplayStyle.Flex;
            style.width = style.height = size;
            style.left = at.x - size / 2f;
            style.top = at.y - size / 2f;
            // The font is 44/128 of the badge size, so a 64 px badge gets 22 px text, never below
            // 6 px.
            text.style.fontSize = Mathf.Max(6f, size * 44f / 128f);
        }

        void Draw(MeshGenerationContext ctx)
        {
            var size = contentRect.width;
            if (size <= 0) return;
            // Shapes are laid out on a 128-unit grid scaled by k: a hexagon of radius 46, or a
            // diamond of 45.
            var k = size / 128f;
            var centre = new Vector2(size / 2f, size / 2f);
            var p = ctx.painter2D; p.BeginPath();
            if (hex)
            {
                for (var i = 0; i < 6; ++i)
                {
                    // Starting at 30° puts the corners at 90° and 270°, so the hexagon has points
                    // at top and bottom.
                    var angle = Mathf.Deg2Rad * (30f + i * 60f);
                    var point = centre + new Vector2(Mathf.Cos(angle), Mathf.Sin(angle)) * 46f * k;
                    if (i == 0) p.MoveTo(point); else p.LineTo(point);
                }
            }
            else
            {
                p.MoveTo(centre + new Vector2(0, -45f * k));
                p.LineTo(centre + new Vector2(45f * k, 0));
                p.LineTo(centre + new Vector2(0, 45f * k));
                p.LineTo(centre + new Vector2(-45f * k, 0));
            }
            p.ClosePath();
            p.fillColor = Fill;
            p.Fill();
            p.strokeColor = Stroke;
            p.lineWidth = 5f * k;
            p.Stroke();
        }
    }

    public void Update(RoomScene scene)
    {
        var cam = Camera.main;
        var panel = Layer.panel;
        // With no main camera, or before the layer is attached to a panel, the frame is skipped
        // and every tag keeps its last position.
        if (cam == null || panel == null) return;
        // The icon size is a share of the layer height. For example, 800 px gives 30.8, rounded to
        // 31 px.
        var icon = Mathf.Round(Layer.layout.height * BadgeShare);
        // The seen set is rebuilt every frame, and Drop then removes tags whose node has left the
        // scene.
        seen.Clear();
        foreach (var node in scene.Entities.Values)
        {
            seen.Add(node.Id);
            var top = node.T.position;

            // A node without a badge, or one behind the camera, only hides its badge. The element
            // is kept for reuse.
            if (node.Badge > 0 && Project(cam, panel, top + Vector3.up * node.BadgeY, out var centre))
            {
                if (!badges.TryGetValue(node.Id, out var badge))
                    Layer.Add(badges[node.Id] = badge = new Badge());
                // Size comes from 3D too: one world radius, measured along the
                // aim plane, so the badge is as big as the room every frame.
                Project(cam, panel, top + Vector3.up * node.BadgeY + cam.transform.up * node.BadgeSize, out var edge);
                badge.Show(node.Badge, node.Hex, centre, Mathf.Max(8f, Vector2.Distance(centre, edge)));
            }
            else if (badges.TryGetValue(node.Id, out var hidden)) hidden.style.display = DisplayStyle.None;

            if (node.Resource != null && Project(cam, panel, top + Vector3.up * (node.Top * node.T.lossyScale.y), out var at))
            {
                if (!icons.TryGetValue(node.Id, out var el))
                    Layer.Add(icons[node.Id] = el = Icon(node.Resource));
                el.style.display = DisplayStyle.Flex;
                el.style.width = el.style.height = icon;
                el.style.borderTopLeftRadius = el.style.borderTopRightRadius = el.style.borderBottomLeftRadius = el.style.borderBottomRightRadius = icon / 2f;
                el.style.left = at.x - icon / 2f;
                // The icon is lifted by 1.25 of its size so it clears the number below it.
                el.style.top = at.y - icon * 1.25f;
            }
            else if (icons.TryGetValue(node.Id, out var gone)) gone.style.display = DisplayStyle.None;
        }
        Drop(badges);
        Drop(icons);
    }

    void Drop<T>(Dictionary<string, T> tags) where T : VisualElement
    {
        // Keys are collected first because a dictionary cannot be changed while it is being
        // enumerated.
        List<string> gone = null;
        foreach (var key in tags.Keys)
            if (!seen.Contains(key)) (gone ??= new()).Add(key);
        if (gone == null) return;
        foreach (var key in gone) { tags[key].RemoveFromHierarchy(); tags.Remove(key); }
    }

    // Unity's screen is bottom-left, the panel's is top-left.
    static bool Project(Camera cam, IPanel panel, Vector3 world, out Vector2 at)
    {
        var screen = cam.WorldToScreenPoint(world);
        // The y value is flipped because Unity's screen origin is bottom-left and the panel's is
        // top-left.
        at = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screen.x, Screen.height - screen.y));
        // A positive z means the point is in front of the camera. Points behind it still project,
        // mirrored, so callers must check the result.
        return screen.z > 0;
    }

    const float BadgeShare = 0.0385f;

    // A packed box icon tags a node that runs nothing but still holds its
    // product in storage; it stays clear of the number, above it.
    static VisualElement Icon(string kind)
    {
        var el = new VisualElement { pickingMode = PickingMode.Ignore };
        el.AddToClassList("node-icon");
        // An unknown resource kind falls back to the "kamien" icon.
        var glyph = Ui.Icon(ResIcon.TryGetValue(kind, out var icon) ? icon : "kamien", 16f);
        glyph.style.width = glyph.style.height = new Length(66, LengthUnit.Percent);
        el.Add(glyph);
        return el;
    }
}
