/*
 * Fetches the shop payload from the server and redraws the whole window from it: the balance line,
 * tabs of goods sorted by their group, VIP progress and the purchase history. Load fetches and
 * renders; on a store build it then starts the store and renders again so store prices appear, and
 * may buy a good requested through Auto. Every purchase path sets message, then reloads, so the
 * page always ends on the server's new state. The static tab and pendingSession outlive each
 * window instance, and Store.Credited is replaced on every Show.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using UnityEngine;
using UnityEngine.UIElements;
using Newtonsoft.Json.Linq;

namespace KeelToOrbit
{
    /// The shop – packs, items, the VIP tier and your purchases.
    public class ShopWindow
    {
        /// Which group of goods is showing – remembered between visits.
        static string tab;
        /// Set when checkout has opened the hosted payment page – confirmed from here once the player is back.
        static string pendingSession;
        /// Set by a caller to buy the highlighted good at once on a store build. Reset after use, so an ordinary
        /// visit isn't changed by it.
        public static string Auto;
        ScrollView body;
        /// <summary>
        /// The server's shop payload, null until a fetch succeeds; until then Render draws only the
        /// message.
        /// </summary>
        JObject data;
        string message;
        string highlight;   // the good to bring into view

        public static void Open(string highlight = null) => new ShopWindow { highlight = highlight }.Show();

        void Show()
        {
            body = Window.Open(Tr.T("shop.title"));
            Store.Credited = text => { message = text; Load(); };   // a purchase the store has credited
            Load();
        }

        async Task Load()
        {
            // The store query is added only on store builds. A failed fetch keeps the previous
            // data and shows the error in its place.
            try { data = await Api.Get(Store.Name != null ? "/api/shop?store=" + Store.Name : "/api/shop"); } catch (ApiException e) { message = e.Message; }
            Render();
            // Web builds stop after one render; the store start and the second render happen only
            // for a store.
            if (Store.Name == null) return;
            try { await Store.Start(); } catch (ApiException e) { message = e.Message; }   // here, so the price is on the page before anyone taps it
            Render();
            // Asked to buy this good on arrival – put its payment up now.
            string auto = Auto;
            // Auto is cleared before buying because Run reloads through Load, which would
            // otherwise start the same purchase again. It fires only when the requested good is
            // the highlighted one.
            if (auto != null && auto == highlight) { Auto = null; await Run(() => Store.Buy(auto, (string)data["accountToken"])); }
        }

        /// <summary>
        /// Goods without a group count as "gold".
        /// </summary>
        static string Group(JToken x) => (string)x["group"] ?? "gold";

        /// "1,234,567 gold" / "1,200 золота" – the unit is the number's own, so not every number takes the same word.
        public static string GoldText(double n) => Tr.Plural(n, "shop.gold");
        /// "VIP 5" – the badge of a member's tier.
        public static string Badge(int level) => Tr.T("shop.vip.badge", ("n", Tr.Num(level)));

        void Render()
        {
            body.Clear();
            if (message != null) body.Add(Ui.Text(message, "notice"));
            if (data == null) return;
            var vip = data["vip"] as JObject;
            // A missing vip block gives level 0 for display, but the session's VIP level is then
            // left as it was rather than reset.
            int vipLevel = (int?)vip?["level"] ?? 0;
            if (vip != null) Session.SetVip(vipLevel);

            // With level 3 and founder set, this reads the gold balance, then " · " and the VIP 3
            // badge, then " · ⚓ " and the founder title.
            body.Add(Ui.Text(Tr.T("shop.balance", ("gold", GoldText((double?)data["gold"] ?? 0))) + (vipLevel > 0 ? " · " + Badge(vipLevel) : "")
                + ((bool?)data["founder"] == true ? " · ⚓ " + Tr.T("game.founder.title") : ""), "section"));
            if (pendingSession != null)
            {
                body.Add(Ui.Row("progress",
                    Ui.Text(Tr.T("unity.shop.paying")),
                    Ui.Act(Tr.T("unity.shop.check"), () => Confirm())));
            }

            var goods = ((data["packs"] as JArray) ?? new JArray()).Concat((data["items"] as JArray) ?? new JArray()).ToList();
            // Tabs follow the server's group order and drop any group with no goods in it.
            var tabs = ((data["groups"] as JArray)?.Select(g => (string)g).Where(g => goods.Any(x => Group(x) == g)) ?? new List<string>()).ToList();
            // Appending these two means tabs is never empty, which the tabs[0] fallback below
            // relies on.
            tabs.Add("vip");       // your tier and the way up – always there
            tabs.Add("history");   // everything you've bought
            if (highlight != null)
            {
                // A highlighted good switches to its own group; if its id isn't found, the
                // remembered tab stays.
                var hot = goods.FirstOrDefault(x => (string)x["id"] == highlight);
                if (hot != null) tab = Group(hot);
            }
            // A remembered group that no longer has goods falls back to the first tab.
            if (tab == null || !tabs.Contains(tab)) tab = tabs[0];
            // Picking a tab clears highlight, so later renders no longer force the highlighted
            // good's group.
            body.Add(Ui.Tabs(tabs.Select(id => (id, Tr.T((id == "vip" || id == "history" ? "shop.tab." : "shop.group.") + id))), tab, id => { tab = id; highlight = null; Render(); }));

            if ((bool?)data["enabled"] == false) body.Add(Ui.Text(Tr.T("shop.disabled"), "notice"));
            if (tab == "vip") VipCard(body, data["vip"] as JObject);
            else if (tab == "history") History();
            else
            {
                body.Add(Ui.Text(Tr.T("shop.group." + tab + ".hint"), "why"));
                var grid = Ui.Row("cards");
                VisualElement lit = null;
                foreach (JObject p in ((data["packs"] as JArray) ?? new JArray()).OfType<JObject>().Where(p => Group(p) == tab))
                { var c = Pack(p); if ((string)p["id"] == highlight) lit = c; grid.Add(c); }
                foreach (JObject i in ((data["items"] as JArray) ?? new JArray()).OfType<JObject>().Where(i => Group(i) == tab))
                { var c = Item(i); if ((string)i["id"] == highlight) lit = c; grid.Add(c); }
                body.Add(grid);
                // The scroll waits 50 ms for layout and checks the card is still attached, since
                // another render may have cleared the body by then.
                if (lit != null) { lit.AddToClassList("highlight"); body.schedule.Execute(() => { if (body.Contains(lit)) body.ScrollTo(lit); }).StartingIn(50); }
            }

            if (Store.Name != null)
            {
                body.Add(Ui.Text(Tr.T(Store.Name == "apple" ? "unity.store.noteApple" : "unity.store.noteGoogle"), "why"));
                // The restore button is offered only on the Apple store.
                if (Store.Name == "apple") body.Add(Ui.Act(Tr.T("unity.store.restore"), () => Run(Store.Restore)));
            }
            else
            {
                body.Add(Ui.Text(Tr.T("shop.stripe"), "why"));
                if ((bool?)data["invoices"] == true) body.Add(Ui.Text(Tr.T("shop.invoice"), "why"));
            }
            body.Add(Ui.Text(Tr.T("shop.terms"), "why"));
        }

        VisualElement Pack(JObject p)
        {
            var card = new VisualElement();
            card.AddToClassList("card");
            if ((bool?)p["best"] == true) card.Add(Ui.Text(Tr.T("shop.best"), "badge"));
            card.Add(Ui.Text((string)p["name"], "name"));
            card.Add(Ui.Text(GoldText((double?)p["gold"] ?? 0), "gold"));
            if ((double?)p["bonus"] > 0) card.Add(Ui.Text(Tr.T("shop.bonus", ("n", Tr.Num((double)p["bonus"]))), "sub"));
            if ((double?)p["vipPoints"] > 0) card.Add(Ui.Text(Tr.T("shop.vip.packPoints", ("n", Tr.Num((double)p["vipPoints"]))), "sub"));
            card.Add(Ui.Text((string)p["desc"], "desc"));
            if (Store.Name != null)
            {
                string id = (string)p["id"];
                // The store's own price for it, fetched when this page opened; null if the store doesn't offer it.
                var priced = Store.Price(id);
                // The server's buy state is kept when the store has a price or the server already
                // refuses. If the store has no price and the server says ok, the button is
                // disabled with an "unavailable" reason instead.
                var buy = priced != null || (bool?)p["buy"]?["ok"] == false ? p["buy"] : JObject.FromObject(new { ok = false, reason = Tr.T("unity.store.unavailable") });
                // The label shows the store's price, or the server's price when the store gave
                // none.
                card.Add(Ui.Act(Tr.T("shop.buy") + " · " + (priced ?? (string)p["price"]), () => Run(() => Store.Buy(id, (string)data["accountToken"])), buy, "primary"));
            }
            else card.Add(Ui.Act(Tr.T("shop.buy") + " · " + (string)p["price"], () => Checkout((string)p["id"]), p["buy"], "primary"));
            return card;
        }

        /// Items bought with gold – each with its own limit, counted against what you already own, so a full one
        /// says so instead of offering a click.
        VisualElement Item(JObject it)
        {
            // max defaults to 1; have uses count, else 1 if owned, else 0. For example, max 3 and
            // count 3 make the item full: no price, a "full" line and no button.
            int max = (int?)it["max"] ?? 1, have = (int?)it["count"] ?? ((bool?)it["owned"] == true ? 1 : 0);
            bool full = have >= max;
            var card = new VisualElement();
            card.AddToClassList("card");
            card.Add(Ui.Text((string)it["name"], "name"));
            if (!full) card.Add(Ui.Text(GoldText((double?)it["price"] ?? 0), "gold"));
            card.Add(Ui.Text((string)it["desc"], "desc"));
            if (max > 1) card.Add(Ui.Text(full ? Tr.T("shop.item.full", ("max", max)) : Tr.T("shop.item.count", ("n", have), ("max", max), ("price", GoldText((double?)it["price"] ?? 0))), "ok"));
            else if (full) card.Add(Ui.Text(Tr.T("shop.owned"), "ok"));
            if (!full) card.Add(Ui.Act(Tr.T(max > 1 ? "shop.buyNext" : "shop.buyForGold"), () => BuyItem((string)it["id"]), it["buy"], "primary"));
            return card;
        }

        // ---- VIP -------------------------

        /// Your tier, your points and how far it is to the next one.
        public static void VipCard(VisualElement body, JObject vip)
        {
            if (vip == null) return;
            int level = (int?)vip["level"] ?? 0;
            double points = (double?)vip["points"] ?? 0, levelPoints = (double?)vip["levelPoints"] ?? 0;
            var next = vip["next"] as JObject;

            body.Add(Ui.Row("chips", Ui.Chip(Badge(level)), Ui.Chip(Tr.Plural(points, "shop.vip.points"))));
            // Progress is measured from the start of the current tier. For example, with
            // levelPoints 100, points 150 and next at 300, the bar shows 50 of 200. Math.Max keeps
            // the total at least 1. At the top tier the bar is full.
            body.Add(next != null ? Ui.Bar(points - levelPoints, Math.Max(1, (double)next["points"] - levelPoints)) : Ui.Bar(1, 1));
            body.Add(Ui.Text(next != null ? Tr.T("shop.vip.next", ("level", Badge((int)next["level"])), ("points", Tr.Plural((double)next["need"], "shop.vip.points"))) : Tr.T("shop.vip.max"), "sub"));
            body.Add(Ui.Text(Tr.T("shop.vip.hint"), "why"));
        }

        void History()
        {
            var list = ((data["purchases"] as JArray) ?? new JArray()).OfType<JObject>().ToList();
            if (list.Count == 0) { body.Add(Ui.Text(Tr.T("shop.history.empty"), "why")); return; }
            foreach (JObject p in list)
            {
                // "at" is in Unix milliseconds and is shown as a local calendar day.
                var day = DateTimeOffset.FromUnixTimeMilliseconds((long)p["at"]).LocalDateTime.ToString("yyyy-MM-dd");
                body.Add(Ui.Row("stat", Ui.Text(day + " · " + (string)p["name"], "k"), Ui.Text(GoldText((double)p["gold"]) + " · " + (string)p["price"], "v")));
            }
        }

        async Task Run(Func<Task<string>> action)
        {
            // The "buying" notice is drawn before the await, so it shows while the purchase runs.
            message = Tr.T("shop.buying"); Render();
            // The action's returned text becomes the notice. Load runs whether the purchase
            // succeeded or not.
            try { message = await action(); } catch (ApiException e) { message = e.Message; }
            await Load();
        }

        async Task Checkout(string packId)
        {
            message = Tr.T("shop.buying"); Render();
            try
            {
                var r = await Api.Post("/api/shop/checkout", new { packId });
                // The session id is kept in a static field, so the "check" row still appears after
                // the window is closed and opened again.
                pendingSession = (string)r["sessionId"];
                // Payment continues on the hosted page outside the game; Confirm finishes it when
                // the player taps check.
                Application.OpenURL((string)r["url"]);
                message = null;   // the hosted page now
            }
            catch (ApiException e) { message = e.Message; }
            await Load();
        }

        async Task BuyItem(string id)
        {
            var (text, warning) = await Ui.Call(() => Api.Post("/api/shop/item", new { itemId = id }));
            // The returned text wins; if it is null, the warning is shown.
            message = text ?? warning;
            await Load();
        }

        async Task Confirm()
        {
            try
            {
                var r = await Api.Post("/api/shop/confirm", new { sessionId = pendingSession });
                message = (string)r["text"];
                // pendingSession is cleared only on success, so a failed confirm leaves the check
                // button in place for a retry.
                pendingSession = null;
            }
            catch (ApiException e) { message = e.Message; }
            await Load();
        }
    }
}
