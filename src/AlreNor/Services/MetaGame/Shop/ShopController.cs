/*
 * Static entry point to the shop: every call waits on one shared catalogue promise, then works on
 * that catalogue and fires server requests without waiting for them. The promise is loaded through
 * DataLoader with a cache key and a local file path. Keeping it means the catalogue loads once. A
 * failed load clears it so the next call retries, and Reset clears it together with the cached
 * copy.
 */
using System;
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using RSG;

namespace AlreNor.Services.MetaGame.Shop
{
    /// <summary>
    /// The shop works on the local catalogue (StreamingAssets file, then cache) and tells the
    /// server beside it, so it works offline.
    /// </summary>
    public static class ShopController
    {
        private const string CACHE_KEY = "SHOP_CATALOGUE";
        private const string FILE_PATH = "shop_catalogue.json";

        private static IPromise<ShopCatalogue> _catalogue;

        public static IPromise<ShopCatalogue> GetCatalogue()
        {
            if (_catalogue == null)
            {
                _catalogue = DataLoader.GetOne<ShopCatalogue>("/shop/catalogue/get", "catalogue", null, CACHE_KEY, true, FILE_PATH);
                // Callers already holding the failed promise still see its rejection; only later
                // calls start a new load.
                _catalogue.Catch(error => { _catalogue = null; });
            }
            return _catalogue;
        }

        public static IPromise<ShopCategory> GetCategory(string categoryId)
        {
            // An unknown id rejects instead of resolving with null.
            return GetCatalogue().Then(catalogue => catalogue.Categories.ContainsKey(categoryId)
                ? Promise<ShopCategory>.Resolved(catalogue.Categories[categoryId])
                : Promise<ShopCategory>.Rejected(new Exception("Category " + categoryId + " not found")));
        }

        /// <summary>
        /// The product activated in the category (and sub-category), or null.
        /// </summary>
        public static IPromise<ShopProduct> GetCategoryActivated(string categoryId, string subCategory)
        {
            return GetCatalogue().Then(catalogue => catalogue.GetActivated(categoryId, subCategory));
        }

        /// <summary>
        /// Makes an owned product the one in use in its category.
        /// </summary>
        public static IPromise<ShopProduct> ActivateProduct(ShopProduct product)
        {
            return GetCatalogue().Then(catalogue =>
            {
                if (!product.IsOwned)
                {
                    return Promise<ShopProduct>.Rejected(new Exception("Product " + product.ProductId + " not owned"));
                }
                // Passing null stores the product under "categoryId/", so reading it back needs a
                // null or empty sub-category.
                catalogue.SetActivated(product, null);
                JSONObject request = new JSONObject { { "categoryId", product.CategoryId }, { "productId", product.ProductId } };
                DataLoader.GetOne<JSONObjectClass>("/shop/product/activate", null, request, poolRequest: true);
                return Promise<ShopProduct>.Resolved(product);
            });
        }

        public static IPromise<ShopProduct> UnlockShopProduct(string categoryId, string productId, int quantity, bool useCompensation)
        {
            ShopProductRef productRef = new ShopProductRef();
            productRef.Init(new JSONObject { { "category", categoryId }, { "product", productId }, { "quantity", quantity } });
            return GetCatalogue().Then(catalogue => catalogue.AddProductQuantity(productRef, true, useCompensation));
        }

        /// <summary>
        /// Unlocks the products one after the other.
        /// </summary>
        public static IPromise<List<ShopProduct>> UnlockMultipleShopProductSequential(ShopCatalogue catalogue, List<ShopProductRef> products)
        {
            List<ShopProduct> unlocked = new List<ShopProduct>();
            // Starting from a resolved promise means an empty list resolves at once with an empty
            // result.
            IPromise<List<ShopProduct>> sequence = Promise<List<ShopProduct>>.Resolved(unlocked);
            foreach (ShopProductRef productRef in products)
            {
                // Each unlock starts only after the previous one resolves. A missing product
                // rejects the rest of the chain, while quantities already added stay.
                sequence = sequence.Then(list => catalogue.AddProductQuantity(productRef, true, false))
                    .Then(product => { unlocked.Add(product); return unlocked; });
            }
            return sequence;
        }

        /// <summary>
        /// Takes the owned quantities that the server sends back.
        /// </summary>
        public static void UpdateProducts(List<ShopProduct> products)
        {
            // The catalogue promise is not returned, so callers cannot tell when the quantities
            // are applied. Unknown product ids are ignored.
            GetCatalogue().Then(catalogue =>
            {
                foreach (ShopProduct product in products)
                {
                    ShopProduct local = catalogue.FindProduct(product.ProductId);
                    if (local != null)
                    {
                        // Sets rather than adds, so the server's count replaces the local one, and
                        // the user data is saved after each product.
                        catalogue.SetQuantity(local, product.Quantity, true);
                    }
                }
            });
        }

        internal static void Reset()
        {
            // Only the catalogue is dropped; owned and activated data live under another cache key
            // and survive.
            _catalogue = null;
            DataCache.RemoveOne(CACHE_KEY);
        }
    }
}
