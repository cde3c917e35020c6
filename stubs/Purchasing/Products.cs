// Stands in for the phone store (in-app purchases): products, orders and failure reports. Nothing here is ever paid.
using System.Collections.Generic;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Only Consumable is defined here, unlike Unity IAP, which also has NonConsumable and
    /// Subscription.
    /// </summary>
    public enum ProductType
    {
        Consumable
    }

    public class ProductDefinition
    {
        public readonly string id;
        public readonly ProductType type;

        public ProductDefinition(string id, ProductType type)
        {
            this.id = id;
            this.type = type;
        }
    }

    public class ProductMetadata
    {
        public readonly string localizedPriceString;

        public ProductMetadata(string price)
        {
            localizedPriceString = price;
        }
    }

    public class Product
    {
        public readonly ProductDefinition definition;
        public readonly ProductMetadata metadata;
        public readonly bool availableToPurchase;

        internal Product(ProductDefinition definition, string price)
        {
            this.definition = definition;
            metadata = new ProductMetadata(price);
            // Availability follows only from whether a price was given, whereas Unity IAP takes it
            // from the store's product listing.
            availableToPurchase = price != null;
        }
    }

    public class CartItem
    {
        public readonly Product Product;

        internal CartItem(Product product)
        {
            Product = product;
        }
    }

    public class Cart
    {
        private readonly List<CartItem> items = new();

        internal Cart(Product product)
        {
            items.Add(new CartItem(product));
        }

        public IReadOnlyList<CartItem> Items() => items;
    }

    // Google's part of an order's receipt.
    public class GoogleOrderInfo
    {
        public string PurchaseToken { get; internal set; }
    }

    public class OrderInfo
    {
        public string TransactionID { get; internal set; }
        // Set only when the platform is Android.
        public GoogleOrderInfo Google { get; internal set; }
    }

    public abstract class Order
    {
        public Cart CartOrdered { get; }
        public OrderInfo Info { get; }

        protected Order(Product product, OrderInfo info)
        {
            CartOrdered = new Cart(product);
            Info = info;
        }
    }

    // A paid order the app has still to confirm.
    public class PendingOrder : Order
    {
        internal PendingOrder(Product product, OrderInfo info) : base(product, info) { }
    }

    // Waiting for someone's approval; the stand-in never makes one.
    public class DeferredOrder : Order
    {
        internal DeferredOrder(Product product, OrderInfo info) : base(product, info) { }
    }

    public enum PurchaseFailureReason
    {
        UserCancelled,
        ProductUnavailable,
        /// <summary>
        /// NotPaid is this stub's own reason and is not one of Unity IAP's values.
        /// </summary>
        NotPaid
    }

    public class FailedOrder : Order
    {
        public PurchaseFailureReason FailureReason { get; }

        internal FailedOrder(Product product, OrderInfo info, PurchaseFailureReason reason) : base(product, info)
        {
            FailureReason = reason;
        }
    }

    public class ProductFetchFailed
    {
        public List<ProductDefinition> FailedFetchProducts { get; internal set; }
        public string FailureReason { get; internal set; }
    }

    public class PurchasesFetchFailureDescription
    {
        public string Message { get; internal set; }
    }

    public class StoreConnectionFailureDescription
    {
    }
}
