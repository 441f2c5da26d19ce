using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using RSG;

namespace AlreNor.Services.MetaGame
{
    /// <summary>
    /// The player's profile: the saved one at once, refreshed from the server beside it.
    /// </summary>
    public static class Account
    {
        private const string CACHE_KEY = "SELF_USER";

        public static IPromise<SelfUser> GetProfile()
        {
            SelfUser user = DataCache.GetOne<SelfUser>(CACHE_KEY) ?? new SelfUser();
            DataLoader.GetOne<SelfUser>("/profile/get", "profile").Then(profile => UpdateUserData(profile));
            return Promise<SelfUser>.Resolved(user);
        }

        public static void UpdateUserData(SelfUser user)
        {
            if (user != null)
            {
                DataCache.CacheOne(CACHE_KEY, user, -1);
            }
        }
    }
}
