using System.Collections.Generic;
using AlreNor.Libs.JSON;


namespace AlreNor.Services.DevTools.Cache
{
    ///<summary>
    /// Object used in DataCache 
    ///to check if
    /// the data are in cache or not.
    ///</summary>
    public class CachedData : JSONBasedClass
    {

        #region properties

        /// <summary>
        /// Data used in the cache
        /// </summary>
        public JSONNode Data { get; internal set; }
        
        /// <summary>
        /// Set to false after the first call (let it to true in memory).
        /// True if the data has been extract from PlayerPref.
        /// </summary>
        public bool FromCache { get; internal set; }
        #endregion

        #region variable

        private long _lifetime;
        private double _date;
        #endregion

        #region constructors

        internal CachedData()
        {
        }
        
        internal CachedData(JSONObject obj)
        {
            Init(obj);
        }

        internal CachedData(JSONNode data, long lifetime, double date)
        {
            Data = data;
            _lifetime = lifetime;
            _date = date;
            FromCache = false;
        }
        #endregion

        #region public methods

        /// <summary>
        /// Check if the cached data are valid.
        /// </summary>
        /// <returns>True if valid.</returns>
        public bool IsValid()
        {
            var now = DataCache.GetTimeStamp();
            return (Data != null && (_lifetime < 0 || now - _date < _lifetime));
        }
        
        /// <summary>
        /// Check if the cached data are valid, and output his data set.
        /// </summary>
        /// <param name="data">Outputted data set.</param>
        /// <returns>True if valid.</returns>
        public bool IsValid(out JSONNode data)
        {
            if (IsValid())
            {
                data = Data;
                return true;
            }
            data = null;
            return false;
        }
        
        /// <summary>
        /// JSON -> CachedData
        /// </summary>
        /// <param name="json">JSON Node</param>
        public override void Init(JSONObject json)
        {
            Data = json["data"];
            _lifetime = json["lifetime"];
            _date = json["date"];
            FromCache = true;
            
            if (Data == null) return;

            if (Data.AsObject != null)
            {
                Data = new JSONArray {Data};
            }
            else if (Data.AsArray == null)
            {
                if(Data.AsString != null)
                    Data = JSON.Parse(Data.AsString);
            }
        }

        /// <summary>
        /// CachedData -> JSON(Object)
        /// </summary>
        /// <returns>JSON Object</returns>
        public override JSONObject ToJSON()
        {
            var json = new JSONObject
            {
                {"data", Data},
                {"lifetime", _lifetime},
                {"date", _date}
            };
            return json;
        }

        public JSONArray GetJSONArray()
        {
            return !Data.IsArray ? null : Data.AsArray;
        }

        public List<T> ConvertToList<T>() where T : JSONBasedClass, new()
        {
            if(!Data.IsArray) return null;
            var list = (!FromCache) ? Data.AsArray.SetIntoList<T>() : Data.AsArray.ConvertIntoList<T>();
            FromCache = false;
            return list;
        }

        public T Extract<T>() where T : JSONBasedClass, new()
        {
            if (Data == null || Data.AsArray == null || Data.AsArray.Count == 0) return null;
            var extraction = (!FromCache) ? (T)Data.AsArray[0] : Data.AsArray[0].AsObject.ConvertInto<T>();
            Data.AsArray[0] = extraction;
            return extraction;
        }
        #endregion
        
    }
}
