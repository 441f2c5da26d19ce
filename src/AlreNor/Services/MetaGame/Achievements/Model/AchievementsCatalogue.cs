/*
 * Loads the catalogue through DataLoader, with a cache and a bundled file, and keeps one shared
 * load promise. Init builds the achievements, links each one to this catalogue, and applies the
 * player's saved values from a separate cache entry. Save and SaveUserData write those values back
 * to that entry without touching the catalogue cache.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Tools.Extensions;
using RSG;

namespace AlreNor.Services.MetaGame.Achievements.Model
{
    /// <summary>
    /// The achievements (StreamingAssets file, then cache and server). The player's values are
    /// kept apart from the catalogue, so a new catalogue keeps them.
    /// </summary>
    public class AchievementsCatalogue : JSONBasedClass
    {
        private const string CACHE_KEY = "ACHIEVEMENTS_CATALOGUE";
        private const string USER_DATA_KEY = "ACHIEVEMENTS_USER_DATA";
        private const string FILE_PATH = "achievements_catalogue.json";

        /// <summary>
        /// Shared by all callers, so the catalogue loads once until a reset or a failure.
        /// </summary>
        private static IPromise<AchievementsCatalogue> _catalogue;

        public Dictionary<string, Achievement> Achievements { get; private set; }

        public static IPromise<AchievementsCatalogue> Get(bool isAdmin, bool forceReset)
        {
            if (_catalogue == null || forceReset)
            {
                IPromise<AchievementsCatalogue> catalogue = DataLoader.GetOne<AchievementsCatalogue>("/achievements/catalogue/get", "catalogue", null, CACHE_KEY, true, FILE_PATH, isAdmin, forceReset: forceReset);
                _catalogue = catalogue;
                // Clears a failed load so that the next Get retries. It does so only if no newer
                // load has replaced it in the meantime.
                catalogue.Catch(error => { if (_catalogue == catalogue) _catalogue = null; });
            }
            return _catalogue;
        }

        public override void Init(JSONObject json)
        {
            Achievements = json["achievements"].AsObject.ConvertIntoDictionary<Achievement>();
            // Saved values are keyed by achievement id, so they survive a catalogue refresh that
            // keeps the same ids.
            JSONObject userData = DataCache.GetJSONObject(USER_DATA_KEY) ?? new JSONObject();
            foreach (Achievement achievement in Achievements.Values)
            {
                achievement.Catalogue = this;
                achievement.SetUserData(userData[achievement.Id]);
            }
        }

        public override JSONObject ToJSON()
        {
            return new JSONObject { { "achievements", Achievements.ConvertToJSON() } };
        }

        public void Save()
        {
            // Rebuilds the whole entry, so ids no longer in the catalogue lose their saved values.
            JSONObject userData = new JSONObject();
            foreach (Achievement achievement in Achievements.Values)
            {
                userData[achievement.Id] = achievement.GetUserData();
            }
            DataCache.CacheJSONObject(USER_DATA_KEY, userData, -1);
        }

        internal void SaveUserData(Achievement achievement)
        {
            // Reads the stored entry and replaces only this achievement's part. The other entries
            // are kept, including ids that are not in this catalogue.
            JSONObject userData = DataCache.GetJSONObject(USER_DATA_KEY) ?? new JSONObject();
            userData[achievement.Id] = achievement.GetUserData();
            DataCache.CacheJSONObject(USER_DATA_KEY, userData, -1);
        }
    }
}
