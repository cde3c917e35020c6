/*
 * Builds a refit screen that lays module tiles over a live 3D ship model and hosts an embedded
 * ship panel on the right. Build creates the layers, hands OnData to the embedded panel as its
 * data callback and schedules PlaceTiles on every scheduler tick. OnData picks the fleet's ship,
 * loads it into the scene and passes the refit data to SyncTiles, which creates, updates or
 * removes tiles. Each tick, PlaceTiles projects module anchors into reusable Placed records,
 * Declutter pushes overlapping tiles apart, and the results are written back to the elements. The
 * selected module is shared between tile clicks, SyncTiles and the panel highlight.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    // Modernizacja ekranem: model 3D na żywo + podpisy przy jego częściach, z prawej panel modernizacji (ta sama lista co w oknie).
    // Kliknięcie wybiera moduł: podświetla go w panelu i zaznacza podpis na modelu.
    public class RefitView
    {
        private readonly string fleetId;
        private readonly Action back;
        private VisualElement screen;
        private VisualElement tilesLayer;
        private VisualElement side;
        private Label title;
        private ShipWindow panel;
        private RefitScene scene;
        /// <summary>
        /// Tiles keyed by module id; an entry is removed once its id no longer appears in the refit
        /// data.
        /// </summary>
        private readonly Dictionary<string, (Button root, Label lvl, VisualElement fill, Label name)> tiles = new();

        /// <summary>
        /// Chosen on the first data that has modules, then changed only by tile clicks; SyncTiles
        /// never replaces it once it is set.
        /// </summary>
        private string selected;
        /// <summary>
        /// Aspect at the last framing; zero means not framed yet, so the first FitViewport always
        /// frames.
        /// </summary>
        private float framedAspect;
        private const int DeclutterSteps = 6;
        private const float TileGap = 4f;
        private const float Edge = 4f;
        /// <summary>
        /// Pool of records reused on every tick; it only grows, and just the first n entries are
        /// valid in a given pass.
        /// </summary>
        private readonly List<Placed> placed = new();

        public RefitView(string fleetId, Action back) { this.fleetId = fleetId; this.back = back; }

        public VisualElement Build(RefitScene refitScene)
        {
            scene = refitScene;
            screen = new VisualElement { pickingMode = PickingMode.Ignore };
            screen.AddToClassList("kto-refit");

            tilesLayer = new VisualElement { pickingMode = PickingMode.Ignore };
            tilesLayer.AddToClassList("refit-tiles");
            screen.Add(tilesLayer);

            var hud = new VisualElement();
            hud.AddToClassList("refit-hud");
            // The local named back shadows the field, so the lambda calls this.back to reach the
            // callback.
            var back = new Button(() => this.back()) { text = Tr.T("views3d.refit.back"), tooltip = Tr.T("views3d.refit.back.title") };
            var spin = new Button { text = Tr.T("views3d.refit.spin"), tooltip = Tr.T("views3d.refit.spin.title") };
            spin.clicked += () =>
            {
                scene.Spin = !scene.Spin;
                spin.EnableInClassList("on", scene.Spin);
                if (scene.Spin) scene.GetComponentInChildren<CameraOrbit>()?.ResumeSpin();
            };
            spin.EnableInClassList("on", scene.Spin);
            title = new Label(Tr.T("views3d.refit.title")) { name = "title" };
            hud.Add(Ui.Row("refit-buttons", back, spin));
            hud.Add(title);
            hud.Add(Ui.Text(Tr.T("views3d.refit.hint"), "why"));
            screen.Add(hud);

            side = new VisualElement();
            side.AddToClassList("refit-side");
            var scroll = new ScrollView { mouseWheelScrollSize = 80f };
            side.Add(scroll);
            screen.Add(side);

            // OnData receives the JSON the embedded panel hands it.
            panel = ShipWindow.Embed(scroll, fleetId, OnData);

            side.RegisterCallback<GeometryChangedEvent>(_ => FitViewport());
            // Every(0) repeats PlaceTiles on each scheduler tick, so tiles follow the spinning
            // model.
            screen.schedule.Execute(PlaceTiles).Every(0);
            return screen;
        }

        // Kamera rysuje tylko obszar na lewo od panelu; po wyraźnej zmianie proporcji kadrujemy model od nowa.
        private void FitViewport()
        {
            var root = screen.panel?.visualTree;
            if (root == null || root.layout.width <= 0) return;
            // u is the fraction of the screen width where the side panel starts; e.g. panel at
            // x=1344 on a 1920-wide root gives u=0.7 and a camera rect width of 0.703, slightly
            // under the panel. At u ≤ 0.3 the camera keeps full width.
            var u = Mathf.Clamp01(side.worldBound.xMin / root.layout.width);
            scene.Cam.rect = new Rect(0f, 0f, u > 0.3f ? Mathf.Min(1f, u + 0.003f) : 1f, 1f);
            // Skips reframing while the aspect stays within a log ratio of 0.15 of the framed one,
            // roughly ×0.86 to ×1.16; e.g. framed 1.6 and now 1.75 gives ln 1.094 ≈ 0.09, so no
            // reframe.
            if (framedAspect > 0 && Mathf.Abs(Mathf.Log(scene.Cam.aspect / framedAspect)) <= 0.15f) return;
            framedAspect = scene.Cam.aspect;
            scene.Frame(false);
        }

        private void OnData(JObject data)
        {
            var fleets = data["fleets"] as JArray;
            var fleet = fleets?.OfType<JObject>().FirstOrDefault(f => (string)f["id"] == fleetId);
            // Era defaults to 1 when the data has none.
            scene.SetEra((int?)data["era"]?["current"] ?? 1);
            // Uses the first unit of the fleet as the model, falling back to "krazownik" when the
            // fleet or its units are absent.
            var defId = (string)((fleet?["units"] as JArray)?.FirstOrDefault() as JObject)?["defId"] ?? "krazownik";
            // The display name comes from the matching shipyard entry, else the def id itself.
            var name = (string)(data["shipyard"]?["units"] as JArray)?.OfType<JObject>().FirstOrDefault(u => (string)u["id"] == defId)?["name"] ?? defId;
            title.text = fleet != null ? Tr.T("views3d.refit.title.named", ("name", name)) : Tr.T("views3d.refit.title");

            // Not awaited, so SyncTiles runs before the model is ready; until the scene has
            // anchors for them, PlaceTiles hides the tiles.
            _ = LoadShip(defId);
            SyncTiles(fleet?["refit"] as JObject);
        }

        private async System.Threading.Tasks.Task LoadShip(string defId)
        {
            await scene.SetShip(defId);
            // Records the current aspect so FitViewport does not reframe right after the ship
            // loads.
            framedAspect = scene.Cam.aspect;
        }

        private void SyncTiles(JObject refit)
        {
            var mods = (refit?["modules"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
            // ToList copies the stale ids first, since removing from the dictionary while
            // enumerating it would throw.
            foreach (var id in tiles.Keys.Where(id => mods.All(m => (string)m["id"] != id)).ToList())
            {
                tiles[id].root.RemoveFromHierarchy();
                tiles.Remove(id);
            }
            // Maximum level falls back from tierMaxLevel to maxLevel, then to 10.
            var max = (double?)refit?["tierMaxLevel"] ?? (double?)refit?["maxLevel"] ?? 10;
            var busy = (string)(refit?["inProgress"] as JObject)?["moduleId"];
            if (selected == null)
            {
                // Prefers the module being refitted, else the first module; with no modules
                // selected stays null.
                selected = busy ?? (string)mods.FirstOrDefault()?["id"];
                if (selected != null) panel.Highlight(selected);
            }
            foreach (var m in mods)
            {
                var id = (string)m["id"];
                if (!tiles.TryGetValue(id, out var t))
                {
                    var root = new Button { name = id };
                    root.AddToClassList("slot");
                    var tile = new VisualElement();
                    tile.AddToClassList("tile");
                    tile.Add(Ui.Icon("podzespoly/" + id, 40f));
                    var lvl = new Label();
                    lvl.AddToClassList("lv");
                    tile.Add(lvl);
                    root.Add(tile);
                    var bar = new VisualElement();
                    bar.AddToClassList("bar");
                    var fill = new VisualElement();
                    bar.Add(fill);
                    root.Add(bar);
                    var label = new Label();
                    label.AddToClassList("nm");
                    root.Add(label);
                    root.clicked += () =>
                    {
                        selected = id;
                        panel.Highlight(id);
                        // A click moves the "on" class to this tile alone.
                        foreach (var (k, v) in tiles) v.root.EnableInClassList("on", k == id);
                    };
                    tilesLayer.Add(root);
                    tiles[id] = t = (root, lvl, fill, label);
                }
                var lv = (int?)m["level"] ?? 0;
                t.name.text = (string)m["name"];
                t.root.tooltip = (string)m["desc"] ?? (string)m["name"];
                // Level 0 shows "+" and gets the "plus" class instead of a number.
                t.lvl.text = lv > 0 ? Tr.Num(lv) : "+";
                t.lvl.EnableInClassList("plus", lv == 0);
                // e.g. level 3 with max 10 fills 30%; Math.Max keeps a max of 0 from dividing by
                // zero.
                t.fill.style.width = Length.Percent((float)(100 * lv / Math.Max(1, max)));
                t.root.EnableInClassList("busy", busy == id);
                t.root.EnableInClassList("on", selected == id);
            }
        }

        // Podpisy idą za punktami kotwic na modelu; gdy część kadłuba jest po drugiej stronie, podpis dostaje klasę "behind" i nie łapie kliknięć.
        private void PlaceTiles()
        {
            var panel = screen.panel;
            var cam = scene?.Cam;
            if (panel == null || cam == null) return;

            var n = 0;
            foreach (var (id, t) in tiles)
            {
                if (!scene.Anchors.TryGetValue(id, out (Vector3 point, Vector3 normal) pair)) { t.root.style.display = DisplayStyle.None; continue; }
                var screenPt = cam.WorldToScreenPoint(pair.point);
                // A non-positive z means the anchor is behind the camera.
                if (screenPt.z <= 0) { t.root.style.display = DisplayStyle.None; continue; }
                var dir = (cam.transform.position - pair.point).normalized;
                // Screen y runs up from the bottom while panel y runs down, hence the flip before
                // converting.
                var pos = RuntimePanelUtils.ScreenToPanel(panel, new Vector2(screenPt.x, Screen.height - screenPt.y));
                if (placed.Count <= n) placed.Add(new Placed());
                var p = placed[n++];
                var r = t.root.layout;
                var tileLayout = t.root.Q(null, "tile")?.layout;
                var tileWidth = tileLayout?.width ?? 56f;
                p.El = t.root;
                p.X = p.Ax = pos.x;
                p.Y = p.Ay = pos.y;
                // Before layout has run, sizes fall back to 70×80 with a 56 tile width.
                p.W = r.width > 1f ? r.width : 70f;
                p.H = r.height > 1f ? r.height : 80f;
                // Top is half the tile width, so the anchor lands at the centre of the square tile
                // rather than the slot's top edge.
                p.Top = (tileWidth > 1f ? tileWidth : 56f) / 2f;
                // Counts as behind when the surface normal faces away from the camera or nearly
                // grazes it (dot below 0.12).
                p.Behind = Vector3.Dot(pair.normal, dir) < 0.12f;
            }
            var root = screen.panel.visualTree.layout;
            var sr = side.worldBound;
            // Tiles are kept within the area left of the side panel, or the whole root if the
            // panel has no position yet.
            var vw = sr.xMin > 0 ? sr.xMin : root.width;
            Declutter(n, vw, root.height);
            for (var i = 0; i < n; i++)
            {
                var q = placed[i];
                q.El.style.display = DisplayStyle.Flex;
                q.El.style.left = q.X - q.W / 2f;
                q.El.style.top = q.Y - q.Top;
                q.El.EnableInClassList("behind", q.Behind);
                q.El.pickingMode = q.Behind ? PickingMode.Ignore : PickingMode.Position;
                // Clears the element reference so the pooled record holds nothing between ticks.
                q.El = null;
            }
        }

        // Rozsuwa nachodzące na siebie podpisy; ten z tyłu ustępuje temu z przodu. Każdy zostaje w kadrze i nie dalej od swojego punktu niż o własny rozmiar.
        private void Declutter(int n, float vw, float vh)
        {
            // At most DeclutterSteps passes; each pass resolves every overlapping pair, then
            // clamps.
            for (var step = 0; step < DeclutterSteps; step++)
            {
                var hit = false;
                for (var a = 0; a < n; a++)
                    for (var b = a + 1; b < n; b++)
                    {
                        var A = placed[a];
                        var B = placed[b];
                        // Horizontal overlap including the gap; e.g. two 70-wide tiles with
                        // centres 50 apart give 70 + 4 − 50 = 24.
                        var ox = (A.W + B.W) / 2f + TileGap - Mathf.Abs(A.X - B.X);
                        if (ox <= 0) continue;
                        var ay = A.Y - A.Top;
                        var by = B.Y - B.Top;
                        var oy = Mathf.Min(ay + A.H, by + B.H) - Mathf.Max(ay, by) + TileGap;
                        if (oy <= 0) continue;

                        // Equal depth splits the push evenly; otherwise the tile that is behind
                        // takes all of it and the front one stays.
                        var shareA = A.Behind == B.Behind ? 0.5f : A.Behind ? 1f : 0f;
                        // Pushes along the axis with the smaller overlap, the shortest way to
                        // separate the pair.
                        if (ox < oy)
                        {
                            var dir = A.X <= B.X ? -1f : 1f;
                            A.X += dir * ox * shareA;
                            B.X -= dir * ox * (1f - shareA);
                        }
                        else
                        {
                            var dir = ay + A.H / 2f <= by + B.H / 2f ? -1f : 1f;
                            A.Y += dir * oy * shareA;
                            B.Y -= dir * oy * (1f - shareA);
                        }
                        hit = true;
                    }

                for (var i = 0; i < n; i++)
                {
                    var q = placed[i];
                    // Viewport clamps run first; the anchor clamps after them win, so a tile may
                    // leave the frame rather than drift more than its own size from its point.
                    q.X = Mathf.Max(q.W / 2f + Edge, Mathf.Min(vw - q.W / 2f - Edge, q.X));
                    q.Y = Mathf.Max(q.Top + Edge, Mathf.Min(vh - q.H + q.Top - Edge, q.Y));
                    q.X = Mathf.Max(q.Ax - q.W, Mathf.Min(q.Ax + q.W, q.X));
                    q.Y = Mathf.Max(q.Ay - q.H, Mathf.Min(q.Ay + q.H, q.Y));
                }
                // Stops early once a pass finds no overlap.
                if (!hit) break;
            }
        }

        /// <summary>
        /// X, Y track the working anchor position, Ax, Ay the projected one, W, H the slot size and
        /// Top the anchor's offset from the slot's top edge.
        /// </summary>
        private sealed class Placed
        {
            public Button El;
            public float X, Y, Ax, Ay, W, H, Top;
            public bool Behind;
        }
    }
}
