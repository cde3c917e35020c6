using System;
using System.Linq;
using System.Reflection;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UIElements;
using Xunit;
using static KeelToOrbit.Tests.Harness;

namespace KeelToOrbit.Tests
{
    public class StoreTests
    {
        const string Pack = "gold_m", PackName = "Chest of gold";

        /// <summary>
        /// A guest at base on a phone, the shop open at the pack, its store-priced buy button pressed;
        /// gives the player's gold before the buy.
        /// </summary>
        static double BuyOnPhone(Action<string> check)
        {
            Reset();
            Application.platform = RuntimePlatform.Android;
            // Store.Name is fixed when Store is first touched; another test may have touched it on the desktop.
            Store.Name = "google";
            try
            {
                var id = Guest();
                Start();
                Assert.True(Until(() => App.I.Scene3D.gameObject.activeSelf && Session.PlayerId == id), "no base");
                double gold;
                lock (World.Lock) gold = World.Players[id].Gold;

                ShopWindow.Open(Pack);
                Button buy = null;
                // The button takes the store's price once the store has listed the packs.
                Assert.True(Until(() => (buy = All().Where(e => TextOf(e) == PackName).Select(e => e.parent.Q<Button>()).FirstOrDefault()) != null
                    && buy.enabledInHierarchy && buy.text.EndsWith("USD")), "no store-priced buy button");
                UiInput.Click(buy);
                check(id);
                return gold;
            }
            finally
            {
                Store.Name = null;
            }
        }

        static double Gold(string id)
        {
            lock (World.Lock) return World.Players[id].Gold;
        }

        /// <summary>The purchase token of the paid order the store still owes (the app keeps its store private).</summary>
        static string Receipt()
        {
            var store = typeof(Store).GetField("store", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var owed = (System.Collections.IEnumerable)typeof(StoreController).GetField("owed", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(store);
            return owed.Cast<PendingOrder>().Last().Info.Google.PurchaseToken;
        }

        static int Confirmed() => StoreStandIn.Confirmed.Count(o => o.CartOrdered.Items()[0].Product.definition.id == Pack);

        [Fact]
        public void UnpaidBuyShowsRefusalAndCreditsNothing()
        {
            var confirmed = Confirmed();
            string player = null;
            var before = BuyOnPhone(id =>
            {
                player = id;
                Assert.True(Until(() => Shows(Tr.T("unity.store.failed", ("reason", PurchaseFailureReason.NotPaid)))), "no refusal");
            });
            Assert.Equal(before, Gold(player));
            Assert.Empty((JArray)Get("/api/shop")["purchases"]);
            Assert.Equal(confirmed, Confirmed());
        }

        [Fact]
        public void PaidBuyIsCreditedOnceAndConfirmed()
        {
            var confirmed = Confirmed();
            StoreStandIn.PayNext(Pack);
            string player = null;
            var before = BuyOnPhone(id =>
            {
                player = id;
                // The store paid; the server's billing stand-in refuses until the test marks the receipt paid.
                Assert.True(Until(() => Shows("The payment has not arrived")), "no refusal");
                Assert.Equal(500, Gold(id));   // nothing credited yet
                Assert.True(GameServer.ApiShop.MarkPaid(World, Receipt()));
                Await(Store.Restore());   // the store hands the still unconfirmed order back
                Assert.True(Until(() => Shows(PackName + ": +550 gold")), "no credit text");
            });
            // Let any late delivery (a resent order) arrive before counting.
            FrameLoop.RunFor(300);
            Assert.Equal(before + 550, Gold(player));
            Assert.Single((JArray)Get("/api/shop")["purchases"]);
            Assert.Equal(confirmed + 1, Confirmed());
        }
    }
}
