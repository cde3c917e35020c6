// Stands in for the phone store (in-app purchases): connects and lists products with a price, but answers every
// purchase as not paid. Only a test's own call StoreStandIn.PayNext(productId) makes the next purchase of that
// product come back paid (a pending order), so the crediting path can be tested; StoreStandIn.Confirmed lists
// the orders the app has confirmed.
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Linq;
using System.Threading.Tasks;

namespace UnityEngine.Purchasing
{
    // The test hooks. No start, setting or argument of the store itself pays.
    public static class StoreStandIn
    {
        private static readonly object gate = new();
        private static readonly List<string> payNext = new();
        private static readonly List<PendingOrder> confirmed = new();

        // Makes the next purchase of productId come back paid (once per call).
        public static void PayNext(string productId)
        {
            lock (gate) payNext.Add(productId);
        }

        // The orders the app confirmed with ConfirmPurchase, oldest first.
        public static IReadOnlyList<PendingOrder> Confirmed
        {
            get { lock (gate) return confirmed.ToList(); }
        }

        internal static bool TakePaid(string productId)
        {
            lock (gate) return payNext.Remove(productId);
        }

        internal static void Confirm(PendingOrder order)
        {
            lock (gate) confirmed.Add(order);
        }
    }

    public static class UnityIAPServices
    {
        public static StoreController StoreController() => new();
    }

    public class GooglePlayStoreExtendedService
    {
        public string ObfuscatedAccountId { get; private set; }

        public void SetObfuscatedAccountId(string id) => ObfuscatedAccountId = id;
    }

    public class AppleStoreExtendedService
    {
        public Guid AppAccountToken { get; private set; }

        public void SetAppAccountToken(Guid token) => AppAccountToken = token;
    }

    // Every answer is posted to the main thread (FrameLoop.Post), as a store answers later, never inside the call.
    public class StoreController
    {
        public event Action<PendingOrder> OnPurchasePending;
        public event Action<Order> OnPurchaseConfirmed;
        public event Action<FailedOrder> OnPurchaseFailed;
        public event Action<DeferredOrder> OnPurchaseDeferred;
        public event Action<List<Order>> OnPurchasesFetched;
        public event Action<PurchasesFetchFailureDescription> OnPurchasesFetchFailed;
        public event Action<List<Product>> OnProductsFetched;
        public event Action<ProductFetchFailed> OnProductsFetchFailed;
        public event Action<StoreConnectionFailureDescription> OnStoreDisconnected;

        private bool connected;
        private readonly Dictionary<string, Product> products = new();
        // Paid orders not yet confirmed: the store hands them back until they are.
        private readonly List<PendingOrder> owed = new();

        public GooglePlayStoreExtendedService GooglePlayStoreExtendedService { get; } =
            Application.platform == RuntimePlatform.Android ? new GooglePlayStoreExtendedService() : null;
        public AppleStoreExtendedService AppleStoreExtendedService { get; } =
            Application.platform == RuntimePlatform.IPhonePlayer ? new AppleStoreExtendedService() : null;

        public Task Connect()
        {
            var done = new TaskCompletionSource();
            FrameLoop.Post(() =>
            {
                connected = true;
                done.TrySetResult();
            });
            return done.Task;
        }

        public void FetchProducts(List<ProductDefinition> definitions)
        {
            FrameLoop.Post(() =>
            {
                if (!connected)
                {
                    OnProductsFetchFailed?.Invoke(new ProductFetchFailed { FailedFetchProducts = definitions, FailureReason = "not connected" });
                    return;
                }
                var list = definitions.Select(d => products[d.id] = new Product(d, PriceOf(d.id))).ToList();
                OnProductsFetched?.Invoke(list);
            });
        }

        public Product GetProductById(string id) => products.GetValueOrDefault(id);

        public void PurchaseProduct(string id)
        {
            FrameLoop.Post(() =>
            {
                var product = connected ? GetProductById(id) : null;
                if (product == null)
                {
                    var unknown = new Product(new ProductDefinition(id, ProductType.Consumable), null);
                    OnPurchaseFailed?.Invoke(new FailedOrder(unknown, new OrderInfo(), PurchaseFailureReason.ProductUnavailable));
                    return;
                }
                var info = new OrderInfo { TransactionID = Guid.NewGuid().ToString("N") };
                if (!StoreStandIn.TakePaid(id))
                {
                    OnPurchaseFailed?.Invoke(new FailedOrder(product, info, PurchaseFailureReason.NotPaid));
                    return;
                }
                if (Application.platform == RuntimePlatform.Android)
                    info.Google = new GoogleOrderInfo { PurchaseToken = Guid.NewGuid().ToString("N") };
                var order = new PendingOrder(product, info);
                owed.Add(order);
                OnPurchasePending?.Invoke(order);
            });
        }

        // Recorded at once, so a fetch queued meanwhile does not hand the order back; the event comes later.
        public void ConfirmPurchase(PendingOrder order)
        {
            if (!owed.Remove(order)) return;
            StoreStandIn.Confirm(order);
            FrameLoop.Post(() => OnPurchaseConfirmed?.Invoke(order));
        }

        // Hands back the paid orders not yet confirmed.
        public void FetchPurchases()
        {
            FrameLoop.Post(() =>
            {
                if (!connected)
                {
                    OnPurchasesFetchFailed?.Invoke(new PurchasesFetchFailureDescription { Message = "not connected" });
                    return;
                }
                var list = owed.ToList();
                OnPurchasesFetched?.Invoke(list.Cast<Order>().ToList());
                foreach (var order in list) OnPurchasePending?.Invoke(order);
            });
        }

        public void RestoreTransactions(Action<bool, string> done)
        {
            FrameLoop.Post(() =>
            {
                if (!connected)
                {
                    done(false, "not connected");
                    return;
                }
                done(true, null);
                foreach (var order in owed.ToList()) OnPurchasePending?.Invoke(order);
            });
        }

        // A plain price derived from the id: the same id always gets the same price.
        private static string PriceOf(string id)
        {
            var n = 0;
            foreach (var c in id) n = (n * 31 + c) % 1000;
            return (n % 20 + 0.99m).ToString("0.00", CultureInfo.InvariantCulture) + " USD";
        }
    }
}
