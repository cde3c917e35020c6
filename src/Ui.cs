using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.UIElements;

namespace KeelToOrbit
{
    /// <summary>
    /// Shared presentation helpers (§18.x): countdowns driven by server timestamps
    /// (§18.1), resource cost lines, percentages, Roman numerals, pill controls.
    /// </summary>
    public static class Ui
    {
        /// <summary>The part of any build/repair that stays free and everywhere (§5.6).</summary>
        public const double FreeFinishSeconds = 300;

        public static long Now => DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

        /// <summary>Seconds ahead, from a server timestamp (§18.1).</summary>
        public static double Left(long finishAt) => Math.Max(0, (finishAt - Now) / 1000.0);

        /// <summary>"pig 40 · sta 10"</summary>
        public static string Cost(JToken cost)
        {
            // A missing or non-object cost gives an empty string, not an error.
            var obj = cost as JObject ?? new JObject();
            // Each value must cast to a number. For example {"pig":40,"sta":10} gives the two
            // names joined by " · ", each with its amount.
            return string.Join(" · ", obj.Properties().Select(p => $"{Tr.T($"common.res.{p.Name}")} {Tr.Num((double)p.Value)}"));
        }

        /// <summary>"48%" from a 0..1 share.</summary>
        public static string Percent(double share) => $"{Tr.Num(Math.Round(share * 100))}%";

        /// <summary>
        /// Only 1 to 10 become numerals; 0, negatives and 11 upward stay as digits, so 11 gives
        /// "11".
        /// </summary>
        public static string Roman(int n) => n >= 1 && n <= 10 ? new[] { "I", "II", "III", "IV", "V", "VI", "VII", "VIII", "IX", "X" }[n - 1] : n.ToString();

        public static Label Text(string text, string cls = null)
        {
            // Rich text is off so that server or player text cannot inject markup.
            var l = new Label(text) { enableRichText = false };
            // Several classes may be given, separated by spaces; repeated spaces and a null list
            // add nothing.
            foreach (var c in (cls ?? "").Split(' ', StringSplitOptions.RemoveEmptyEntries)) l.AddToClassList(c);
            return l;
        }

        /// <summary>Inline-styled text (§11).</summary>
        public static Label Rich(string text, string cls = null)
        {
            var l = Text(text, cls);
            l.enableRichText = true;
            return l;
        }

        /// <summary>A grey line with a live timestamp in it — "Work begins in 00:12:34"
        /// (§18.1). The timestamp span carries the ETA class so the 1 Hz tick counts it down.</summary>
        public static VisualElement Timed(string key, long until)
        {
            // The \x01 marker stands in for the time, and splitting on it gives the text before
            // and after, where the countdown span goes. A translation without a {time} slot yields
            // a single part, and the countdown then comes after the whole text.
            var split = Tr.T(key, ("time", "\x01")).Split("\x01");
            var row = new VisualElement();
            row.AddToClassList("timed");
            row.Add(Text(split[0], "why"));
            row.Add(Eta(until));
            if (split.Length > 1) row.Add(Text(split[1], "why"));
            return row;
        }

        /// <summary>A ticking ETA label (uss-components §5) — counts down to the
        /// timestamp carried in userData and freezes at 00:00.</summary>
        public static Label Eta(long finishAt)
        {
            // TickEtas finds this label by its name "eta" and reads the unix-millisecond target
            // back from userData, so both must stay as they are.
            var l = new Label(BaseView.Duration(Left(finishAt))) { name = "eta", userData = finishAt };
            l.AddToClassList("eta");
            return l;
        }

        /// <summary>Ticks every .eta label under root once (uss-components §5).
        /// Returns true when any timer has just hit zero, so the page can refresh.</summary>
        public static bool TickEtas(VisualElement root)
        {
            bool ended = false;
            root.Query<Label>("eta").ForEach(l =>
            {
                // userData must hold a boxed long; any other value makes the cast throw.
                double left = Left((long)l.userData);
                // Stays true on every tick once any timer has reached zero, so callers must not
                // refresh on each true result without stopping the timer.
                if (left <= 0) ended = true;
                l.text = BaseView.Duration(left);
            });
            return ended;
        }

