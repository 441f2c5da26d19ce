/*
 * Builds the category and product tree from catalogue JSON and overlays the player's own data,
 * which sits in the cache under a separate key: owned quantities by product id, and the activated
 * product id by "category/subCategory" key. Init loads the categories, then copies each cached
 * owned quantity onto the matching product. SetActivated, SetQuantity and Save write that user
 * data back to the cache. AddProductQuantity changes the local quantity first and then fires a
 * pooled unlock request whose result it does not wait for.
 */
using System;
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Tools.Extensions;
using RSG;

namespace AlreNor.Services.MetaGame.Shop
{
    /// <summary>
    /// The shop's categories and products. What the player owns and has activated is kept apart
    /// from the catalogue, so a new catalogue keeps it.
    /// </summary>
    public class ShopCatalogue : JSONBasedClass
    {
        private const string USER_DATA_KEY = "SHOP_USER_DATA";

        public Dictionary<string, ShopCategory> Categories { get; private set; }

        private JSONObject _userData;

        public override void Init(JSONObject json)
        {
            Categories = json["categories"].AsObject.ConvertIntoDictionary<ShopCategory>();
            // Falls back to an empty object when no user data has been cached.
            _userData = DataCache.GetJSONObject(USER_DATA_KEY) ?? new JSONObject();
            // Owned ids that match no product in this catalogue are skipped but stay in the user
            // data.
            foreach (string productId in _userData["owned"].AsObject.Keys)
            {
                ShopProduct product = FindProduct(productId);
                if (product != null)
                {
                    product.Quantity = _userData["owned"][productId];
                }
            }
        }

        public override JSONObject ToJSON()
        {
            return new JSONObject { { "categories", Categories.ConvertToJSON() } };
        }

        public ShopProduct FindProduct(string productId)
        {
            // Searches in the dictionary's enumeration order, so if two categories share a product
            // id, the first one found wins.
            foreach (ShopCategory category in Categories.Values)
            {
                if (category.Products.ContainsKey(productId))
                {
                    return category.Products[productId];
                }
            }
            return null;
        }

        public ShopProduct GetActivated(string categoryId, string subCategory)
        {
            // A null sub-category concatenates as empty, so category "skins" with null reads the
            // key "skins/", which is the key ActivateProduct writes.
            string productId = _userData["activated"][categoryId + "/" + subCategory];
            return productId == null ? null : FindProduct(productId);
        }

        public void SetActivated(ShopProduct product, string subCategory)
        {
            _userData["activated"].AsObject[product.CategoryId + "/" + subCategory] = product.ProductId;
            Save();
        }

        /// <summary>
        /// Gives the player the quantity of the product, and tells the server beside it.
        /// </summary>
        public IPromise<ShopProduct> AddProductQuantity(ShopProductRef productRef, bool save, bool useCompensation)
        {
            ShopProduct product = FindProduct(productRef.ProductId);
            if (product == null)
            {
                return Promise<ShopProduct>.Rejected(new Exception("Product " + productRef.ProductId + " not found"));
            }
            // Adds to the owned amount: owning 2 and receiving a ref of 3 leaves 5.
            SetQuantity(product, product.Quantity + productRef.Quantity, save);
            JSONObject request = new JSONObject
            {
                { "categoryId", product.CategoryId }, { "productId", product.ProductId },
                { "quantity", productRef.Quantity }, { "useCompensation", useCompensation }
            };
            DataLoader.GetOne<JSONObjectClass>("/shop/product/unlock", null, request, poolRequest: true);
            return Promise<ShopProduct>.Resolved(product);
        }

        internal void SetQuantity(ShopProduct product, int quantity, bool save)
        {
            product.Quantity = quantity;
            _userData["owned"].AsObject[product.ProductId] = quantity;
            // With save false, the new quantity lives only in memory until a later Save.
            if (save)
            {
                Save();
            }
        }

        public void Save()
        {
            DataCache.CacheJSONObject(USER_DATA_KEY, _userData, -1);
        }
    }
}
