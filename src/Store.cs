using System;
using System.Collections.Generic;
using System.Linq;
using System.Threading.Tasks;
using Newtonsoft.Json.Linq;
using UnityEngine;
using UnityEngine.Networking;
using UnityEngine.Purchasing;

namespace KeelToOrbit {
// The payment stores the phone uses.
//
// Unity IAP drives BOTH stores; only the receipt shape differs (a transaction id for Apple,
// a purchase token for Google).
//
// Every OnPurchasePending call ends in ConfirmPurchase once the server has credited the pack —
// credit and confirm are separate steps, and a crash between them costs a refetch, never a pack.

public static class Store {
    // The store this build talks to — null where no phone store can answer.
    public static string Name = Application.platform == RuntimePlatform.Android ? "google"
        : Application.platform == RuntimePlatform.IPhonePlayer ? "apple" : null;

    /// <summary>
    /// Created once and reused across reconnects, so the event handlers below are attached only
    /// once.
    /// </summary>
    private static StoreController store;
    private static Task started;

    // Connects once per session; a connect that failed is tried again on the next call.
    public static Task Start() {
        if (Name == null) return Task.CompletedTask;
        // A task that is still running or has succeeded is shared by every caller. Only a faulted
        // one is replaced, so a failure is retried on the next call.
        if (started == null || started.IsFaulted) started = Connect();
        return started;
    }

    private static async Task Connect() {
        // Product ids come from the server catalog for this store; any id the phone store does not
        // know simply stays unbuyable (Price returns null).
        var cat = await Api.Get("/api/shop?store=" + Name);
        var packs = (cat["packs"] as JArray)?.OfType<JObject>().ToList() ?? new List<JObject>();
        if (store == null) {
            store = UnityIAPServices.StoreController(); // Google/Apple — Unity Gaming Services Integrated Purchasing
            store.OnPurchasePending += OnPending;
            // These handlers are empty on purpose: crediting happens in OnPending, and fetched
            // purchases also arrive there.
            store.OnPurchaseConfirmed += _ => { }; // credited in OnPending already
            store.OnPurchaseFailed += OnFailed;
            store.OnPurchaseDeferred += order => Finish(ProductId(order), Tr.T("unity.store.deferred"));
            store.OnPurchasesFetched += _ => { };
            store.OnPurchasesFetchFailed += f => Debug.LogWarning("Sklep: zakupy niepobrane — " + f.Message);
        }
        // One completion per Connect, completed by whichever of the three handlers fires first;
        // TrySet* ignores the later ones.
        var fetched = new TaskCompletionSource<bool>();
        Action<List<Product>> ok = _ => fetched.TrySetResult(true);
        Action<ProductFetchFailed> failed = f => {
            Debug.LogWarning($"Sklep: nie pobrano {f.FailedFetchProducts?.Count ?? 0} produktów — {f.FailureReason}");
            fetched.TrySetResult(true); // partial: the products that did come back are usable
        };
        // Nothing else clears a pending product fetch — without this a lost store connection
        // would leave Start() (and every Buy() behind it) waiting forever.
        Action<StoreConnectionFailureDescription> lost = d =>
            fetched.TrySetException(new ApiException(0, Tr.T("unity.store.offline")));
        // Handlers are attached before Connect and FetchProducts, so an answer that comes back
        // straight away is not lost.
        store.OnProductsFetched += ok;
        store.OnProductsFetchFailed += failed;
        store.OnStoreDisconnected += lost;
        try {
            await store.Connect();
            store.FetchProducts(packs.Select(p => new ProductDefinition((string)p["id"], ProductType.Consumable)).ToList());
            await fetched.Task;
        } finally { store.OnProductsFetched -= ok; store.OnProductsFetchFailed -= failed; store.OnStoreDisconnected -= lost; }
        // Purchases the GP / App Store still owes.
        store.FetchPurchases();
    }

    // The GP / App Store's own localized price for a pack id, or null when it cannot be bought.
    public static string Price(string id) {
        // Null both before the store has connected and for products the store reports as not
        // purchasable.
        var p = store?.GetProductById(id);
        return p != null && p.availableToPurchase ? p.metadata.localizedPriceString : null;
    }