        /// <summary>A container carrying the given class, holding the items.</summary>
        public static VisualElement Row(string cls, params VisualElement[] items)
        {
            var r = new VisualElement();
            r.AddToClassList(cls);
            foreach (var i in items) r.Add(i);
            return r;
        }

        public static Label Chip(string text) => Text(text, "chip");

        /// <summary>A tab strip; the tab whose id matches <paramref name="on"/> carries the "on" class.</summary>
        public static VisualElement Tabs(IEnumerable<(string id, string label)> tabs, string on, Action<string> pick)
        {
            var strip = new VisualElement();
            strip.AddToClassList("tabs");
            foreach (var (id, label) in tabs)
            {
                var tab = new Button(() => pick(id)) { text = label };
                if (id == on) tab.AddToClassList("on");
                strip.Add(tab);
            }
            return strip;
        }

        private static readonly Dictionary<string, VectorImage> icons = new Dictionary<string, VectorImage>();

        /// <summary>An SVG vector icon from Resources/Ikony/. Loads cached; null when
        /// an icon is missing.</summary>
        public static VectorImage IconImage(string path)
        {
            // A missing icon is cached as null too, so it is not loaded again.
            if (!icons.TryGetValue(path, out var img)) icons[path] = img = Resources.Load<VectorImage>($"Ikony/{path}");
            return img;
        }

        /// <summary>A fixed-size icon square. Pass through so row hovers work.</summary>
        public static VisualElement Icon(string path, float size = 16f)
        {
            var el = new VisualElement { pickingMode = PickingMode.Ignore };
            el.AddToClassList("icon");
            el.style.width = size;
            el.style.height = size;
            el.style.flexShrink = 0;
            var img = IconImage(path);
            if (img != null) el.style.backgroundImage = new StyleBackground(img);
            return el;
        }

        /// <summary>Puts an SVG icon behind a button's label; the button stays a button.</summary>
        public static Button WithIcon(Button button, string path)
        {
            var img = IconImage(path);
            if (img != null) button.iconImage = Background.FromVectorImage(img);
            return button;
        }

        private static readonly Dictionary<string, Texture2D> portraits = new Dictionary<string, Texture2D>();

        /// <summary>The person's portrait from Resources/Portrety/; an empty-role icon
        /// when no portrait exists. Cached.</summary>
        public static VisualElement Portrait(string id, float size)
        {
            // A null id shares its cache entry with the empty id.
            if (!portraits.TryGetValue(id ?? "", out var tex)) portraits[id ?? ""] = tex = Resources.Load<Texture2D>($"Portrety/{id}");
            if (tex == null) return Icon("role/pusty", size);
            var el = new VisualElement { pickingMode = PickingMode.Ignore };
            el.AddToClassList("portrait");
            el.style.width = size;
            el.style.height = size;
            el.style.flexShrink = 0;
            el.style.backgroundImage = new StyleBackground(tex);
            return el;
        }

