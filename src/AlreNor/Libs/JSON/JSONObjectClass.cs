namespace AlreNor.Libs.JSON
{
    /// <summary>
    /// JSONBasedClass that simply keeps its JSON object.
    /// </summary>
    public class JSONObjectClass : JSONBasedClass
    {
        #region properties

        /// <summary>The JSON object given to Init.</summary>
        public JSONObject Data { get; private set; }
        #endregion

        #region constructors

        public JSONObjectClass()
        {
            Data = new JSONObject();
        }
        #endregion

        #region public methods

        public override void Init(JSONObject json)
        {
            Data = json ?? new JSONObject();
        }

        public override JSONObject ToJSON()
        {
            return Data;
        }
        #endregion
    }
}
