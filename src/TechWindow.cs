using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
// Research lab: the levelable tree (each node researches to a higher
// level, tech.js) and its in-progress queue, which finishes free once
// it's nearly done.
public class TechWindow
{
	static string instantTech;

	// Chosen instant level count per tech, kept between redraws.
	readonly Dictionary<string, int> instantChoice = new Dictionary<string, int>();

	// Horizontal pan per branch, kept across redraws.
	readonly Dictionary<string, float> branchScroll = new Dictionary<string, float>();

	static string tab = "all";		// base.js research-tab
	ScrollView body;
	JObject data;
	string notice, error, loadError;
	bool freeShown;
	long heldAt;		// when a slider drag began, redraws wait for it.

	const float NodeW = 190, GapX = 12;

	public static void Open() => new TechWindow().Show();

	// Jump straight into one branch tab (Roadmap idea tree opens Forge).
	public static void OpenBranch(string branch) { tab = branch; Open(); }

	void Show()
	{
		body = Window.Open(Tr.T("game.tech.title"));
		body.schedule.Execute(Tick).Every(1000);
		Load();
	}

	async Task Load()
	{
		try
		{
			data = await Api.Get("/api/base");
			// A load that works again clears its own earlier failure, not an action's error.
			if (error == loadError) error = null;
			loadError = null;
		}
		catch (ApiException e) { error = loadError = e.Message; }
		Render();
	}

	async Task Do(string path, object payload)
	{
		var r = await Ui.Call(() => Api.Post(path, payload));
		notice = r.text;
		error = r.error;
		await Load();
	}

	// The whole research queue: "slots" when present, else the single
	// in-progress job, soonest finish first.
	static List<JObject> Jobs(JObject r) =>
		((r["slots"] as JArray)?.Cast<JToken>() ?? new[] { r["inProgress"] })
			.OfType<JObject>().OrderBy(j => (long)j["finishAt"]).ToList();

