/*
 * Describes what a claimed prize gave. It is built either directly from products and a profile, or
 * from JSON with "products" and "profile" keys.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Services.MetaGame.Shop;

namespace AlreNor.Services.MetaGame.Achievements.Model
{
    /// <summary>
    /// What claiming a prize gave: the products and the player's profile.
    /// </summary>
    public class AchievementReward : JSONBasedClass
    {
        public List<ShopProduct> Products { get; private set; }
        public SelfUser User { get; private set; }

        public AchievementReward()
        {
        }

        public AchievementReward(List<ShopProduct> products, SelfUser user)
        {
            Products = products;
            User = user;
        }

        /// <summary>
        /// A single product is wrapped in a one-item list.
        /// </summary>
        public AchievementReward(ShopProduct product, SelfUser user) : this(new List<ShopProduct> { product }, user)
        {
        }

        public override void Init(JSONObject json)
        {
            Products = json["products"].AsArray.ConvertIntoList<ShopProduct>();
            // An empty profile node gives a null User rather than an empty profile.
            User = json["profile"].Count == 0 ? null : json["profile"].AsObject.ConvertInto<SelfUser>();
        }
    }
}
