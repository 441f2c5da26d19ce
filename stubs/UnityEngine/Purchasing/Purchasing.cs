// Stand-in for UnityEngine.Purchasing, the store/billing service (Unity IAP package, not available here).
using System;
using System.Collections.Generic;
using System.Linq;

namespace UnityEngine.Purchasing
{
    /// <summary>
    /// Unity IAP also has a Subscription product type and more failure reasons than these enums
    /// list.
    /// </summary>
    public enum ProductType { Consumable, NonConsumable }
    public enum PurchaseProcessingResult { Complete, Pending }
    public enum PurchaseFailureReason { ProductUnavailable, PaymentDeclined }
    public enum InitializationFailureReason { NoProductsAvailable }

    public class ProductDefinition
    {
        public ProductDefinition(string id, ProductType type) { this.id = id; this.type = type; }
        public string id { get; }
        public ProductType type { get; }
    }

    public class Product
    {
        public Product(ProductDefinition definition) { this.definition = definition; }
        public ProductDefinition definition { get; }
    }

    public class ProductCollection
    {
        internal ProductCollection(Product[] products) { all = products; }
        public Product[] all { get; }
        public Product WithID(string id) => all.FirstOrDefault(p => p.definition.id == id);
    }

    public class ConfigurationBuilder
    {
        internal readonly List<ProductDefinition> products = new List<ProductDefinition>();

        public static ConfigurationBuilder Instance() => new ConfigurationBuilder();

        public ConfigurationBuilder AddProduct(string id, ProductType type)
        {
            products.RemoveAll(p => p.id == id);
            products.Add(new ProductDefinition(id, type));
            return this;
        }
    }

    public class PurchaseEventArgs
    {
        public PurchaseEventArgs(Product purchasedProduct) { this.purchasedProduct = purchasedProduct; }
        public Product purchasedProduct { get; }
    }

    public interface IStoreListener
    {
        void OnInitialized(IStoreController controller);
        void OnInitializeFailed(InitializationFailureReason error);
        PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e);
        void OnPurchaseFailed(Product product, PurchaseFailureReason reason);
    }

    public interface IStoreController
    {
        ProductCollection products { get; }
        void InitiatePurchase(string productId);
        void RestoreTransactions(Action<bool> callback);
    }

    // Answers synchronously, inside the call. Unpaid (the default) declines every purchase.
    public static class UnityPurchasing
    {
        // Ids bought while Paid was true, for the whole process (the store account).
        static readonly HashSet<string> owned = new HashSet<string>();

        // Only test code sets this to true.
        public static bool Paid { get; set; }

        public static void Initialize(IStoreListener listener, ConfigurationBuilder builder)
        {
            if (builder == null || builder.products.Count == 0)
                listener.OnInitializeFailed(InitializationFailureReason.NoProductsAvailable);
            else
                listener.OnInitialized(new Controller(listener, builder.products.Select(d => new Product(d)).ToArray()));
        }

        sealed class Controller : IStoreController
        {
            readonly IStoreListener listener;

            public Controller(IStoreListener listener, Product[] products)
            {
                this.listener = listener;
                this.products = new ProductCollection(products);
            }

            public ProductCollection products { get; }

            public void InitiatePurchase(string productId)
            {
                Product product = products.WithID(productId);
                if (product == null)
                    listener.OnPurchaseFailed(new Product(new ProductDefinition(productId, ProductType.Consumable)), PurchaseFailureReason.ProductUnavailable);
                else if (!Paid)
                    listener.OnPurchaseFailed(product, PurchaseFailureReason.PaymentDeclined);
                else
                {
                    owned.Add(productId);
                    // The returned result is ignored, so Pending changes nothing here; Unity IAP
                    // keeps a pending purchase open and delivers it again until it is confirmed.
                    listener.ProcessPurchase(new PurchaseEventArgs(product));
                }
            }

            /// <summary>
            /// Unity's IStoreController has no such method; restores there go through
            /// store-specific extensions.
            /// </summary>
            public void RestoreTransactions(Action<bool> callback)
            {
                foreach (Product p in products.all)
                    if (p.definition.type == ProductType.NonConsumable && owned.Contains(p.definition.id))
                        listener.ProcessPurchase(new PurchaseEventArgs(p));
                callback?.Invoke(true);
            }
        }
    }
}