    // Every purchase the store reports — the one this app asked for (buyingId) and any still open
    // from earlier. The server credits it first, then the store gets the confirmation.
    private static async void OnPending(PendingOrder order) {
        var id = ProductId(order);
        try {
            // A Google purchase token when present; otherwise the transaction id.
            var token = order.Info.Google?.PurchaseToken ?? order.Info.TransactionID;
            var reply = await Api.Post("/api/shop/store", Name == "apple"
                ? new { store = Name, id, tx_id = order.Info.TransactionID }
                : new { store = Name, id, purchase_token = token });
            // Confirms only after the server answered without an error. If the post throws, the
            // order stays unconfirmed for the store to deliver again.
            store.ConfirmPurchase(order);
            var text = (string)reply["text"];
            // A reply for the buy a banner is waiting on goes to that buy; any other reply, such
            // as a restored or resent purchase, goes to Credited.
            if (!Finish(id, text)) Credited?.Invoke(text); // a bought pack's own delivery
        } catch (ApiException e) { // unknown pack or verification refused: keep Pending (the store resends) either way
            Debug.LogWarning("Sklep: zakup " + id + " czeka — " + e.Message);
            // Only the awaited buy is failed; unrelated orders are just logged.
            if (id == buyingId) buying?.TrySetException(e);
        }
    }

    // The text of a credited pack that no buy was waiting on.
    public static Action<string> Credited;

    /// <summary>
    /// Only the first item in the cart is used; an empty cart gives null, which Finish never
    /// matches.
    /// </summary>
    private static string ProductId(Order order) => order.CartOrdered.Items().FirstOrDefault()?.Product.definition.id;

    private static void OnFailed(FailedOrder order) {
        // Failures of orders other than the awaited buy are ignored.
        if (ProductId(order) != buyingId) return;
        buying?.TrySetException(new ApiException(0, order.FailureReason == PurchaseFailureReason.UserCancelled
            ? Tr.T("unity.store.cancelled") : Tr.T("unity.store.failed", ("reason", order.FailureReason.ToString()))));
    }

    // The buy a banner is waiting on — everything else purchased is someone else's delivery.
    private static string buyingId;
    private static TaskCompletionSource<string> buying;

    // Hands a pack's text to the buy a banner is waiting on — true when it was such a buy, which
    // keeps it out of the Credited delivery. Once per buy: a finished buy has nothing left to answer.
    private static bool Finish(string id, string text) {
        // Never completes the same TaskCompletionSource twice, and ignores text for ids other than
        // the awaited one.
        if (id == null || id != buyingId || buying == null || buying.Task.IsCompleted) return false;
        buying.TrySetResult(text);
        return true;
    }

    // The shop button — answers with the server's text for the credited pack.
    public static async Task<string> Buy(string id, string accountToken) {
        // The wait here throws if the connection failed, so Buy surfaces that failure instead of
        // buying blind.
        await Start();
        // Null when the store has no such product to sell.
        if (Price(id) == null) throw new ApiException(0, Tr.T("unity.store.unavailable"));
        // The account token travels with the purchase: GP's obfuscated account id, StoreKit's
        // appAccountToken — set before the purchase starts.
        if (Guid.TryParse(accountToken, out var guid)) {
            store.GooglePlayStoreExtendedService?.SetObfuscatedAccountId(accountToken);
            store.AppleStoreExtendedService?.SetAppAccountToken(guid);
        }
        // Only one buy is tracked at a time: a second Buy replaces buyingId and buying, and the
        // first caller's task then never completes through Finish.
        buyingId = id;
        buying = new TaskCompletionSource<string>();
        store.PurchaseProduct(id); // returns at once — the answer comes through OnPending
        return await buying.Task;
    }

    // Asks the store to hand back earlier purchases; they arrive through OnPending.
    public static async Task<string> Restore() {
        await Start();
        var done = new TaskCompletionSource<string>();
        // The callback reports only whether the restore request succeeded; the restored packs
        // themselves arrive separately through OnPending and Credited.
        store.RestoreTransactions((ok, error) => {
            if (ok) done.TrySetResult(Tr.T("unity.store.restored"));
            else done.TrySetException(new ApiException(0, error ?? Tr.T("unity.store.offline")));
        });
        return await done.Task;
    }
}
}
