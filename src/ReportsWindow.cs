using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine.UIElements;

namespace KeelToOrbit {
// Отчёты боёв: список с фильтром и просмотр одного отчёта.
public class ReportsWindow {
  static readonly string[] Filters = { "all", "pvp", "pve" };
  /// <summary>
  /// Static, so the chosen tab survives closing and reopening the window during the session.
  /// </summary>
  static string filter = "all"; // общий для всех окон — выбор не теряется между открытиями
  ScrollView body;
  JObject units;            // каталог юнитов по defId
  List<JObject> list;       // строки списка
  JObject keep;
  string message, openId;   // ошибка; открытый отчёт

  public static event Action<int> UnreadChanged;
  public static void Open() { new ReportsWindow().Show(); }
  // По уведомлению — окно сразу на нужном бое, а не на списке.
  public static void OpenNth(int n) { new ReportsWindow { auto = Math.Max(1, n) }.Show(); }
  public static void SetUnread(JToken n) { UnreadChanged?.Invoke(Math.Max(0, (int?)n ?? 0)); }
  public static async Task Poll() { try { SetUnread((await Api.Get("/api/reports/unread"))["unread"]); } catch (ApiException) {} }
  /// <summary>
  /// Set by OpenNth and reset to 0 in Log the first time a report with shots renders, or when the
  /// window goes back from a report to the list, so later reloads do not jump into a report again.
  /// </summary>
  int auto;                 // потребляется при рендере — иначе перерисовки снова откроют

  void Show() { body = Window.Open(Tr.T("game.reports.title")); Load(); }

