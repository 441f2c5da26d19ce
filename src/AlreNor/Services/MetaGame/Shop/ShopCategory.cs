/*
 * Parses one category's id and its products keyed by id, then stamps every product with this
 * category's id, replacing whatever category the product JSON carried. ToJSON writes both back.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Tools.Extensions;

namespace AlreNor.Services.MetaGame.Shop
{
    public class ShopCategory : JSONBasedClass
    {
        public string Id { get; private set; }
        public Dictionary<string, ShopProduct> Products { get; private set; }

        public override void Init(JSONObject json)
        {
            Id = json["id"];
            Products = json["products"].AsObject.ConvertIntoDictionary<ShopProduct>();
            foreach (ShopProduct product in Products.Values)
            {
                product.CategoryId = Id;
            }
        }

        public override JSONObject ToJSON()
        {
            return new JSONObject { { "id", Id }, { "products", Products.ConvertToJSON() } };
        }
    }
}
