#nullable enable
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
/// <summary>
/// Bottom-left card introducing a new player. Steps come from the server registry; the first step
/// not yet done wins, so this needs no action hooks here — the server marks steps done.
/// Per-page hints plus server-suggested due hints, seen/dismissed per account, never repeat.
/// </summary>
public class GuideCard
{
    public readonly VisualElement El = new();
    private readonly string page;
    private JObject? tutorial, hints;
    private readonly HashSet<string> seenNow = new();
    /// <summary>Логово, которое выдал старт новичку — сюда гид ведёт кнопкой «На планету».</summary>
    private string? homeRoomId;
    private const string CollapsedKey = "kto_guide_min";
    private bool closed, askSkip, collapsed;
    private readonly List<string> pageHints = new();
    private List<string>? claimed;  // показываем подтверждение награды → после OK закроется
    private string shown = "";

    // Server handed a fresh tutorial — every open card shows it again.
    private static event Action<JObject>? Restarted;
    public static void Restart(JObject tutorial) => Restarted?.Invoke(tutorial);

    public GuideCard(string page)
    {
        this.page = page;
        collapsed = PlayerPrefs.GetInt(CollapsedKey, 0) == 1;
        El.AddToClassList("kto-guide");
        El.style.display = DisplayStyle.None;
        // The static event is subscribed only while the element sits on a panel, so detached cards
        // are not kept alive by it and do not redraw.
        El.RegisterCallback<AttachToPanelEvent>(_ => Restarted += OnRestart);
        El.RegisterCallback<DetachFromPanelEvent>(_ => Restarted -= OnRestart);
    }

    /// <summary>New tutorial (server handed one): back into view, clean, from its first step.</summary>
    private void OnRestart(JObject? fresh)
    {
        closed = false;
        askSkip = false;
        claimed = null;
        // A null tutorial keeps the current one; the reset of closed, askSkip and claimed still
        // applies.
        if (fresh != null) tutorial = fresh;
        Render();
    }

    /// <summary>Refreshes from the base card; missionClaimable → TopBar's mission indicator.</summary>
    public void Update(JObject? baseCard)
    {
        tutorial = baseCard?["tutorial"] as JObject;
        hints = baseCard?["hints"] as JObject;
        // Keeps the last known home room when a card omits it, so the room button survives partial
        // updates.
        homeRoomId = (string?)baseCard?["homeRoomId"] ?? homeRoomId;
        TopBar.MissionNews((bool?)baseCard?["missionClaimable"] == true);
        Render();
    }

    /// <summary>Контекстная подсказка страницы — показывается один раз, если ещё не видена.</summary>
    public void PageHint(string id)
    {
        // Duplicate ids are ignored, so repeated calls for one page keep the list unchanged.
        if (!pageHints.Contains(id)) pageHints.Add(id);
        Render();
    }

    private string? NextHint()
    {
        if (hints == null) return null;
        // Server-seen ids are merged with those acknowledged this session, so a hint stays hidden
        // before the next Update brings the server's list back.
        var seen = new HashSet<string>(hints["seen"] is JArray a ? a.Select(x => (string)x!) : Enumerable.Empty<string>());
        seen.UnionWith(seenNow);
        var due = (hints["due"] as JArray)?.Select(x => (string)x!) ?? Enumerable.Empty<string>();
        // Server-suggested due hints come before page hints; the first unseen id wins, and null
        // means no hint.
        return due.Concat(pageHints).FirstOrDefault(id => !seen.Contains(id));
    }