        /// <summary>The ship disc (§5.10): the ship's thumbnail inside a ring whose
        /// colour tracks hull (bad up to a fifth, warn up to half, ok above).</summary>
        public static VisualElement ShipDisc(string defId, double hp, double maxHp)
        {
            // An unknown or zero maximum hull shows as full, and the share is clamped, so overheal
            // or negative hp still picks a colour.
            double share = maxHp > 0 ? Math.Clamp(hp / maxHp, 0, 1) : 1;
            var el = new VisualElement { pickingMode = PickingMode.Ignore };
            el.AddToClassList("ship-disc");
            // Example: 30 of 100 hp is a share of 0.3, which is above 0.2 but at most 0.5, so the
            // ring gets the warn colour.
            var ring = share <= 0.2 ? (Color)new Color32(240, 112, 90, 255)
                     : share <= 0.5 ? (Color)new Color32(240, 192, 90, 255)
                     : (Color)new Color32(73, 227, 160, 255);
            el.style.borderTopColor = el.style.borderRightColor = el.style.borderBottomColor = el.style.borderLeftColor = ring;
            var thumb = new VisualElement { pickingMode = PickingMode.Ignore };
            thumb.AddToClassList("thumb");
            el.Add(thumb);
            async Task LoadThumb()
            {
                Texture2D tex = await ShipThumbs.Get(defId);
                if (tex != null) thumb.style.backgroundImage = new StyleBackground(tex);
            }
            // Fire-and-forget: the disc is returned at once and the thumbnail appears once it
            // loads. Exceptions from the load are not observed.
            _ = LoadThumb();
            return el;
        }

        /// <summary>Resource icon key (§18.3) for a stock row.</summary>
        public static string ResIcon(string key) => key switch
        {
            "wood" => "drewno",
            "stone" => "kamien",
            "coal" => "wegiel",
            "oil" => "ropa",
            "gas" => "gaz",
            "metal" => "metal",
            "uranium" => "uran",
            "energy" => "energia",
            _ => key,
        };

        /// <summary>Building icon — the Admiralty's asset is "dowodztwo".</summary>
        public static string BuildingIcon(string id) =>
            id == "admiralicja" ? "budynki/dowodztwo"
            : id.StartsWith("dok") ? "budynki/dok"
            : id.StartsWith("wieza") ? "budynki/wieza"
            : $"budynki/{id}";

        private static JObject units;
        private static string unitsLang;

        /// <summary>/api/units (§14.2, §24), fetched again when the language changes.</summary>
        public static async Task<JObject> Units()
        {
            // The language is stored with the cached result, so a language switch triggers a new
            // fetch. Calls that overlap before the first fetch ends each start a request.
            if (units == null || unitsLang != Api.Lang) { units = await Api.Get("/api/units"); unitsLang = Api.Lang; }
            return units;
        }

        /// <summary>A pill button that disables itself with the server's reason
        /// shown underneath (§18.1).</summary>
        public static VisualElement Act(string text, Func<Task> run, JToken check = null, string cls = "primary")
        {
            // No check, or a check with no "ok" field, counts as allowed; only an explicit false
            // disables the button.
            bool ok = (bool?)check?["ok"] != false;
            var wrap = new VisualElement();
            Button button = null;
            // Disables itself before running so a double click cannot start the action twice. It
            // is never enabled again here, so the page is expected to be rebuilt afterwards. The
            // returned task is not awaited.
            button = new Button(() => { button.SetEnabled(false); run(); }) { text = text };
            if (cls != null) button.AddToClassList(cls);
            button.SetEnabled(ok);
            wrap.Add(button);
            if (!ok && check?["reason"] != null) wrap.Add(Text((string)check["reason"], "why"));
            return wrap;
        }

        /// <summary>
        /// Turns a server refusal into an error string for display. Exceptions other than
        /// ApiException still propagate.
        /// </summary>
        public static async Task<(string text, string error)> Call(Func<Task<JObject>> call)
        {
            try
            {
                var r = await call();
                return ((string)r["text"], null);
            }
            catch (ApiException e) { return (null, e.Message); }
        }

        public static VisualElement Bar(double value, double max)
        {
            var el = new VisualElement();
            el.AddToClassList("bar");
            var fill = new VisualElement();
            fill.AddToClassList("fill");
            // Example: 30 of 120 gives 25% width. A zero or negative max gives an empty bar.
            fill.style.width = Length.Percent(max > 0 ? (float)Math.Clamp(value / max, 0, 1) * 100f : 0);
            el.Add(fill);
            return el;
        }
    }
}
