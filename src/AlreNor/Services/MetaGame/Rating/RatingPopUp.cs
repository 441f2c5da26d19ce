/*
 * Keeps a launch count in a DataCache entry and gates a rating prompt on it. Init must run once
 * per launch, before ShowRatePopUp. ShowRatePopUp rejects while the count is below the threshold
 * given to Init; otherwise it logs the title and message and resolves true.
 */
using System;
using AlreNor.Services.DevTools.Cache;
using RSG;
using UnityEngine;

namespace AlreNor.Services.MetaGame.Rating
{
    /// <summary>
    /// Asks the player to rate the app once it has been launched often enough.
    /// </summary>
    public static class RatingPopUp
    {
        private const string LAUNCHES_KEY = "RATING_POPUP_LAUNCHES";
        private static int _minLaunches;

        /// <summary>
        /// Counts this launch.
        /// </summary>
        public static void Init(int minLaunches)
        {
            _minLaunches = minLaunches;
            int launches = DataCache.GetValue(LAUNCHES_KEY, 0);
            DataCache.CacheValue(LAUNCHES_KEY, launches + 1, -1, TIME_UNIT.Milliseconds, true);
        }

        public static IPromise<bool> ShowRatePopUp(string title, string message)
        {
            int launches = DataCache.GetValue(LAUNCHES_KEY, 0);
            // With minLaunches 3, the third Init leaves the count at 3, so this check passes and
            // the prompt resolves.
            if (launches < _minLaunches)
            {
                return Promise<bool>.Rejected(new Exception("Not launched enough to ask for a rating"));
            }
            Debug.Log("Rate popup: " + title + " - " + message);
            return Promise<bool>.Resolved(true);
        }
    }
}
