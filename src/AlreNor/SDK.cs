using AlreNor.Services.DevTools;
using AlreNor.Services.GamingCloud;
using RSG;

namespace AlreNor
{
    /// <summary>
    /// Entry point of the SDK: loads the selected application, then sends the requests kept
    /// while offline. Requests that need the SDK wait for this.
    /// </summary>
    public static class SDK
    {
        private static Promise<bool> _initPromise;

        public static IPromise<bool> InitServices()
        {
            if (_initPromise != null)
            {
                return _initPromise;
            }
            Promise<bool> promise = new Promise<bool>();
            _initPromise = promise;
            IPromise<bool> init = ApplicationController.Init(false).Then(() => DataLoader.FlushRequestsPool(true));
            init.Then(promise.Resolve);
            init.Catch(promise.Reject);
            return promise;
        }
    }
}
