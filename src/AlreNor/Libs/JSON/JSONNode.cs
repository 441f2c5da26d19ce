using System;
using System.Globalization;
using static System.Globalization.CultureInfo;
using System.Runtime.CompilerServices;
using System.Text;

namespace AlreNor.Libs.JSON
{
    /// <summary>
    /// Base of every JSON value: object, array, string, number, bool or null.
    /// A missing key or index reads as a node equal to null, empty, and created on use.
    /// </summary>
    public abstract class JSONNode
    {
        #region properties

        /// <summary>Child by key; a missing key gives a node equal to null.</summary>
        public virtual JSONNode this[string aKey]
        {
            get { return new JSONLazy(this, aKey); }
            set { throw new InvalidOperationException("Not a JSON object"); }
        }

        /// <summary>Child by index; an index out of range gives a node equal to null.</summary>
        public virtual JSONNode this[int aIndex]
        {
            get { return new JSONLazy(null, null); }
            set { throw new InvalidOperationException("Not a JSON array"); }
        }

        public virtual int Count => 0;

        /// <summary>This node as an object, null if it is not one.</summary>
        public virtual JSONObject AsObject => null;

        /// <summary>This node as an array, null if it is not one.</summary>
        public virtual JSONArray AsArray => null;

        public virtual bool IsArray => false;

        /// <summary>Text of a value, JSON text of an object or array, null for null.</summary>
        public virtual string AsString => IsNull ? null : ToString();

        public virtual int AsInt => 0;
        public virtual long AsLong => 0;
        public virtual double AsDouble => 0;
        public virtual bool AsBool => !IsNull;

        /// <summary>The value as a form field: a string as-is, anything else as JSON text.</summary>
        public virtual string Stringified => ToString();

        /// <summary>True for a missing node and for the JSON null literal.</summary>
        internal virtual bool IsNull => false;

        /// <summary>Missing node this container was created from (see JSONLazy).</summary>
        internal JSONLazy Pending;
        #endregion

        #region serialisation

        internal abstract void Write(StringBuilder sb);

        /// <summary>Store this container where it was missing, on its first add.</summary>
        internal void AttachPending()
        {
            var pending = Pending;
            Pending = null;
            pending?.Attach(this);
        }

        /// <summary>Compact JSON text.</summary>
        public override string ToString()
        {
            var sb = new StringBuilder();
            Write(sb);
            return sb.ToString();
        }
        #endregion

        #region equality

        /// <summary>Values compare by value, other nodes by reference; null, the null literal and missing nodes are equal.</summary>
        public static bool operator ==(JSONNode a, JSONNode b)
        {
            if (ReferenceEquals(a, b)) return true;
            var aNull = a is null || a.IsNull;
            var bNull = b is null || b.IsNull;
            return aNull || bNull ? aNull && bNull : a.Equals(b);
        }

        public static bool operator !=(JSONNode a, JSONNode b) => !(a == b);

        public override bool Equals(object obj)
        {
            return ReferenceEquals(this, obj) || (IsNull && obj is JSONNode node && node.IsNull);
        }

        public override int GetHashCode()
        {
            return IsNull ? 0 : RuntimeHelpers.GetHashCode(this);
        }
        #endregion

        #region conversions

        public static implicit operator JSONNode(string s) => s == null ? null : new JSONValue(s);
        public static implicit operator JSONNode(int n) => JSONValue.Number(n.ToString(InvariantCulture));
        public static implicit operator JSONNode(long n) => JSONValue.Number(n.ToString(InvariantCulture));
        public static implicit operator JSONNode(double n) => JSONValue.Number(n.ToString("R", InvariantCulture));
        public static implicit operator JSONNode(bool b) => new JSONValue(b);

        public static implicit operator string(JSONNode d) => d is null ? null : d.AsString;
        public static implicit operator int(JSONNode d) => d is null ? 0 : d.AsInt;
        public static implicit operator long(JSONNode d) => d is null ? 0 : d.AsLong;
        public static implicit operator double(JSONNode d) => d is null ? 0 : d.AsDouble;
        public static implicit operator bool(JSONNode d) => !(d is null) && d.AsBool;
        #endregion
    }

    /// <summary>
    /// A string, number or bool. Numbers keep their text so longs survive round trips.
    /// </summary>
    internal sealed class JSONValue : JSONNode
    {
        private readonly bool _isString;
        private readonly bool _isNumber;
        private readonly string _text;

        public JSONValue(string s)
        {
            _isString = true;
            _text = s;
        }

        public JSONValue(bool b)
        {
            _text = b ? "true" : "false";
        }

        private JSONValue(string text, bool isNumber)
        {
            _isNumber = isNumber;
            _text = text;
        }

        public static JSONValue Number(string text) => new JSONValue(text, true);

        public override string AsString => _text;
        public override string Stringified => _text;
        public override double AsDouble => !_isString && _text == "true" ? 1 : double.TryParse(_text, NumberStyles.Float, InvariantCulture, out var d) ? d : 0;
        public override long AsLong => long.TryParse(_text, NumberStyles.Integer, InvariantCulture, out var l) ? l : (long)AsDouble;
        public override int AsInt => int.TryParse(_text, NumberStyles.Integer, InvariantCulture, out var i) ? i : (int)AsDouble;
        public override bool AsBool => _isNumber ? AsDouble != 0 : bool.TryParse(_text, out var b) ? b : _text.Length > 0;

        internal override void Write(StringBuilder sb)
        {
            if (_isString) JSON.WriteString(sb, _text);
            else sb.Append(_text);
        }

        public override bool Equals(object obj)
        {
            return obj is JSONValue other && other._isString == _isString && other._isNumber == _isNumber
                && (_isNumber ? AsDouble.Equals(other.AsDouble) : _text == other._text);
        }

        public override int GetHashCode()
        {
            return _isNumber ? AsDouble.GetHashCode() : _text.GetHashCode();
        }
    }

    /// <summary>
    /// The JSON null literal: equal to null, reads as empty.
    /// </summary>
    internal class JSONNull : JSONNode
    {
        internal override bool IsNull => true;
        internal override void Write(StringBuilder sb) => sb.Append("null");
    }

    /// <summary>
    /// A missing key or index: equal to null, reads as empty. Its AsObject/AsArray
    /// is stored in the parent under the key once something is added to it.
    /// </summary>
    internal sealed class JSONLazy : JSONNull
    {
        private readonly JSONNode _parent;
        private readonly string _key;
        private JSONNode _made;

        public JSONLazy(JSONNode parent, string key)
        {
            _parent = parent;
            _key = key;
        }

        public override JSONObject AsObject => _made as JSONObject ?? (JSONObject)(_made = new JSONObject { Pending = this });
        public override JSONArray AsArray => _made as JSONArray ?? (JSONArray)(_made = new JSONArray { Pending = this });

        public override JSONNode this[string aKey]
        {
            get { return base[aKey]; }
            set { AsObject[aKey] = value; }
        }

        /// <summary>Store the created container in the parent (creating a missing parent too).</summary>
        internal void Attach(JSONNode container)
        {
            if (_key == null) return;
            if (_parent is JSONObject obj) obj.Add(_key, container);
            else if (_parent is JSONLazy lazy) lazy.AsObject.Add(_key, container);
        }
    }
}