	void Render()
	{
		// Don't rebuild while someone's holding the slider, a redraw would
		// replace the element under the pointer.
		if (heldAt > 0 && Ui.Now - heldAt < 20000) return;
		// Cleared here so the next hold starts fresh after a redraw that got through.
		heldAt = 0;
		// The vertical offset is kept across Clear so a redraw doesn't jump back to the top.
		var scroll = body.scrollOffset;
		body.Clear();
		if (error != null) body.Add(Ui.Text(error, "error"));
		if (notice != null) body.Add(Ui.Text(notice, "notice"));
		var r = data?["research"] as JObject;
		if (r == null) return;
		var nodes = (r["tree"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
		var jobs = Jobs(r);

		// Header chips: lab level, progress, bonuses and parallel lines.
		var head = Ui.Row("chips");
		head.Add(Ui.Chip(Tr.T("game.tech.lab") + " " + Tr.T("game.level.short", ("n", Tr.Num((double?)r["laboratoriumLevel"] ?? 1)))));
		head.Add(Ui.Chip(string.Format("{0}/{1} {2}", r["researched"], r["total"], Tr.T("game.tech.researched"))));
		var bonuses = (r["bonusLines"] as JArray)?.Select(x => (string)x).ToList() ?? new List<string>();
		foreach (var b in bonuses) head.Add(Ui.Chip(b));
		if (bonuses.Count == 0) head.Add(Ui.Chip(Tr.T("game.tech.noBonus")));
		int lines = (int?)r["researchLines"] ?? 1;
		if (lines >= 2) head.Add(Ui.Chip(Tr.T("game.tech.lines", ("used", jobs.Count), ("max", lines))));
		body.Add(head);

		// Tick redraws once the head job enters the 300 second window and freeShown is still
		// false. Setting it in AddFinishButtons stops that redraw from repeating every second.
		freeShown = false;			// rebuilt below, a finish change re-renders too.
		foreach (var job in jobs)
		{
			var node = nodes.FirstOrDefault(n => (string)n["id"] == (string)job["techId"]);
			// Same shape as the per-node label, "Energy production · → 3".
			var name = node != null
				? Tr.T("game.tech.toLevel", ("name", (string)node["name"]), ("level", (int)node["level"] + 1))
				: (string)job["techId"];
			var row = Ui.Row("progress", Ui.Text(name), Ui.Eta((long)job["finishAt"]));
			// Only the head can cut the clock, later queue entries count
			// down in place until they become the head.
			if (job == jobs[0]) AddFinishButtons(row, (long)job["finishAt"]);
			body.Add(row);
		}

		// Branch tab row + the selected branch's banner and tree (or all of
		// them). base.js drawRoadmap / research-tab.

		var branches = r["branches"] as JObject ?? new JObject();
		var order = branches.Properties().Select(p => p.Name).ToList();
		// A remembered tab that the server no longer lists falls back to "all".
		if (tab != "all" && !order.Contains(tab)) tab = "all";

		var tabs = new[] { "all" }.Concat(order).ToList();
		var tabRow = Ui.Tabs(tabs.Select(id => (id, TabLabel(r, branches, id))),
			tab, id => { tab = id; Render(); });

		// Per-branch hue, base.js RESEARCH_TAB_COLORS, tints each option below tech.css.
		
		for (int i = 0; i < tabRow.childCount && i < tabs.Count; i++)
			tabRow[i].AddToClassList("b-" + tabs[i]);
		body.Add(tabRow);

		foreach (var id in order.Where(id => tab == "all" || id == tab))
		{
			var box = new VisualElement();
			box.AddToClassList("tech-banner");
			box.AddToClassList("b-" + id);
			box.Add(Ui.Text(((string)branches[id]?["name"] ?? id).ToUpperInvariant(), "tech-banner-name"));
			box.Add(Ui.Text((string)branches[id]?["desc"], "tech-banner-desc"));
			body.Add(box);
			body.Add(Graph(id, nodes.Where(n => (string)n["branch"] == id).ToList(), jobs, nodes));
		}
		body.scrollOffset = scroll;
	}

	// base.js renderBranchGraph, rows are dependency depth, a parent sits
	// centred over the span of its children so links stay short.
	VisualElement Graph(string branch, List<JObject> nodes,
		List<JObject> jobs, List<JObject> tree)
	{
		var byId = nodes.ToDictionary(n => (string)n["id"]);
		var children = nodes.ToDictionary(n => (string)n["id"], _ => new List<JObject>());
		var roots = new List<JObject>();
		foreach (var n in nodes)
		{
			var req = (string)(n["requires"] as JObject)?["tech"];
			// A requirement outside this branch, or one naming an unknown id, makes the node a
			// root here.
			if (req != null && byId.ContainsKey(req)) children[req].Add(n);
			else roots.Add(n);
		}

		// Per-node column offset, a step is the card plus gap, keeps siblings
		// aligned while still letting a lone child sit over one parent of two.
		var slot = new Dictionary<string, float>();
		var depth = new Dictionary<string, int>();
		int next = 0;
		// Recursive layout: a leaf takes the next free column, a parent takes the midpoint of its
		// first and last child. Three leaves under one root give slots 0, 1, 2 and the root 1; a
		// lone child under a parent gives both the same slot.
		float Place(JObject n, int d)
		{
			var id = (string)n["id"];
			depth[id] = d;
			var kids = children[id];
			float s;
			if (kids.Count == 0) s = next++;
			else
			{
				// Children are placed before the parent's slot is set, so every leaf under this
				// node has already taken a column from next.
				var ks = kids.Select(k => Place(k, d + 1)).ToList();
				s = (ks[0] + ks[ks.Count - 1]) / 2;
			}
			slot[id] = s;
			return s;
		}
		foreach (var n in roots) Place(n, 0);

		var scroller = new ScrollView(ScrollViewMode.Horizontal)
		{
			verticalScrollerVisibility = ScrollerVisibility.Hidden,
			nestedInteractionKind = ScrollView.NestedInteractionKind.ForwardScrolling
		};
		scroller.AddToClassList("tech-scroll");
		// Horizontal tree, a wheel turn is vertical, so the panel got the
		// event and never panned. Sideways on a tilt or shift+wheel, the
		// rest scrolls the panel.
		scroller.RegisterCallback<WheelEvent>(e =>
		{
			// Shift or a mostly sideways delta pans the tree. Otherwise the outer window scrolls,
			// and the event is stopped so both never move at once.
			bool horizontal = e.shiftKey || Mathf.Abs(e.delta.x) > Mathf.Abs(e.delta.y);
			// Whichever axis is larger supplies the amount, scaled by the outer view's wheel step.
			float d = (Mathf.Abs(e.delta.x) > Mathf.Abs(e.delta.y) ? e.delta.x : e.delta.y) * body.mouseWheelScrollSize;
			if (horizontal) Nudge(scroller, d, 0);
			else Nudge(body, 0, d);
			e.StopImmediatePropagation();
		}, TrickleDown.TrickleDown);
		var graph = new VisualElement();
		graph.AddToClassList("tech-graph");
		// The width covers next columns minus the trailing gap, at least one column. Three leaves
		// give 3 * 202 - 12 = 594.
		graph.style.width = Mathf.Max(1, next) * (NodeW + GapX) - GapX;
		scroller.Add(graph);

		var cards = new Dictionary<string, VisualElement>();	// links read these bounds.
		// An empty branch has no depths, so maxDepth stays 0 and a single empty row is drawn.
		int maxDepth = depth.Count > 0 ? depth.Values.Max() : 0;
		for (int d = 0; d <= maxDepth; d++)
		{
			var rowEl = new VisualElement();
			rowEl.AddToClassList("tech-row");
			float at = 0;
			foreach (var n in nodes.Where(x => depth[(string)x["id"]] == d)
				.OrderBy(x => slot[(string)x["id"]]))
			{
				var id = (string)n["id"];
				var g = Card(n, jobs);
				g.AddToClassList("tech-node");
				// Step off the PREVIOUS card's right edge rather than holding a
				// constant footprint, so a lone child sits between two parents.
				g.style.width = NodeW;
				// With NodeW 190 and GapX 12 one slot step is 202, so slot 1.5 lands at 303. The
				// margin is measured from the previous card's right edge (at), so for slots 0 and
				// 1.5 the second card gets 303 - 190 = 113.
				float left = slot[id] * (NodeW + GapX);
				g.style.marginLeft = left - at;
				at = left + NodeW;
				cards[id] = g;
				rowEl.Add(g);
			}
			graph.Add(rowEl);
		}

		// Links run from the parent card's underside to the child card's top.
		// The layer is pick-ignored so it never catches a hit test, and the
		// level pills are positioned from the measured card bounds.

		var links = new VisualElement { pickingMode = PickingMode.Ignore };
		links.AddToClassList("tech-links");
		graph.Insert(0, links);		// behind its own cards.

		var levels = tree.ToDictionary(n => (string)n["id"], n => (int?)n["level"] ?? 0);
		var labels = new List<(Label, string, string)>();		// needs which id unlocks.
		foreach (var n in nodes)
		{
			var req = (string)(n["requires"] as JObject)?["tech"];
			// A link is drawn only when both cards are in this graph, because the drawing reads
			// both bounds.
			if (req == null || !cards.ContainsKey(req)) continue;
			// A tech missing from the whole tree counts as unmet. The required level defaults to
			// 0, so a requirement with no level is met once the tech exists.
			bool met = levels.TryGetValue(req, out var t) && t >= ((int?)(n["requires"] as JObject)?["level"] ?? 0);
			var pill = Ui.Text(Tr.T("game.level.short", ("n", (string)(n["requires"] as JObject)?["level"])), met ? "tech-req met" : "tech-req");
			pill.pickingMode = PickingMode.Ignore;
			links.Add(pill);
			labels.Add((pill, req, (string)n["id"]));
		}

		links.generateVisualContent += ctx =>
		{
			var p = ctx.painter2D;
			p.lineWidth = 2;
			foreach (var (pill, fromId, toId) in labels)
			{
				// Bounds are read when painting, so the lines follow the cards once layout has
				// run.
				var a = links.WorldToLocal(cards[fromId].worldBound);
				var b = links.WorldToLocal(cards[toId].worldBound);
				var outEdge = new Vector2(a.center.x, a.yMax);		// from's underside.
				var inEdge = new Vector2(b.center.x, b.yMin);			// to's top.
				float mid = (outEdge.y + inEdge.y) / 2;		// control point under the pill.
				p.strokeColor = pill.ClassListContains("met") ? new Color32(77, 163, 255, 255) : new Color32(67, 82, 106, 255);
				p.BeginPath();
				p.MoveTo(outEdge);
				p.BezierCurveTo(new Vector2(outEdge.x, mid), new Vector2(inEdge.x, mid), inEdge);
				p.Stroke();
			}
		};

		// Once the viewport has a size, scroll to where this branch was left
		// or centre on its first root.
		var centred = false;
		graph.RegisterCallback<GeometryChangedEvent>(_ =>
		{
			// Centring waits for a real viewport width; before that the offset would be computed
			// against 0.
			if (!centred && roots.Count > 0 && cards.TryGetValue((string)roots[0]["id"], out var _))
				if (scroller.contentViewport.layout.width > 0)
				{
					centred = true;
					// Land where this branch was left, else on its spine.
					float target = branchScroll.TryGetValue(branch, out var kept)
						? kept
						: slot[(string)roots[0]["id"]] * (NodeW + GapX) + NodeW / 2
							- scroller.contentViewport.layout.width / 2;
					// Deferred a frame, the content size is not in this layout pass
					// yet and an offset set now lands before it.
					scroller.schedule.Execute(() =>
					{
						scroller.scrollOffset = new Vector2(Mathf.Max(0, target), 0);
						// Remember where every drag leaves it so the next redraw
						// puts it back instead of snapping to the spine.
						scroller.horizontalScroller.valueChanged += v => branchScroll[branch] = v;
					});
				}

			// The pills moved with the cards.

			foreach (var (pill, fromId, toId) in labels)
			{
				var a = links.WorldToLocal(cards[fromId].worldBound);
				var b = links.WorldToLocal(cards[toId].worldBound);
				// The pill sits just right of the midpoint between the two cards' centres, halfway
				// down the gap, nudged up by 8 to centre roughly on the curve.
				pill.style.left = (a.center.x + b.center.x) / 2 + 4;
				pill.style.top = (a.yMax + b.yMin) / 2 - 8;
			}

			links.MarkDirtyRepaint();		// and the lines with them, everyone moved.
		});

		return scroller;
	}

	// Scroll a view by a delta, clamped to its content.
	static void Nudge(ScrollView view, float dx, float dy)
	{
		float maxX = Mathf.Max(0, view.contentContainer.layout.width - view.contentViewport.layout.width);
		float maxY = Mathf.Max(0, view.contentContainer.layout.height - view.contentViewport.layout.height);
		view.scrollOffset = new Vector2(
			Mathf.Clamp(view.scrollOffset.x + dx, 0, maxX),
			Mathf.Clamp(view.scrollOffset.y + dy, 0, maxY));
	}

	static string TabLabel(JObject r, JObject branches, string id)
	{
		string name = id == "all" ? Tr.T("game.tech.tabAll") : (string)branches[id]?["name"];
		var prog = id == "all" ? (JToken)r : r["branchProgress"]?[id];
		if (prog == null) return name;
		int done = (int?)(id == "all" ? prog["researched"] : prog["done"]) ?? 0;
		int total = (int?)prog["total"] ?? 0;
		var era = (int?)prog["era"] ?? 1;
		return total == 0 && era > 1
			? name + " · " + Tr.T("game.tech.tabFromEra", ("era", Ui.Roman(era)))
			: $"{name} · {done}/{total}";
	}

	VisualElement Card(JObject n, List<JObject> jobs)
	{
		var el = new VisualElement();
		el.AddToClassList("card");
		int level = (int?)n["level"] ?? 0;
		int max = (int?)n["maxLevel"] ?? 0;
		var can = n["can"];
		el.AddToClassList((bool?)n["locked"] == true ? "locked"
			: level >= max ? "maxed"
			: (bool?)n["inProgress"] == true ? "active"
			: (bool?)can?["ok"] == true ? "available" : "blocked");
		el.Add(Ui.Text((string)n["name"], "name"));
		var status = Tr.T("game.tech.level",
			("level", level), ("max", max));
		var effect = (string)n["effectNow"];		// current combined value
		el.Add(Ui.Text(string.IsNullOrEmpty(effect) ? status
			: status + " · " + effect, "sub"));
		el.Add(Ui.Text(Tr.T("game.tech.perLevel",
			("effect", (string)n["effectPerLevel"])), "sub"));
		el.Add(Ui.Text((string)n["desc"], "desc"));

		var job = jobs.FirstOrDefault(j => (string)j["techId"] == (string)n["id"]);
		if (job != null)
		{
			var row = Ui.Row("progress", Ui.Eta((long)job["finishAt"]));
			row.Add(new Button(() => SpeedupWindow.Open("research")) { text = Tr.T("views3d.speedup.title") });
			el.Add(row);
		}
		else if (n["nextCost"] is not JObject cost)
			el.Add(Ui.Text(Tr.T("game.tech.maxed"), "ok"));
		else
		{
			el.Add(Ui.Text(Ui.Cost(cost) + " · " + BaseView.Duration((double?)n["nextSeconds"] ?? 0), "cost"));
			el.Add(Ui.Act(level > 0 ? Tr.T("game.tech.researchTo", ("level", level + 1))
				: Tr.T("game.tech.research"),
				() => Do("/api/base/research", new { type = (string)n["id"] }), can, "primary"));
		}

		// tech.js, instant gold complete when it can finish in one sitting.
		if ((n["instant"] as JArray)?.Count > 0)
		{
			var id = (string)n["id"];
			var ibtn = new Button(() => { instantTech = instantTech == id ? null : id; Render(); }) { text = Tr.T("views3d.panel.instant") };
			ibtn.AddToClassList("gold");
			el.Add(ibtn);
			if (instantTech == id) el.Add(InstantBlock(n, job));
		}

		return el;
	}

	// Free finish inside five minutes, the speedup window otherwise.
	void AddFinishButtons(VisualElement row, long finishAt)
	{
		// base.js canFreeFinishNow().
		if (Ui.Left(finishAt) <= Ui.FreeFinishSeconds)
		{
			freeShown = true;
			row.Add(Ui.Act(Tr.T("game.freeFinish"),
				() => Do("/api/base/finish-free", new { kind = "research" })));
		}
		else
		{
			row.Add(new Button(() => SpeedupWindow.Open("research")) { text = Tr.T("views3d.speedup.title") });
		}
	}

	VisualElement InstantBlock(JObject n, JObject job)
	{
		var id = (string)n["id"];
		var steps = (n["instant"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
		var goldTime = data["goldTime"] as JObject;
		// Counts the leading steps that fit the remaining gold time; with no goldTime every step
		// fits. This assumes the minutes rise with the step index.
		int affordable = steps.Count(s => ((double?)s["minutes"] ?? 0) <= ((double?)goldTime?["left"] ?? double.PositiveInfinity));
		var gold = Math.Floor((double?)data["gold"] ?? 0);
		int level = (int?)n["level"] ?? 0;
		var box = new VisualElement();
		box.AddToClassList("instant");
		box.Add(Ui.Row("instant-head",
			Ui.Text(Tr.T("views3d.panel.instantTarget", ("from", Tr.Num(level)), ("to", Tr.Num(level + 1))), "why"),
			job != null ? Ui.Eta((long)job["finishAt"]) : Ui.Text(Ui.Cost(steps[0]["cost"]), "cost")));
		var hintBox = Ui.Text("", "why");
		var row = Ui.Row("instant-acts",
			Btn(Tr.T("views3d.panel.instant"), 1, gold >= Gold(1) && affordable >= 1));
		if (affordable >= 2)
		{
			// views3d.js instant-research-levels slider.
			var last = Math.Min(affordable, Math.Max(2, instantChoice.TryGetValue(id, out var kept) ? kept : 2));
			var target = Ui.Text("", "instant-target");
			var cost = Ui.Text("", "cost");
			// Starts disabled; Refresh below sets its text, level count and enabled state from the
			// gold.
			var multi = Btn("", last, false);
			box.Add(Ui.Row("instant-head",
				Ui.Text(Tr.T("views3d.panel.instantLevels"), "why"), target));
			// With exactly two affordable levels there is nothing to choose, so the multi button
			// stays fixed at 2 with no slider.
			if (affordable > 2)
			{
				var slider = new SliderInt(2, affordable, SliderDirection.Horizontal) { value = last };
				slider.AddToClassList("instant-range");
				slider.RegisterValueChangedCallback(e =>
				{
					instantChoice[id] = e.newValue;
					Refresh(e.newValue);
				});
				// Hold the redraws while dragging, a render mid-drag would
				// rebuild the slider under the pointer.
				slider.RegisterCallback<PointerDownEvent>(_ => heldAt = Ui.Now, TrickleDown.TrickleDown);
				slider.RegisterCallback<PointerUpEvent>(_ => Release(), TrickleDown.TrickleDown);
				// A capture lost elsewhere still has to unlock
				// -- Release() no-ops when nothing is held.
				slider.RegisterCallback<PointerCaptureOutEvent>(_ => Release());
				box.Add(slider);
			}
			box.Add(cost);
			row.Add(multi);
			void Refresh(int k)
			{
				target.text = Tr.T("views3d.panel.instantTarget", ("from", Tr.Num(level)), ("to", Tr.Num(level + k)));
				// Step k-1 holds the totals for k levels at once, so cost and gold come from the
				// same entry.
				cost.text = Ui.Cost(steps[k - 1]["cost"]);
				multi.text = Tr.T("views3d.panel.instantMulti", ("n", Tr.Num(k))) + " · " + Tr.T("views3d.speedup.gold", ("n", Tr.Num(Gold(k))));
				multi.userData = k;
				multi.SetEnabled(gold >= Gold(k));
				hintBox.text = Hint(k);
			}
			Refresh(last);
		}
		else
			hintBox.text = affordable >= 1 ? Hint(1) : Tr.T("views3d.goldTime.over",
				("need", Tr.Num((double?)steps[0]["minutes"] ?? 0)),
				("left", Tr.Num((double?)goldTime?["left"] ?? 0)),
				("limit", Tr.Num((double?)goldTime?["limit"] ?? 60)));
		box.Add(row);
		box.Add(hintBox);
		if (goldTime != null)
			box.Add(Ui.Text(Tr.T("views3d.goldTime.left",
				("left", Tr.Num((double?)goldTime["left"] ?? 0)),
				("limit", Tr.Num((double?)goldTime["limit"] ?? 0))), "why"));
		return box;

		// k counts levels from 1, so step k-1 is that level count's entry.
		double Gold(int k) => (double?)steps[k - 1]["gold"] ?? 0;
		string Hint(int k) => gold >= Gold(k) ? ""
			: Tr.T("views3d.speedup.noGold", ("n", Tr.Num(Gold(k) - gold)));
		// Ladder button, the level and gold count sit in the button.
		Button Btn(string text, int levels, bool ok)
		{
			var b = new Button { text = text + " · " + Tr.T("views3d.speedup.gold", ("n", Tr.Num(Gold(levels)))) };
			b.userData = levels;
			b.clicked += async () =>
			{
				b.SetEnabled(false);		// double-submit with a stale `from` would 400.
				// Read at click time because Refresh rewrites userData as the slider moves.
				var chosen = (int)b.userData;
				// The choice and open panel are dropped before the request, so the reload draws
				// the node closed.
				instantChoice.Remove(id);
				instantTech = null;
				// Exactly the chosen number of steps and their gold.
				await Do("/api/base/instant-research", new { id, levels = chosen, gold = Gold(chosen) });
			};
			b.AddToClassList("gold");
			b.SetEnabled(ok);
			return b;
		}
	}

	void Release()
	{
		if (heldAt == 0) return;
		heldAt = 0;
		Render();
	}

	// Tick the countdowns, reload when one ends and redraw once the head
	// job enters the free-finish window.
	void Tick()
	{
		// A closed window, with no panel, or one that hasn't loaded yet, does nothing on the
		// timer.
		if (body.panel == null || data == null) return;
		// An ended countdown reloads from the server instead of only redrawing.
		if (Ui.TickEtas(body)) _ = Load();
		else if (!freeShown && data["research"] is JObject r
			&& Jobs(r).FirstOrDefault() is JObject j
			&& Ui.Left((long)j["finishAt"]) <= Ui.FreeFinishSeconds) Render();
	}
}
}
