using System.Collections;
using System.Collections.Generic;
using System.Text;

namespace AlreNor.Libs.JSON
{
    /// <summary>
    /// JSON array.
    /// </summary>
    public class JSONArray : JSONNode, IEnumerable<JSONNode>
    {
        #region variables

        private readonly List<JSONNode> _items = new List<JSONNode>();
        #endregion

        #region properties

        /// <summary>Element by index; setting out of range appends.</summary>
        public override JSONNode this[int aIndex]
        {
            get { return aIndex >= 0 && aIndex < _items.Count ? _items[aIndex] : base[aIndex]; }
            set
            {
                if (aIndex >= 0 && aIndex < _items.Count) _items[aIndex] = value ?? new JSONNull();
                else Add(value);
            }
        }

        public override int Count => _items.Count;
        public override JSONArray AsArray => this;
        public override bool IsArray => true;
        #endregion

        #region public methods

        /// <summary>Append an item. A null item is stored as the null literal.</summary>
        public void Add(JSONNode aItem)
        {
            _items.Add(aItem ?? new JSONNull());
            AttachPending();
        }

        /// <summary>True if an element equals the item (values by value, objects by reference).</summary>
        public bool Contains(JSONNode aItem)
        {
            return _items.Exists(item => item == aItem);
        }

        /// <summary>Remove the element at an index; returns it, null if out of range.</summary>
        public JSONNode Remove(int aIndex)
        {
            if (aIndex < 0 || aIndex >= _items.Count) return null;
            var node = _items[aIndex];
            _items.RemoveAt(aIndex);
            return node;
        }

        public IEnumerator<JSONNode> GetEnumerator()
        {
            return _items.GetEnumerator();
        }

        IEnumerator IEnumerable.GetEnumerator()
        {
            return GetEnumerator();
        }
        #endregion

        #region serialisation

        internal override void Write(StringBuilder sb)
        {
            sb.Append('[');
            for (var i = 0; i < _items.Count; i++)
            {
                if (i > 0) sb.Append(',');
                _items[i].Write(sb);
            }
            sb.Append(']');
        }
        #endregion
    }
}
