using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace AlreNor.Libs.JSON
{
    /// <summary>
    /// JSON object: keys in insertion order.
    /// </summary>
    public class JSONObject : JSONNode, IEnumerable<KeyValuePair<string, JSONNode>>
    {
        #region variables

        private readonly Dictionary<string, JSONNode> _values = new Dictionary<string, JSONNode>();
        private readonly List<string> _keys = new List<string>();
        #endregion

        #region properties

        public override JSONNode this[string aKey]
        {
            get { return _values.TryGetValue(aKey, out var node) ? node : new JSONLazy(this, aKey); }
            set { Add(aKey, value); }
        }

        public override int Count => _keys.Count;
        public override JSONObject AsObject => this;

        /// <summary>Keys in insertion order (a copy: the object may change while they are read).</summary>
        public IEnumerable<string> Keys => new List<string>(_keys);
        #endregion

        #region public methods

        /// <summary>Set a key (replacing its value if it exists). A null item is stored as the null literal.</summary>
        public void Add(string aKey, JSONNode aItem)
        {
            if (!_values.ContainsKey(aKey)) _keys.Add(aKey);
            _values[aKey] = aItem ?? new JSONNull();
            AttachPending();
        }

        /// <summary>Add a key and return this object, for chaining.</summary>
        public JSONObject Accumulate(string aKey, JSONNode aItem)
        {
            Add(aKey, aItem);
            return this;
        }

        public bool Has(string aKey)
        {
            return _values.ContainsKey(aKey);
        }

        public IEnumerator<KeyValuePair<string, JSONNode>> GetEnumerator()
        {
            foreach (var key in Keys) yield return new KeyValuePair<string, JSONNode>(key, _values[key]);
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region serialisation

        internal override void Write(StringBuilder sb)
        {
            sb.Append('{');
            for (var i = 0; i < _keys.Count; i++)
            {
                if (i > 0) sb.Append(',');
                JSON.WriteString(sb, _keys[i]);
                sb.Append(':');
                _values[_keys[i]].Write(sb);
            }
            sb.Append('}');
        }
        #endregion
    }
}
