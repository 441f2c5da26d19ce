/*
 * An action id with an optional server token. A client builds one from the id alone, while Init
 * fills both fields from a reply, under action_id and action_token.
 */
using AlreNor.Libs.JSON;

namespace AlreNor.Services.Security
{
    public enum ACTION_ID
    {
        DISPLAY_REWARDED
    }

    /// <summary>
    /// Proof of an action (such as a watched rewarded video) that the server signs.
    /// </summary>
    public class ActionToken : JSONBasedClass
    {
        public string ActionId { get; private set; }
        public string Token { get; private set; }

        public ActionToken()
        {
        }

        public ActionToken(string actionId)
        {
            ActionId = actionId;
        }

        public override void Init(JSONObject json)
        {
            ActionId = json["action_id"];
            Token = json["action_token"];
        }

        public override JSONObject ToJSON()
        {
            JSONObject json = new JSONObject { { "action_id", ActionId } };
            // The token key is left out when there is no token, so a freshly built token
            // serializes to the id only.
            if (Token != null)
            {
                json["action_token"] = Token;
            }
            return json;
        }
    }
}