    private void Render()
    {
        var hint = NextHint();
        var steps = closed ? null : (tutorial?["steps"] as JArray)?.OfType<JObject>().ToList();
        var current = steps?.FirstOrDefault(s => (bool?)s["done"] != true);
        // Precedence is claimed, then hint, then the tutorial; a pending hint hides the step card
        // until the player acknowledges it. Steps are null when closed or when no tutorial
        // arrived, which hides the card.
        var state = claimed != null ? "claimed" : hint != null ? "hint" : steps == null ? "none" : current != null ? "step" : "done";
        var doneCount = steps?.Count(s => (bool?)s["done"] == true) ?? 0;
        var reward = (tutorial?["reward"] as JArray)?.Select(x => (string)x!).ToList() ?? new List<string>();
        // Render is a no-op unless something visible changed; the key covers state, hint or step
        // id, progress, skip prompt, collapse, language and reward lines. Anything new that
        // affects the markup must join this key or it will not redraw.
        var key = $"{state}|{hint ?? (string?)current?["id"] ?? ""}|{doneCount}|{askSkip}|{collapsed}|{Api.Lang}|{string.Join("/", claimed ?? reward)}";
        if (key == shown) return;
        shown = key;
        El.Clear();
        El.style.display = state == "none" ? DisplayStyle.None : DisplayStyle.Flex;
        // The collapsed class is cleared on every redraw and set again only for a collapsed step,
        // so done and skip views are never shrunk.
        El.EnableInClassList("collapsed", false);
        if (state == "none") return;

        var head = Ui.Row("g-head");
        El.Add(head);
        if (state == "claimed")
        {
            head.Add(Ui.Text(Tr.T("views3d.guide.claimed.title"), "g-title"));
            foreach (var item in claimed!) El.Add(Ui.Text("• " + item, "ok"));
            El.Add(Ui.Text(Tr.T("views3d.guide.claimed.text"), "why"));
            El.Add(Button("views3d.guide.ok", () => { claimed = null; Render(); }));
            return;
        }
        if (state == "hint")
        {
            head.Add(Ui.Text(Tr.T("views3d.guide.hint"), "g-title"));
            El.Add(Ui.Text(Tr.T("views3d.guide.hint." + hint), "desc"));
            El.Add(Button("views3d.guide.ok", () => { seenNow.Add(hint!); Post("/api/hints/seen", new { id = hint }); Render(); }));
            return;
        }

        head.Add(Ui.Text(state == "done" ? Tr.T("views3d.guide.done.title") : Tr.T("views3d.guide.title",
            ("done", Tr.Num(doneCount)), ("total", Tr.Num(steps!.Count))), "g-title"));
        if (state == "step")
        {
            head.Add(new Button(() => { collapsed = !collapsed; PlayerPrefs.SetInt(CollapsedKey, collapsed ? 1 : 0); Render(); }) { text = collapsed ? "+" : "–", tooltip = Tr.T(collapsed ? "views3d.guide.max" : "views3d.guide.min") });
            // Collapse only applies to steps; done and skip confirmations always show full.
            if (collapsed) { El.EnableInClassList("collapsed", true); return; }
        }
        var row = Ui.Row("fleet-acts");
        if (state == "done")
        {
            El.Add(Ui.Text(Tr.T("views3d.guide.done.text"), "desc"));
            if (reward.Count > 0)
            {
                El.Add(Ui.Text(Tr.T("views3d.guide.reward"), "sub"));
                foreach (var item in reward) El.Add(Ui.Text("• " + item, "ok"));
                row.Add(Button("views3d.guide.claim", () => Claim(reward)));
            }
            else row.Add(Button("views3d.guide.ok", Close));
        }
        else if (askSkip)
        {
            El.Add(Ui.Text(Tr.T("views3d.guide.skip.ask"), "desc"));
            row.Add(Button("views3d.guide.skip.yes", Close));
            row.Add(Button("views3d.guide.skip.no", () => { askSkip = false; Render(); }));
        }
        else
        {
            // current is non-null here because state is "step"; claimed, hint and done returned or
            // branched earlier.
            var step = (string)current!["id"]!;
            El.Add(Ui.Text(Tr.T("views3d.guide." + step + ".title"), "sub"));
            El.Add(Ui.Text(Tr.T("views3d.guide." + step + ".text"), "desc"));
            if (Action(step) is var (label, run)) row.Add(Button(label, run));
            row.Add(Button("views3d.guide.skip", () => { askSkip = true; Render(); }));
        }
        El.Add(row);
    }

    /// <summary>Кнопка на текущем шаге, которая сама ведёт к месту, где его выполнить.</summary>
    private (string label, Action run)? Action(string step)
    {
        switch (step)
        {
            case "build":
                if (page == "base") return ("views3d.guide.go.admiralty", () => App.I.Scene3D.Focus("admiralicja"));
                return ("views3d.guide.go.base", () => { BaseView.SelectAtStart = "admiralicja"; App.I.ShowBase(); });
            case "research": return ("views3d.guide.go.research", TechWindow.Open);
            case "fight": case "unload":
                // No travel button when already in a room or when no home room is known.
                if (page == "room" || homeRoomId == null) return null;
                return ("views3d.guide.go.room", () => App.I.ShowRoom(homeRoomId));
            default: return null;
        }
    }

    private static Button Button(string key, Action run)
    {
        var button = new Button(run) { text = Tr.T(key) };
        button.AddToClassList("primary");
        return button;
    }

    private static async Task<JObject?> Post(string path, object body)
    {
        // API failures are swallowed and reported as null so fire-and-forget callers never throw.
        try { return await Api.Post(path, body); } catch (ApiException) { return null; }
    }

    private void Close()
    {
        closed = true;
        askSkip = false;
        // The close result is ignored; closed is set locally first so the card hides regardless of
        // the outcome.
        _ = Post("/api/tutorial/close", new { });
        Render();
    }

    /// <summary>Показать игроку, что ему выдали: награда назначена в ответе close и сразу в state,
    /// так что гид не имеет права просто исчезнуть до этого.</summary>
    private async Task Claim(List<string> promised)
    {
        // Shows the promised reward and sets closed before the request, so the card never vanishes
        // while the close call is in flight.
        claimed = promised;
        closed = true;
        Render();
        var result = await Post("/api/tutorial/close", new { });
        // Не закрыто на сервере — награды нет: гид снова на последнем шаге.
        if (result == null) { claimed = null; closed = false; Render(); return; }
        // Игрок мог уже нажать OK за это время — тогда не показываем снова; иначе доверяем ответу.
        if (claimed != null && result?["reward"] is JArray list)
        {
            claimed = list.Select(x => (string)x!).ToList();
            // Clearing the cache forces a redraw even when the server's reward list renders to the
            // same key as the promised one.
            shown = "";
            Render();
        }
    }
}
}
