using AlreNor.Libs.JSON;

namespace AlreNor.Services.DevTools.Request
{
    /// <summary>
    /// The "data" part of a server answer.
    /// </summary>
    public class APIResponse
    {
        public JSONObject Data { get; private set; }

        public APIResponse(JSONObject data)
        {
            Data = data;
        }
    }
}
