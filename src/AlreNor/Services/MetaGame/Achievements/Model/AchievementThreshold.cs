/*
 * Holds one threshold's description, value and optional prize, read from JSON. The owning
 * achievement, the action id and the token can be set only from within the assembly, and
 * Achievement sets them.
 */
using AlreNor.Libs.JSON;
using AlreNor.Services.MetaGame.Shop;

namespace AlreNor.Services.MetaGame.Achievements.Model
{
    /// <summary>
    /// A value of an achievement that gives a prize, with the server's action token once earned.
    /// </summary>
    public class AchievementThreshold : JSONBasedClass
    {
        public string Description { get; private set; }
        public int ThresholdValue { get; private set; }
        public int Max { get { return ThresholdValue; } }
        public Achievement Achievement { get; internal set; }
        public string ActionId { get; internal set; }
        public string ActionToken { get; internal set; }
        public ShopProductRef Prize { get; private set; }

        public override void Init(JSONObject json)
        {
            Description = json["description"];
            ThresholdValue = json["value"];
            // A prize is read only when present, and ToJSON writes it back under the same
            // condition.
            Prize = json["prize"] == null ? null : json["prize"].AsObject.ConvertInto<ShopProductRef>();
        }

        public override JSONObject ToJSON()
        {
            // Only catalogue fields are written; the achievement reference and the token are not
            // serialised.
            JSONObject json = new JSONObject { { "description", Description }, { "value", ThresholdValue } };
            if (Prize != null)
            {
                json["prize"] = Prize.ToJSON();
            }
            return json;
        }

        /// <summary>
        /// Clearing both fields removes this threshold from the next GetUserData output.
        /// </summary>
        public void ClearActionToken()
        {
            ActionId = null;
            ActionToken = null;
        }
    }
}
