/*
 * One product of a category, read from and written back to JSON under the same keys, with its
 * asset entries by key. CategoryId and Quantity can be set inside the assembly, which ShopCategory
 * and ShopCatalogue use to attach the category and the owned count after parsing.
 * GetAchievementThreshold searches the achievements catalogue for the threshold whose prize points
 * at this product.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Services.MetaGame.Achievements;
using AlreNor.Services.MetaGame.Achievements.Model;
using RSG;

namespace AlreNor.Services.MetaGame.Shop
{
    public class ShopProduct : JSONBasedClass
    {
        public string ProductId { get; private set; }
        public string CategoryId { get; internal set; }
        public string IconURL { get; private set; }
        public int Order { get; private set; }
        public int Level { get; private set; }
        public int Quantity { get; internal set; }
        /// <summary>
        /// Only a positive quantity counts as owned, so a count of 0 or below reads as not owned.
        /// </summary>
        public bool IsOwned { get { return Quantity > 0; } }
        public Dictionary<string, ShopProductAsset> Assets { get; private set; }

        public override void Init(JSONObject json)
        {
            ProductId = json["id"];
            CategoryId = json["category"];
            IconURL = json["icon_url"];
            Order = json["order"];
            Level = json["level"];
            Quantity = json["quantity"];
            Assets = json["assets"].AsObject.ConvertIntoDictionary<ShopProductAsset>();
        }

        public override JSONObject ToJSON()
        {
            JSONObject assets = new JSONObject();
            foreach (KeyValuePair<string, ShopProductAsset> asset in Assets)
            {
                assets[asset.Key] = asset.Value.ToJSON();
            }
            return new JSONObject
            {
                { "id", ProductId }, { "category", CategoryId }, { "icon_url", IconURL }, { "order", Order },
                { "level", Level }, { "quantity", Quantity }, { "assets", assets }
            };
        }

        /// <summary>
        /// The achievement threshold whose prize is this product, or null when none has it.
        /// </summary>
        public IPromise<AchievementThreshold> GetAchievementThreshold(bool forceReset)
        {
            // forceReset is passed to AchievementsController.GetAll unchanged.
            return AchievementsController.GetAll(forceReset).Then(catalogue =>
            {
                foreach (Achievement achievement in catalogue.Achievements.Values)
                {
                    foreach (AchievementThreshold threshold in achievement.Thresholds)
                    {
                        // Product and category ids must both match; the first threshold found, in
                        // enumeration order, is returned.
                        if (threshold.Prize != null && threshold.Prize.ProductId == ProductId && threshold.Prize.CategoryId == CategoryId)
                        {
                            return threshold;
                        }
                    }
                }
                // No match resolves with null rather than rejecting.
                return null;
            });
        }
    }
}
