using System.Text;

namespace AlreNor.Libs.JSON
{
    /// <summary>
    /// Base of the SDK's model classes: built from JSON by Init, saved by ToJSON.
    /// As a JSONNode it stays itself inside a JSONArray and reads and serialises through ToJSON().
    /// </summary>
    public class JSONBasedClass : JSONNode
    {
        #region constructors

        public JSONBasedClass()
        {
        }
        #endregion

        #region public methods

        /// <summary>JSON -> object.</summary>
        public virtual void Init(JSONObject json)
        {
        }

        /// <summary>Object -> JSON.</summary>
        public virtual JSONObject ToJSON()
        {
            return new JSONObject();
        }

        /// <summary>Index identifying this object between pages of data (null: none).</summary>
        public virtual string GetPageIndex(string pageIndexKey = "")
        {
            return null;
        }

        /// <summary>True if both objects have the same page index.</summary>
        public virtual bool IsSame(JSONBasedClass other)
        {
            var index = GetPageIndex();
            return index != null && !(other is null) && index == other.GetPageIndex();
        }

        /// <summary>Take the values of another object.</summary>
        public virtual void Update(JSONBasedClass other)
        {
            Init(other.ToJSON());
        }
        #endregion

        #region JSONNode

        public override JSONNode this[string aKey] => ToJSON()[aKey];

        public override int Count => ToJSON().Count;
        public override JSONObject AsObject => ToJSON();

        public override string ToString()
        {
            return ToJSON().ToString();
        }

        internal override void Write(StringBuilder sb)
        {
            ToJSON().Write(sb);
        }
        #endregion
    }
}
