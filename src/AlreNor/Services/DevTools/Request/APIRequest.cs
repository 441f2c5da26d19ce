/*
 * Holds the route, the parameters and the app-slug choice of a request. They are set once in the
 * constructor, so RequestsPool can resend the request unchanged.
 */
using AlreNor.Libs.JSON;

namespace AlreNor.Services.DevTools.Request
{
    /// <summary>
    /// A request kept to be sent again later.
    /// </summary>
    public class APIRequest
    {
        public string Route { get; private set; }
        public JSONObject Parameters { get; private set; }
        public bool UseAppSlug { get; private set; }

        public APIRequest(string route, JSONObject parameters, bool useAppSlug)
        {
            Route = route;
            Parameters = parameters;
            UseAppSlug = useAppSlug;
        }
    }
}
