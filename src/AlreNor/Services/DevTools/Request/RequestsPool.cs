using System.Collections.Generic;
using RSG;

namespace AlreNor.Services.DevTools.Request
{
    /// <summary>
    /// Requests that failed while offline, sent again in order on Flush.
    /// </summary>
    public class RequestsPool
    {
        private readonly List<APIRequest> _requests = new List<APIRequest>();

        public void AddRequest(APIRequest request)
        {
            _requests.Add(request);
        }

        /// <summary>
        /// Resolves true when every kept request went through; the ones that fail stay kept.
        /// </summary>
        public IPromise<bool> Flush(bool isSDKInit)
        {
            List<APIRequest> requests = new List<APIRequest>(_requests);
            _requests.Clear();
            return FlushFrom(requests, 0, !isSDKInit, true);
        }

        private IPromise<bool> FlushFrom(List<APIRequest> requests, int index, bool needSDKInitialized, bool succeeded)
        {
            if (index >= requests.Count)
            {
                return Promise<bool>.Resolved(succeeded);
            }
            APIRequest request = requests[index];
            return RequestHandler.Send(request.Route, request.Parameters, request.UseAppSlug, needSDKInitialized, false, null, null)
                .Then(response => FlushFrom(requests, index + 1, needSDKInitialized, succeeded))
                .Catch(error =>
                {
                    _requests.Add(request);
                    return FlushFrom(requests, index + 1, needSDKInitialized, false);
                });
        }
    }
}