  async Task Load() {
    if (openId != null) auto = 0; // назад из отчёта — к списку
    openId = null;
    if (list == null) body.Add(Ui.Text(Tr.T("common.loading"), "why"));
    try {
      units = await Ui.Units();
      var r = await Api.Get("/api/reports");
      list = (r["reports"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
      keep = r["keep"] as JObject;
      SetUnread(r["unread"]);
    } catch (ApiException x) { message = x.Message; }
    // Load and OpenReport share openId: clearing it on entry and checking it after the awaits
    // means a report opened while the list was loading keeps the screen, and the list is not drawn
    // over it.
    if (openId != null) return; // ушли в просмотр, пока грузился список
    RenderList();
    // auto counts from 1 over the unfiltered list, so OpenNth(1) opens list[0]; if the list is
    // shorter than auto, the list is shown and nothing opens.
    if (auto > 0 && list?.Count >= auto) OpenReport((string)list[auto - 1]["id"]);
  }

  // pvp и raid — против игроков; остальное — pve.
  static bool IsPvp(string kind) => kind == "pvp" || kind == "raid";
  /// <summary>
  /// With "pve" every kind that is not pvp or raid matches, including a missing kind.
  /// </summary>
  static bool InFilter(JObject r, string f) => f == "all" || (f == "pvp") == IsPvp((string)r["kind"]);
  /// <summary>
  /// A missing or null read flag counts as unread.
  /// </summary>
  static bool Unread(JObject r) => (bool?)r["read"] != true;

  void RenderList() {
    body.Clear();
    if (message != null) body.Add(Ui.Text(message, "notice"));
    if (list == null) return;
    // Непрочитанные — числом в скобках у каждой вкладки.
    body.Add(Ui.Tabs(
      Filters.Select(f => {
        // Counts come from the full list per tab, so "all" always equals pvp plus pve.
        int n = list.Count(r => Unread(r) && InFilter(r, f));
        return (f, Tr.T("game.reports.filter." + f) + (n > 0 ? " (" + Tr.Num(n) + ")" : ""));
      }),
      filter, f => { filter = f; message = null; RenderList(); }));
    if (list.Any(Unread)) body.Add(Ui.Act(Tr.T("game.reports.readAll"), ReadAll));
    var shown = list.Where(r => InFilter(r, filter)).ToList();
    if (shown.Count == 0) {
      body.Add(Ui.Text(Tr.T(list.Count == 0 ? "game.reports.empty" : "game.reports.emptyFilter"), "why"));
    }
    foreach (var r in shown) body.Add(Row(r));
    if (keep != null) body.Add(Ui.Text(Tr.T("game.reports.keep",
      ("pvp", Tr.Num((double?)keep["pvp"] ?? 0)), ("pve", Tr.Num((double?)keep["pve"] ?? 0))), "why"));
  }

  VisualElement Row(JObject r) {
    string id = (string)r["id"];
    var b = new Button(() => OpenReport(id));
    b.AddToClassList("rep-row");
    if (Unread(r)) b.AddToClassList("unread");
    b.Add(Ui.Row("rep-top", Kind((string)r["kind"]), Result((string)r["result"])));
    b.Add(Ui.Text(Title(r), "rep-title"));
    var bits = new List<string> { (string)r["roomName"] ?? (string)r["room"], When((long?)r["at"] ?? 0) };
    // Свои потери — видно сразу, не открывая бой.
    if ((int?)r["lossesMine"] > 0) bits.Add(Tr.T("game.reports.lossesShort", ("n", Tr.Num((double)r["lossesMine"]))));
    b.Add(Ui.Text(string.Join(" · ", bits), "why"));
    string gain = GainLine(r);
    if (gain != "") b.Add(Loss(Ui.Text(gain, "rep-gain"), r));
    return b;
  }

  async Task ReadAll() {
    try {
      SetUnread((await Api.Post("/api/reports/read", new { disable = true }))["unread"]);
      // The server marks everything at once, so local rows are updated without a reload; on
      // failure they stay as they were and only the message changes.
      foreach (var r in list) r["read"] = true; // сервер гасит разом — точки тоже
      message = null;
    } catch (ApiException x) { message = x.Message; }
    RenderList();
  }

  // Минус — когда грабили нас (есть loot, мы на стороне 1).
  static Label Loss(Label label, JObject r) {
    // Side 1 is the defending side; with loot present that means our resources were taken, so the
    // line shows as a loss.
    label.EnableInClassList("minus", r["loot"] != null && (int?)r["side"] == 1);
    return label;
  }

  static Label Kind(string kind) => Ui.Text(Tr.T("game.reports.kind." + kind), "chip");
  static Label Result(string result) => Ui.Text(Tr.T("game.reports.result." + result), "rep-" + result);
  static string Level(JToken level) => Tr.T("game.reports.level", ("level", Tr.Num((double?)level ?? 1)));

  string UnitName(string defId) => defId == "boss"
    ? Tr.T("game.reports.boss") : (string)units?[defId ?? ""]?["name"] ?? defId ?? "?";

  // Игрок: «Имя [тег]»; босс и враждебные — с уровнем.
  string Who(JObject p, string defId) {
    string kind = (string)p["kind"];
    if (kind == "boss") return Tr.T("game.reports.boss") + " " + Level(p["level"]);
    if (kind == "hostile") return UnitName(defId) + " " + Level(p["level"]);
    string name = (string)p["name"] ?? "?";
    return p["tag"] is JValue tag && (string)tag != "" ? name + " [" + (string)tag + "]" : name;
  }

  // Заголовок — по виду боя.
  string Title(JObject r) {
    var enemies = (r["enemies"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
    string names = string.Join(", ", enemies.Select(e => Who(e, (string)e["defId"])));
    var e0 = enemies.FirstOrDefault() ?? new JObject();
    string baseName = (string)(r["base"] as JObject)?["name"];
    switch ((string)r["kind"]) {
      case "boss": return Tr.T("game.reports.title.boss", ("level", Tr.Num((double?)e0["level"] ?? 1)));
      case "hostile": return Tr.T("game.reports.title.hostile",
        ("name", UnitName((string)e0["defId"])), ("level", Tr.Num((double?)e0["level"] ?? 1)));
      case "raid":
        // On side 0 we raided; if the base has no name the enemy names are used instead.
        if ((int?)r["side"] == 0) return Tr.T("game.reports.title.raidOut", ("name", baseName ?? names));
        if ((bool?)(r["base"] as JObject)?["mine"] == true) return Tr.T("game.reports.title.raidIn", ("names", names));
        return Tr.T("game.reports.title.raidAlly", ("name", baseName ?? "?"), ("names", names));
      default: return Tr.T("game.reports.title.pvp", ("names", names));
    }
  }

  static string When(long at) {
    // Whole minutes elapsed, rounded down: 59 s gives "now", 3 599 999 ms gives 59 minutes, and
    // from 1440 minutes on the absolute date is shown.
    double min = Math.Floor((Ui.Now - at) / 60000.0);
    if (min < 1) return Tr.T("game.reports.ago.now");
    if (min < 60) return Tr.T("game.reports.ago.min", ("n", Tr.Num(min)));
    if (min < 1440) return Tr.T("game.reports.ago.h", ("n", Tr.Num(Math.Floor(min / 60))));
    return Date(at);
  }

  static string Date(long at) => DateTimeOffset.FromUnixTimeMilliseconds(at).ToLocalTime().ToString("g", Tr.Culture);

  // Ресурс со знаком и числом.
  static string Res(string kind, double n, string sign) =>
    Tr.T("common.res." + kind) + " " + sign + Tr.Num(n);

  // Строка добычи и наград для списка.
  static string GainLine(JObject r) {
    var line = new List<string>();
    if (r["loot"] is JObject loot) {
      // Side 0 is the attacker and gains loot; any other side shows it with a minus.
      string sign = (int?)r["side"] == 0 ? "+" : "−";
      foreach (var k in new[] { "wood", "stone" })
        if ((double?)loot[k] > 0) line.Add(Res(k, (double)loot[k], sign));
    }
    if (r["reward"]?["res"] is JObject res) {
      // The list line merges carried and wreck amounts into one figure, e.g. 120 carried plus 30
      // from the wreck shows as +150; lost is left out here.
      double sum = ((double?)res["carried"] ?? 0) + ((double?)res["wreck"] ?? 0);
      if (sum > 0) line.Add(Res((string)res["kind"], sum, "+"));
    }
    double sp = (double?)r["reward"]?["speedups"]?["count"] ?? 0;
    if (sp > 0) line.Add(Tr.T("game.reports.reward.speedups", ("name", (string)r["speedupName"] ?? ""), ("n", Tr.Num(sp))));
    return string.Join(" · ", line);
  }

  async Task OpenReport(string id) {
    openId = id;
    body.Clear();
    body.Add(Ui.Text(Tr.T("common.loading"), "why"));
    JObject r;
    try {
      var reply = await Api.Get("/api/reports/" + Uri.EscapeDataString(id));
      r = reply["report"] as JObject;
      SetUnread(reply["unread"]);
    } catch (ApiException x) {
      // Each OpenReport call captures its own id, so a slow reply for an earlier report is dropped
      // once another report has been opened or the list reloaded.
      if (openId != id) return; // ушли в другой отчёт, пока грузили этот
      body.Clear();
      body.Add(Ui.Act(Tr.T("game.reports.back"), Load));
      body.Add(Ui.Text(x.Message, "notice"));
      return;
    }
    var row = list?.FirstOrDefault(x => (string)x["id"] == id);
    // The cached row is updated so the dot and tab counts are already right when going back,
    // without fetching the list again.
    if (row != null) row["read"] = true; // открытый — уходит из счётчика без перезахода
    // Render only if this report is still the open one; a null report leaves the loading text in
    // place, but the row is still marked read.
    if (openId == id && r != null) Render(r);
  }

  void Render(JObject r) {
    body.Clear();
    body.Add(Ui.Act(Tr.T("game.reports.back"), Load));
    int side = (int?)r["side"] ?? 0;
    int winner = (int?)r["winner"] ?? -1;
    // A missing winner counts as a draw; otherwise result is relative to our side.
    string result = winner == -1 ? "draw" : winner == side ? "win" : "loss";
    var sides = r["sides"] as JArray ?? new JArray();
    var mine = (sides.ElementAtOrDefault(side) as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
    // We are always one of sides 0 and 1, so the enemy is side 0 when we are any side other than
    // 0.
    var enemies = (sides.ElementAtOrDefault(side != 0 ? 0 : 1) as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
    var unitList = r["units"] as JArray ?? new JArray();
    // defId стороны — первый юнит её первого корабля.
    string FirstDefId(JObject p) {
      var first = ((p["ships"] as JArray)?.FirstOrDefault() as JObject)?["units"] as JArray;
      // Ship units hold indices into the report's units array, not unit objects.
      int? i = (int?)first?.FirstOrDefault();
      return i == null ? null : (string)(unitList.ElementAtOrDefault(i.Value) as JObject)?["defId"];
    }
    // Заголовку — копия отчёта в виде строки списка: result, enemies с defId и база с именем.
    var head = new JObject(r) {
      ["result"] = result,
      ["enemies"] = new JArray(enemies.Select(p => new JObject(p) { ["defId"] = FirstDefId(p) }))
    };
    var baseId = r["base"] as JValue;
    if (baseId?.Type == JTokenType.String)
      head["base"] = new JObject {
        ["name"] = (string)mine.Concat(enemies).FirstOrDefault(p => (string)p["id"] == (string)baseId)?["name"] ?? "",
        ["mine"] = (string)baseId == Session.PlayerId
      };
    body.Add(Ui.Row("rep-top", Result(result), Kind((string)r["kind"])));
    body.Add(Ui.Text(Title(head), "section"));
    string place = Tr.T("game.reports.place", ("room", (string)r["roomName"] ?? (string)r["room"]), ("x", (string)r["x"]), ("y", (string)r["y"])) + " · " + Date((long?)r["at"] ?? 0);
    int rounds = (int?)r["rounds"] ?? 0;
    if (rounds > 0) place += " · " + Tr.Plural(rounds, "game.reports.rounds");
    body.Add(Ui.Text(place, "why"));
    if ((double?)r["towers"] > 0) body.Add(Ui.Text(Tr.T("game.reports.towers", ("n", Tr.Num((double)r["towers"]))), "desc"));
    foreach (string o in (r["outcome"] as JArray ?? new JArray())
      .Select(o => (string)o).Where(o => Tr.Has("game.reports.outcome." + o)))
      body.Add(Ui.Text(Tr.T("game.reports.outcome." + o), "desc"));
    // Грабёж: плюс атакующему, минус ограбленному.
    var loot = r["loot"] as JObject;
    if (loot != null) {
      string sign = side == 0 ? "+" : "−";
      var got = new[] { "wood", "stone" }.Where(k => (double?)loot[k] > 0).Select(k => Res(k, (double)loot[k], sign)).ToList();
      if (got.Count > 0) body.Add(Loss(Ui.Text(Tr.T(side == 0 ? "game.reports.loot.gained" : "game.reports.loot.lost") + ": "
        + string.Join(" · ", got), "rep-gain"), r));
    }
    var reward = r["reward"] as JObject;
    var rew = new List<string>();
    var res = reward?["res"] as JObject;
    if (res != null) {
      string kind = Tr.T("common.res." + (string)res["kind"]);
      double carried = (double?)res["carried"] ?? 0, wreck = (double?)res["wreck"] ?? 0, lost = (double?)res["lost"] ?? 0;
      if (carried > 0) rew.Add(Tr.T("game.reports.reward.res", ("res", kind), ("n", Tr.Num(carried))));
      if (wreck > 0) rew.Add(Tr.T("game.reports.reward.resWreck", ("res", kind), ("n", Tr.Num(wreck))));
      if (lost > 0) rew.Add(Tr.T("game.reports.reward.resLost", ("res", kind), ("n", Tr.Num(lost))));
      // A resource reward with all three amounts zero still gets a line saying nothing was taken.
      if (carried + wreck + lost == 0) rew.Add(Tr.T("game.reports.reward.resNone", ("res", kind)));
    }
    double speedups = (double?)reward?["speedups"]?["count"] ?? 0;
    if (speedups > 0) rew.Add(Tr.T("game.reports.reward.speedups", ("name", (string)r["speedupName"] ?? ""), ("n", Tr.Num(speedups))));
    double xp = (double?)reward?["xp"] ?? 0;
    if (xp > 0) rew.Add(Tr.T("game.reports.reward.xp", ("n", Tr.Num((double)reward["xp"]))));
    if (rew.Count > 0) {
      body.Add(Ui.Text(Tr.T("game.reports.reward"), "section"));
      foreach (string line in rew) body.Add(Ui.Text("• " + line, "rep-gain"));
    }
    // Чей юнит — по его номеру в бою.
    var owner = new Dictionary<int, JObject>(); // номер юнита в разрезе всего боя
    foreach (var p in mine.Concat(enemies))
      foreach (int i in (p["ships"] as JArray)?.OfType<JObject>().SelectMany(s => s["units"] as JArray ?? new JArray()).Select(i => (int)i) ?? Enumerable.Empty<int>())
        owner[i] = p;
    var sidesRow = Ui.Row("rep-sides");
    sidesRow.Add(Side(mine, "mine", r, unitList, FirstDefId));
    sidesRow.Add(Side(enemies, "enemy", r, unitList, FirstDefId));
    body.Add(sidesRow);
    // Имена способностей — из каталога юнитов.
    var abilityName = new Dictionary<string, string>();
    foreach (var u in units?.Properties().Select(p => p.Value as JObject) ?? Enumerable.Empty<JObject>()) {
      var a = u?["ability"]?["id"] as JValue;
      // When several catalog units share an ability id, the later one's name is kept.
      if (a != null) abilityName[(string)a] = (string)u["ability"]["name"];
    }
    var abilities = r["abilities"] as JObject;
    var usedBy = abilities?.Properties().ToList() ?? new List<JProperty>();
    if (usedBy.Count > 0) {
      body.Add(Ui.Text(Tr.T("game.reports.abilities"), "section"));
      foreach (var a in usedBy)
        body.Add(Ui.Text("• " + Tr.T("game.reports.abilityCount",
          ("name", abilityName.GetValueOrDefault(a.Name, a.Name)), ("n", Tr.Num((double)a.Value))), "desc"));
    }
    var log = r["log"] as JArray;
    var shots = log?.OfType<JArray>().ToList() ?? new List<JArray>();
    if (shots.Count > 0) body.Add(Log(shots, unitList, owner, abilityName));
    string id = (string)r["id"];
    body.Add(Ui.Act(Tr.T("game.reports.delete"), () => Delete(id)));
  }

  VisualElement Side(List<JObject> people, string key, JObject r, JArray unitList, Func<JObject, string> firstDefId) {
    var col = new VisualElement();
    col.AddToClassList("rep-side");
    if (key == "mine") col.AddToClassList("mine");
    col.Add(Ui.Text(Tr.T("game.reports.side." + key), "section"));
    foreach (var p in people) {
      var box = new VisualElement();
      box.AddToClassList("rep-p");
      if ((string)p["id"] == Session.PlayerId) box.AddToClassList("me");
      string who = Who(p, firstDefId(p));
      if ((string)r["mvp"] is string mvp && mvp == (string)p["id"]) who += "  ★ " + Tr.T("game.reports.mvp");
      box.Add(Ui.Text(who, "rep-who"));
      double hull = (double?)p["hull"] ?? 0, shields = (double?)p["shields"] ?? 0;
      // Players always get a stats line even with zero damage; other participants only when they
      // dealt damage.
      if ((string)p["kind"] == "player" || hull + shields > 0)
        box.Add(Ui.Text(string.Join(" · ",
          Tr.T("game.reports.stat.damage", ("hull", Tr.Num(hull)), ("shield", Tr.Num(shields))),
          Tr.T("game.reports.stat.kills", ("n", Tr.Num((double?)p["kills"] ?? 0))),
          Tr.T("game.reports.stat.losses", ("n", Tr.Num((double?)p["losses"] ?? 0)))), "why"));
      var ships = (p["ships"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
      if (ships.Count == 0) box.Add(Ui.Text(Tr.T("game.reports.noShips"), "why"));
      foreach (var s in ships) {
        var nums = s["units"] as JArray ?? new JArray();
        foreach (int i in nums.Select(i => (int)i)) {
          var u = unitList.ElementAtOrDefault(i) as JObject;
          // A wreck marker replaces "destroyed" for every unit on that ship.
          if (u != null) box.Add(Unit(u, (bool?)s["wreck"] == true));
        }
      }
      col.Add(box);
    }
    return col;
  }

  VisualElement Unit(JObject u, bool wreck) {
    // A missing hp1 counts as 0, so the unit is shown as dead.
    bool dead = ((double?)u["hp1"] ?? 0) <= 0;
    var box = new VisualElement();
    box.AddToClassList("rep-unit");
    if (dead) box.AddToClassList("dead");
    string name = UnitName((string)u["defId"]) + "  " + Level(u["level"]);
    if (wreck) name += "  · " + Tr.T("game.reports.wreck");
    else if (dead) name += "  · " + Tr.T("game.reports.destroyed");
    box.Add(Ui.Text(name, "rep-uname"));
    box.Add(BarRow("hull", u["hp0"], u["hp1"], u["maxHp"]));
    if ((double?)u["maxSh"] > 0) box.Add(BarRow("shield", u["sh0"], u["sh1"], u["maxSh"]));
    return box;
  }

  static VisualElement BarRow(string kind, JToken before, JToken after, JToken max) {
    double a = (double?)before ?? 0, b = (double?)after ?? 0, m = (double?)max ?? 0;
    var box = new VisualElement();
    box.AddToClassList("rep-bar");
    box.AddToClassList(kind);
    box.Add(Ui.Text(Tr.T("game.reports." + kind) + "  " + Tr.Num(Math.Round(a)) + " → " + Tr.Num(Math.Round(b)) + " / " + Tr.Num(Math.Round(m)), "why"));
    box.Add(Ui.Bar(b, m));
    return box;
  }

  VisualElement Log(List<JArray> log, JArray unitList, Dictionary<int, JObject> owner, Dictionary<string, string> abilityName) {
    string unitName(int i) => UnitName((string)(unitList.ElementAtOrDefault(i) as JObject)?["defId"]);
    // Владелец подписывается только у юнитов игроков.
    string unitOf(int i) {
      // Unknown unit numbers and non-player owners show only the unit name.
      if (!owner.TryGetValue(i, out var p) || (string)p["kind"] != "player") return unitName(i);
      string who = (string)p["id"] == Session.PlayerId ? Tr.T("game.reports.you") : (string)p["name"];
      return Tr.T("game.reports.unitOf", ("unit", unitName(i)), ("owner", who));
    }
    var fold = new Foldout { text = Tr.T("game.reports.log") + " — " + Tr.Plural(log.Count, "game.reports.log.shots"), value = false };
    // Only the first Log built after OpenNth opens and scrolls; the 300 ms delay gives the
    // expanded foldout time to lay out before ScrollTo.
    if (auto > 0) { // из уведомления — сразу в журнал, а не в список боёв
      auto = 0;
      body.schedule.Execute(() => fold.value = true);
      body.schedule.Execute(() => body.ScrollTo(fold)).StartingIn(300);
    }
    fold.AddToClassList("rep-log");
    // Строки — при первом раскрытии, не при сборке окна.
    fold.RegisterValueChangedCallback(e => {
      // Rows are built once: a second expand sees existing children and returns, and collapsing
      // does nothing.
      if (!e.newValue || fold.contentContainer.childCount > 0) return;
      // Each log entry is an array of round, shooter unit number, target unit number, hull damage,
      // shield damage, killed flag, ability ids; missing tail items count as 0, false or none.
      // GroupBy keeps rounds in first-seen order.
      foreach (var run in log.GroupBy(s => (int)s[0])) {
        fold.Add(Ui.Text(Tr.T("game.reports.log.round", ("n", Tr.Num(run.Key))), "rep-round"));
        foreach (var s in run) {
          int from = (int)s[1], to = (int)s[2];
          double hull = (double?)s.ElementAtOrDefault(3) ?? 0, shield = (double?)s.ElementAtOrDefault(4) ?? 0;
          // Pure hull or pure shield hits get a shorter line; both above 0, or both 0, use the
          // combined text.
          string text = hull > 0 && shield <= 0 ? Tr.T("game.reports.log.hitHull", ("hull", Tr.Num(hull)))
            : shield > 0 && hull <= 0 ? Tr.T("game.reports.log.hitShield", ("shield", Tr.Num(shield)))
            : Tr.T("game.reports.log.hit", ("hull", Tr.Num(hull)), ("shield", Tr.Num(shield)));
          string shot = Tr.T("game.reports.log.shot", ("from", unitOf(from)), ("to", unitOf(to)), ("hit", text));
          var names = (s.ElementAtOrDefault(6) as JArray)?.Select(x => abilityName.GetValueOrDefault((string)x, (string)x)).ToList();
          if (names?.Count > 0) shot += "  [" + string.Join(", ", names) + "]";
          if ((bool?)s.ElementAtOrDefault(5) == true) shot += "  · " + Tr.T("game.reports.log.killed");
          var row = Ui.Text(shot, "rep-shot");
          // Our own shots take precedence: a shot from our unit at our unit is marked "ours".
          if ((string)owner.GetValueOrDefault(from)?["id"] == Session.PlayerId) row.AddToClassList("ours");
          else if ((string)owner.GetValueOrDefault(to)?["id"] == Session.PlayerId) row.AddToClassList("theirs");
          fold.Add(row);
        }
      }
    });
    return fold;
  }

  async Task Delete(string id) {
    try {
      SetUnread((await Api.Delete("/api/reports/" + Uri.EscapeDataString(id)))["unread"]);
      list?.RemoveAll(r => (string)r["id"] == id);
      message = null;
    } catch (ApiException x) { message = x.Message; }
    // Load runs on failure too, so the error shows above the refreshed list.
    await Load();
  }
}
}
