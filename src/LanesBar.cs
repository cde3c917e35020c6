/*
 * Shows a bar of in-progress work from a base JSON card: two lanes, one for building upgrades and
 * one for research, plus a repair tile. Update stores the card and turns each lane's jobs into a
 * list with one entry per owned line, padding unused lines with null. Draw rebuilds a lane only
 * when its text fingerprint changes. Only the job in a lane that finishes first gets an action
 * button, which either finishes it for free through the API and then redraws from a fresh card, or
 * opens the speedup window. Free, SpeedupHint, Builds and Research read the stored card, so they
 * rely on Update having stored one first.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// Buildings and research in two lanes, plus the repair job. A lane shows one
    /// slot for each line the base has; the plus opens the shop for another line
    /// while fewer than the most lines are owned.
    /// </summary>
    public class LanesBar
    {
        /// <summary>
        /// Root of the bar; it stays hidden until Update receives a non-null card. Ignored picking
        /// lets clicks on empty space fall through while child buttons still work.
        /// </summary>
        public readonly VisualElement El = new VisualElement { pickingMode = PickingMode.Ignore };
        /// <summary>
        /// Raised after a free finish succeeds and the bar has redrawn from the refreshed card.
        /// </summary>
        public Action Changed;
        /// <summary>
        /// The last card passed to Update; it is null before the first call and after a null
        /// update.
        /// </summary>
        JObject card;
        private readonly Group build;
        private readonly Group tech;
        private readonly VisualElement repair = new VisualElement();
        /// <summary>
        /// Fingerprint of the repair tile last drawn; null forces the next repair job to be drawn.
        /// </summary>
        private string repairPrint;

        private class Group
        {
            public readonly VisualElement El = new VisualElement { pickingMode = PickingMode.Ignore };
            public readonly VisualElement List = new VisualElement { pickingMode = PickingMode.Ignore };
            public readonly Label Count = new Label();
            public Button Plus;
            /// <summary>
            /// Fingerprint of the last drawn list; it starts null, so the first Draw always builds
            /// the tiles.
            /// </summary>
            public string Print;
        }

        /// <summary>
        /// One occupied line. FinishAt is in milliseconds, because Free compares it with Ui.Now
        /// against seconds times 1000. Kind is "upgrade" or "research" and is sent to finish-free,
        /// passed to SpeedupWindow and matched against speedup kinds.
        /// </summary>
        private class Job
        {
            public readonly string Name;
            public readonly string Icon;
            public readonly string Kind;
            public readonly long FinishAt;

            public Job(string name, string icon, long finishAt, string kind)
            {
                Name = name;
                Icon = icon;
                FinishAt = finishAt;
                Kind = kind;
            }
        }

        public LanesBar()
        {
            El.AddToClassList("kto-lanes");
            El.style.display = DisplayStyle.None;
            build = NewGroup("build", "views3d.lanes.build", "drugi_tor", "views3d.lanes.more.build");
            tech = NewGroup("tech", "views3d.lanes.tech", "tor_badan", "views3d.lanes.more.tech");
            El.Add(build.El);
            El.Add(tech.El);
            repair.AddToClassList("lane-group");
            repair.AddToClassList("repair");
            El.Add(repair);
            // Calls Ui.TickEtas over the whole bar every 1000 ms, independent of Update calls.
            El.schedule.Execute(() => Ui.TickEtas(El)).Every(1000);
        }

        private Group NewGroup(string kind, string titleKey, string item, string moreKey)
        {
            var g = new Group();
            g.El.AddToClassList("lane-group");
            g.El.AddToClassList(kind);
            var head = new VisualElement { pickingMode = PickingMode.Ignore };
            head.AddToClassList("lane-head");
            // Title then count.
            head.Add(new Label(Tr.T(titleKey).ToUpperInvariant()) { name = "lane-title", pickingMode = PickingMode.Ignore });
            g.Count.pickingMode = PickingMode.Ignore;
            head.Add(g.Count);
            g.List.AddToClassList("lane-list");
            // The plus opens the shop on this lane's item; Draw decides whether it is visible.
            g.Plus = new Button(() => ShopWindow.Open(item)) { text = "+" };
            g.Plus.tooltip = Tr.T(moreKey);
            g.Plus.AddToClassList("lane");
            g.Plus.AddToClassList("add");
            g.El.Add(head);
            g.El.Add(g.List);
            g.El.Add(g.Plus);
            return g;
        }

        public void Update(JObject baseCard)
        {
            card = baseCard;
            if (card == null)
            {
                El.style.display = DisplayStyle.None;
                return;
            }
            // A missing maxLines gives 0, which makes Draw hide both plus buttons; missing line
            // counts default to 1.
            var max = (int?)card["maxLines"] ?? 0;
            Draw(build, Builds(), (int?)card["buildLines"] ?? 1, max);
            Draw(tech, Research(), (int?)card["research"]?["researchLines"] ?? 1, max);
            Repair();
            El.style.display = DisplayStyle.Flex;
        }

        // The repair in progress, named after the first ship of its fleet.
        private void Repair()
        {
            // With no job the tile is cleared and its print reset, so a later job is always
            // rebuilt.
            var repairState = card?["repair"] as JObject;
            var job = repairState?["inProgress"] as JObject;
            if (job == null)
            {
                repair.Clear();
                repair.style.display = DisplayStyle.None;
                repairPrint = null;
                return;
            }
            // The ship name comes from the first fleet id, then that fleet's first unit defId,
            // then the shipyard unit with that id. The raw defId is used if no name is found, and
            // the generic fleet label is used if there is no defId.
            var fleetId = (string)(job["fleetIds"] as JArray)?.FirstOrDefault();
            var fleet = (card["fleets"] as JArray)?
                .OfType<JObject>()
                .FirstOrDefault(f => (string)f["id"] == fleetId);
            var defId = (string)(fleet?["units"] as JArray)?.FirstOrDefault()?["defId"];
            var ship = defId == null
                ? null
                : (string)(card["shipyard"]?["units"] as JArray)?
                    .FirstOrDefault(u => (string)u["id"] == defId)?["name"] ?? defId;
            var name = ship != null ? Tr.T("views3d.repair.job", ("ship", ship)) : Tr.T("views3d.repair.job.fleet");
            var finish = (long?)job["finishAt"] ?? 0;
            // A missing finishAt becomes 0, which is already past, so the tile shows waiting
            // instead of a countdown.
            var waiting = (bool?)repairState["waitingForFleet"] == true || finish <= Ui.Now;
            var print = $"{Api.Lang}|{name}|{finish}|{waiting}";
            // Display is set before the print check so an unchanged tile is still shown.
            repair.style.display = DisplayStyle.Flex;
            if (print == repairPrint)
                return;
            repairPrint = print;
            repair.Clear();
            var tile = new VisualElement();
            tile.AddToClassList("lane");
            tile.Add(Ui.Icon("budynki/stocznia", 18));
            tile.Add(new Label(name) { name = "lane-name" });
            tile.tooltip = name;
            if (waiting)
            {
                tile.Add(new Label(Tr.T("views3d.base.res.repair.waiting")) { name = "lane-wait" });
            }
            else
            {
                tile.Add(Ui.Eta(finish));
                var go = new Button(() => SpeedupWindow.Open("repair")) { text = "»" };
                go.tooltip = Tr.T("views3d.speedup.title");
                go.AddToClassList("lane-go");
                tile.Add(go);
                // Whole tile is the action; the button keeps highlighting as its own child.
                tile.AddToClassList("act");
                tile.RegisterCallback<ClickEvent>(e =>
                {
                    if (e.target != go)
                        SpeedupWindow.Open("repair");
                });
            }
            repair.Add(tile);
        }

        // The buildings being worked on, in start order, up to the lines you can work.
        private List<Job> Builds()
        {
            var lines = (int?)card["buildLines"] ?? 1;
            // Without an "upgrades" array, the single "upgrade" field fills the first line. The
            // list always has exactly `lines` entries. For example, 2 lines and one upgrade give
            // [job, null], and jobs beyond `lines` are dropped.
            var jobs = (card["upgrades"] as JArray)?.ToList() ?? new List<JToken> { card["upgrade"] };
            var list = new List<Job>();
            for (var i = 0; i < lines; i++)
            {
                if (i >= jobs.Count || !(jobs[i] is JObject u))
                {
                    list.Add(null);
                    continue;
                }
                var id = (string)u["building"];
                // A null building id looks up the "" key, so the name falls back to the id and the
                // level to 0.
                var bld = card["buildings"]?[id ?? ""] as JObject;
                var level = (int?)bld?["level"] ?? 0;
                // The label shows the next level: a building at level 3 reads as going to level 4.
                list.Add(new Job(Tr.T("views3d.lanes.toLevel", ("name", (string)bld?["name"] ?? id), ("level", Tr.Num(level + 1))), Ui.BuildingIcon(id ?? ""), (long?)u["finishAt"] ?? 0, "upgrade"));
            }
            return list;
        }

        // The research being worked on, in start order, up to the lines you can work.
        private List<Job> Research()
        {
            var r = card["research"] as JObject;
            var lines = (int?)r?["researchLines"] ?? 1;
            // Without research data, jobs is [null], so every line is drawn as free.
            var jobs = (r?["slots"] as JArray)?.ToList() ?? new List<JToken> { r?["inProgress"] };
            var tree = r?["tree"] as JArray;
            var list = new List<Job>();
            for (var i = 0; i < lines; i++)
            {
                if (i >= jobs.Count || !(jobs[i] is JObject u))
                {
                    list.Add(null);
                    continue;
                }
                var techId = (string)u["techId"];
                var tech = tree?.FirstOrDefault(n => (string)n["id"] == techId);
                // A tech missing from the tree is shown by its raw techId.
                var name = tech == null ? techId : Tr.T("views3d.lanes.toLevel", ("name", (string)tech["name"]), ("level", Tr.Num(((int?)tech["level"] ?? 0) + 1)));
                list.Add(new Job(name, "budynki/laboratorium", (long?)u["finishAt"] ?? 0, "research"));
            }
            return list;
        }

        // The one shown with its action: the job that ends first.
        private static int Earliest(List<Job> jobs)
        {
            // Returns -1 when every line is empty. The strict comparison keeps the earlier line on
            // equal finish times.
            var pick = -1;
            for (var i = 0; i < jobs.Count; i++)
                if (jobs[i] != null && (pick < 0 || jobs[i].FinishAt < jobs[pick].FinishAt))
                    pick = i;
            return pick;
        }

        // Finishable for free: within the base's free-finish window, five minutes if it names none.
        private bool Free(Job job)
        {
            var limit = (long?)card?["freeFinishSeconds"] ?? 300;
            // With the default 300 s the limit is 300000 ms: a job 240000 ms from finishing is
            // free, and so is one already past its finish.
            return job.FinishAt - Ui.Now <= limit * 1000;
        }

        private void Draw(Group g, List<Job> jobs, int lines, int maxLines)
        {
            // The list is rebuilt only when its print changes, so nothing flickers.
            g.Count.text = Tr.T("views3d.lanes.count", ("n", Tr.Num(jobs.Count(j => j != null))), ("max", Tr.Num(lines)));
            var pick = Earliest(jobs);
            // The print holds language, line counts, each job's name and finish, and ✓ or » on the
            // picked job. When the picked job enters the free window, the next Update sees a new
            // print and swaps its button.
            var print = new StringBuilder($"{Api.Lang}|{lines}|{maxLines}|");
            for (var i = 0; i < jobs.Count; i++)
                print.Append(jobs[i] == null ? "-" : $"{jobs[i].Name}@{jobs[i].FinishAt}{(i == pick ? Free(jobs[i]) ? "✓" : "»" : "")}").Append(',');
            if (print.ToString() != g.Print)
            {
                g.Print = print.ToString();
                g.List.Clear();
                for (var i = 0; i < jobs.Count; i++)
                    g.List.Add(Tile(jobs[i], i == pick));
            }
            // The plus appears only when a maximum is known and fewer lines than that are owned.
            g.Plus.style.display = maxLines > 0 && lines < maxLines ? DisplayStyle.Flex : DisplayStyle.None;
        }

        /// <summary>
        /// Only the tile where action is true gets a button; empty lines get a "free" placeholder.
        /// </summary>
        private VisualElement Tile(Job job, bool action)
        {
            var tile = new VisualElement();
            tile.AddToClassList("lane");
            if (job == null)
            {
                tile.AddToClassList("empty");
                tile.Add(new Label(Tr.T("views3d.lanes.free")));
                return tile;
            }
            tile.Add(Ui.Icon(job.Icon, 18));
            tile.Add(new Label(job.Name) { name = "lane-name" });
            tile.Add(Ui.Eta(job.FinishAt));
            tile.tooltip = job.Name;
            if (!action)
                return tile;
            // Freeness is fixed when the tile is built; it changes only when a later Draw rebuilds
            // the list.
            var free = Free(job);
            var go = new Button { text = free ? "✓" : "»" };
            go.tooltip = free ? Tr.T("views3d.lanes.finishFree") : SpeedupHint(job);
            go.AddToClassList("lane-go");
            if (free)
                go.AddToClassList("free");
            go.clicked += () => Act(go, job, free);
            tile.Add(go);
            // The whole tile acts, not just the button; the button keeps its own click and highlight.
            tile.AddToClassList("act");
            tile.RegisterCallback<ClickEvent>(e =>
            {
                if (e.target != go)
                    Act(go, job, free);
            });
            return tile;
        }

        // What speeding this up costs in time, and what in speedups the kingdom holds of the job's kind.
        private string SpeedupHint(Job job)
        {
            var ms = job.FinishAt - Ui.Now;
            // Minutes of speedup needed to bring the job inside the free window, rounded up. For
            // example, 1200000 ms left with a 300 s window gives (1200000 − 300000) / 60000 = 15.
            var need = (int)Math.Ceiling((ms - ((long?)card?["freeFinishSeconds"] ?? 300) * 1000) / 60000d);
            // Speedups held, as minutes times count summed over entries of the job's kind; for
            // example, two 5-minute items and one 10-minute item give 20.
            var have = (card?["speedups"] as JArray)?.Where(s => (string)s["kind"] == job.Kind).Sum(s => ((int?)s["minutes"] ?? 0) * ((int?)s["count"] ?? 0)) ?? 0;
            return have >= need
                ? Tr.T("views3d.lanes.speedup.to5", ("n", Tr.Num(need)))
                : Tr.T("views3d.lanes.speedup.need", ("need", Tr.Num(need)), ("have", Tr.Num(have)));
        }

        /// <summary>
        /// A job that is not free only opens the speedup window. A free finish disables the button
        /// while the post and re-fetch run, so repeated clicks cannot send it twice.
        /// </summary>
        private async void Act(Button go, Job job, bool free)
        {
            if (!free)
            {
                SpeedupWindow.Open(job.Kind);
                return;
            }
            go.SetEnabled(false);
            try
            {
                await Api.Post("/api/base/finish-free", new { kind = job.Kind });
                Update(await Api.Get("/api/base"));
                Changed?.Invoke();
            }
            catch (ApiException e)
            {
                // On an API error the message becomes the tooltip and the button is usable again.
                go.tooltip = e.Message;
                go.SetEnabled(true);
            }
        }
    }
}
