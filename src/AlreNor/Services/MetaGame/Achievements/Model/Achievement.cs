/*
 * Holds an achievement's id, name and thresholds from the catalogue JSON. It also holds the
 * player's value and a per-threshold action token, which are saved separately through the
 * catalogue. Updating the value reports the thresholds newly crossed. GetUserData and SetUserData
 * convert the player part to and from the form that AchievementsCatalogue stores.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;

namespace AlreNor.Services.MetaGame.Achievements.Model
{
    /// <summary>
    /// An achievement of the catalogue with the player's value; each threshold passed gives its
    /// prize.
    /// </summary>
    public class Achievement : JSONBasedClass
    {
        public string Id { get; private set; }
        public string Name { get; private set; }
        public int UserValue { get; private set; }
        public List<AchievementThreshold> Thresholds { get; private set; }
        /// <summary>
        /// Set by AchievementsCatalogue.Init; Save needs it.
        /// </summary>
        internal AchievementsCatalogue Catalogue { get; set; }

        public override void Init(JSONObject json)
        {
            Id = json["id"];
            Name = json["name"];
            Thresholds = json["thresholds"].AsArray.ConvertIntoList<AchievementThreshold>();
            // These back references let each threshold reach its achievement.
            foreach (AchievementThreshold threshold in Thresholds)
            {
                threshold.Achievement = this;
            }
        }

        public override JSONObject ToJSON()
        {
            // Only catalogue fields are written; the player's value and tokens are left out.
            return new JSONObject { { "id", Id }, { "name", Name }, { "thresholds", Thresholds.ConvertIntoJSONArray() } };
        }

        /// <summary>
        /// True when the new value passes a threshold that the old one had not reached.
        /// </summary>
        public bool UpdateUserValueAndCheckReward(int userValue, bool isIncrement = false)
        {
            return UpdateUserValueAndGetThresholds(userValue, isIncrement).Count > 0;
        }

        /// <summary>
        /// The thresholds passed by this change: above the old value, up to the new one.
        /// </summary>
        public List<AchievementThreshold> UpdateUserValueAndGetThresholds(int userValue, bool isIncrement = false)
        {
            int oldValue = UserValue;
            // With isIncrement the argument is added; otherwise it replaces the value. For
            // example, with thresholds 5 and 10 and an old value of 3, an increment of 4 gives 7
            // and returns [5]. A further increment of 4 gives 11 and returns [10].
            UserValue = isIncrement ? UserValue + userValue : userValue;
            List<AchievementThreshold> passed = new List<AchievementThreshold>();
            foreach (AchievementThreshold threshold in Thresholds)
            {
                // A threshold counts only when it is crossed upward. Lowering the value returns
                // nothing, and a threshold the old value had already reached is not returned
                // again.
                if (oldValue < threshold.ThresholdValue && threshold.ThresholdValue <= UserValue)
                {
                    passed.Add(threshold);
                }
            }
            return passed;
        }

        public void RegisterActionToken(string actionId, string actionToken, int threshold)
        {
            foreach (AchievementThreshold achievementThreshold in Thresholds)
            {
                // Every threshold with that value takes the token, so thresholds with equal values
                // share it.
                if (achievementThreshold.ThresholdValue == threshold)
                {
                    achievementThreshold.ActionId = actionId;
                    achievementThreshold.ActionToken = actionToken;
                }
            }
        }

        /// <summary>
        /// Saves the player's value and tokens: of the whole catalogue, or of this achievement only.
        /// </summary>
        public void Save(bool wholeCatalogue = true)
        {
            if (wholeCatalogue)
            {
                // Both paths need Catalogue, which is set when the catalogue loaded this
                // achievement.
                Catalogue.Save();
            }
            else
            {
                Catalogue.SaveUserData(this);
            }
        }

        internal JSONObject GetUserData()
        {
            JSONArray tokens = new JSONArray();
            foreach (AchievementThreshold threshold in Thresholds)
            {
                // Only thresholds that hold a token are written. For example, a value of 7 with a
                // token at 5 gives {"value":7,"tokens":[{"threshold":5,...}]}.
                if (threshold.ActionToken != null)
                {
                    tokens.Add(new JSONObject { { "threshold", threshold.ThresholdValue }, { "action_id", threshold.ActionId }, { "action_token", threshold.ActionToken } });
                }
            }
            return new JSONObject { { "value", UserValue }, { "tokens", tokens } };
        }

        internal void SetUserData(JSONNode userData)
        {
            UserValue = userData["value"];
            // Tokens are matched to thresholds by value, so a token whose threshold no longer
            // exists in the catalogue is dropped.
            foreach (JSONNode token in userData["tokens"].AsArray)
            {
                RegisterActionToken(token["action_id"], token["action_token"], token["threshold"]);
            }
        }
    }
}
