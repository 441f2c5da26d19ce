/*
 * Wraps Unity IAP behind promises, using one shared instance. Init registers the products in a
 * configuration builder and starts UnityPurchasing. The OnInitialized or OnInitializeFailed
 * callback then settles the init promise, and the controller that OnInitialized receives is what
 * IsInitialized checks. BuyProductID and RestorePurchases need that controller. A purchase promise
 * is settled by ProcessPurchase or by OnPurchaseFailed.
 */
using System;
using System.Collections.Generic;
using AlreNor.Services.DevTools.EventListener;
using RSG;
using UnityEngine;
using UnityEngine.Purchasing;

namespace AlreNor.Services.ExternalServices.IAP
{
    /// <summary>
    /// In-app purchases through the store. A completed purchase is announced under
    /// ProductPurchasedNotification with the Product.
    /// </summary>
    public class IAPManager : IStoreListener
    {
        /// <summary>
        /// Event name passed to EventListenerCenter for every processed purchase, including
        /// purchases not started through BuyProductID.
        /// </summary>
        public static string ProductPurchasedNotification = "ProductPurchasedNotification";

        public static IAPManager Instance { get; private set; }

        private IStoreController _controller;
        private ConfigurationBuilder _builder;
        private Promise<ConfigurationBuilder> _initPromise;
        /// <summary>
        /// Holds the promise of the latest BuyProductID call; each call replaces it.
        /// </summary>
        private Promise<PurchaseProcessingResult> _purchasePromise;

        public static IPromise<ConfigurationBuilder> Init(List<IAPProduct> products)
        {
            if (Instance == null)
            {
                Instance = new IAPManager();
            }
            // Once the store is initialised, later calls resolve at once with the existing
            // builder, and the new product list is ignored.
            if (Instance.IsInitialized())
            {
                return Promise<ConfigurationBuilder>.Resolved(Instance._builder);
            }
            // A call made while initialisation is pending shares that promise instead of starting
            // UnityPurchasing again.
            if (Instance._initPromise != null && Instance._initPromise.CurState == PromiseState.Pending)
            {
                return Instance._initPromise;
            }
            // A new builder is made for each attempt, including an attempt after a failed one.
            Instance._builder = ConfigurationBuilder.Instance();
            foreach (IAPProduct product in products)
            {
                Instance._builder.AddProduct(product.Id, product.Type);
            }
            Instance._initPromise = new Promise<ConfigurationBuilder>();
            IPromise<ConfigurationBuilder> promise = Instance._initPromise;
            // The promise must exist before Initialize is called, because the store callbacks
            // settle _initPromise.
            UnityPurchasing.Initialize(Instance, Instance._builder);
            return promise;
        }

        public bool IsInitialized()
        {
            return _controller != null;
        }

        public IPromise<PurchaseProcessingResult> BuyProductID(string productId)
        {
            if (!IsInitialized())
            {
                return Promise<PurchaseProcessingResult>.Rejected(new Exception("The store is not initialized"));
            }
            _purchasePromise = new Promise<PurchaseProcessingResult>();
            IPromise<PurchaseProcessingResult> promise = _purchasePromise;
            _controller.InitiatePurchase(productId);
            return promise;
        }

        public IPromise<bool> RestorePurchases()
        {
            if (!IsInitialized())
            {
                return Promise<bool>.Rejected(new Exception("The store is not initialized"));
            }
            Promise<bool> promise = new Promise<bool>();
            // Resolves with the flag the store passes to the restore callback; this path never
            // rejects.
            _controller.RestoreTransactions(promise.Resolve);
            return promise;
        }

        #region IStoreListener

        public void OnInitialized(IStoreController controller)
        {
            // Storing the controller is what makes IsInitialized true for BuyProductID and
            // RestorePurchases.
            _controller = controller;
            _initPromise.Resolve(_builder);
        }

        public void OnInitializeFailed(InitializationFailureReason error)
        {
            _initPromise.Reject(new Exception("Store initialisation failed: " + error));
        }

        public PurchaseProcessingResult ProcessPurchase(PurchaseEventArgs e)
        {
            // Only a purchase promise that is still pending is resolved, so an unrequested or
            // restored purchase never touches an already settled promise.
            if (_purchasePromise != null && _purchasePromise.CurState == PromiseState.Pending)
            {
                _purchasePromise.Resolve(PurchaseProcessingResult.Complete);
            }
            // Every processed product is announced, so listeners see restored purchases as well as
            // new ones.
            EventListenerCenter.Default.SetValueAndForceNotify(ProductPurchasedNotification, e.purchasedProduct);
            // Returning Complete tells the store that the purchase needs no further processing.
            return PurchaseProcessingResult.Complete;
        }

        public void OnPurchaseFailed(Product product, PurchaseFailureReason reason)
        {
            Debug.LogError("Purchase of " + product.definition.id + " failed: " + reason);
            if (_purchasePromise != null && _purchasePromise.CurState == PromiseState.Pending)
            {
                _purchasePromise.Reject(new Exception("Purchase failed: " + reason));
            }
        }
        #endregion
    }
}
