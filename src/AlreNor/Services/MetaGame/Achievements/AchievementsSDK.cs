/*
 * A thin static entry point that forwards catalogue requests to AchievementsCatalogue.Get, passing
 * both flags unchanged.
 */
using AlreNor.Services.MetaGame.Achievements.Model;
using RSG;

namespace AlreNor.Services.MetaGame.Achievements
{
	public static class AchievementsSDK
	{
		#region Accessors

		public static IPromise<AchievementsCatalogue> GetAll(bool isAdmin, bool forceReset = false)
		{
			return AchievementsCatalogue.Get(isAdmin, forceReset);
		}
        #endregion
    }
}
