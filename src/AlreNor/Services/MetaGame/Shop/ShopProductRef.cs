using AlreNor.Libs.JSON;

namespace AlreNor.Services.MetaGame.Shop
{
    /// <summary>
    /// Points at a quantity of a product of a category, such as an achievement's prize.
    /// </summary>
    public class ShopProductRef : JSONBasedClass
    {
        public string CategoryId { get; private set; }
        public string ProductId { get; private set; }
        public int Quantity { get; private set; }

        public override void Init(JSONObject json)
        {
            CategoryId = json["category"];
            ProductId = json["product"];
            Quantity = json["quantity"] != null ? json["quantity"].AsInt : 1;
        }

        public override JSONObject ToJSON()
        {
            return new JSONObject { { "category", CategoryId }, { "product", ProductId }, { "quantity", Quantity } };
        }
    }
}
