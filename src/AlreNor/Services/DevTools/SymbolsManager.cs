/*
 * Keeps two kinds of symbols, a list of standalone names and a key-to-symbol map, and persists
 * both to a JSON file in streaming assets and to a data cache. Get returns the cached instance
 * when there is one. Otherwise it loads the file, and if loading fails it creates an empty
 * instance and saves it. Init and ToJSON convert between the two collections and an object with
 * "independentSymbols" and "dependentSymbols" fields. Batch changes and dependent-symbol changes
 * call Save at once. Single independent-symbol changes stay in memory until Save is called.
 */
using System.Collections.Generic;
using System.Linq;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.GamingCloud;
using AlreNor.Tools.Unity;
using RSG;

namespace AlreNor.Services.DevTools
{
    public class SymbolsManager : JSONBasedClass
    {
        #region VARIABLES
        private const string CACHE_KEY = "SYMBOLS";
        private const string FILE_PATH = "symbols.json";

        /// <summary>
        /// The add path through AffectIndependentSymbol skips names already present. Init copies
        /// file entries as they are.
        /// </summary>
        private readonly List<string> _independentSymbols;
        private readonly Dictionary<string, string> _dependentSymbols;
        #endregion

        #region INITIALIZATION
        public SymbolsManager() : base()
        {
            _independentSymbols = new List<string>();
            _dependentSymbols = new Dictionary<string, string>();
        }

        public SymbolsManager(JSONObject json) : this()
        {
            Init(json);
        }

        /// <summary>
        /// A cached instance resolves at once. A failed file load is turned into a fresh empty
        /// instance that is saved, so a read failure resolves rather than rejects.
        /// </summary>
        public static IPromise<SymbolsManager> Get()
        {
            var cache = DataCache.GetOne<SymbolsManager>(CACHE_KEY);

            if (cache != null)
                return Promise<SymbolsManager>.Resolved(cache);

            return StreamingAssets.GetObject(FILE_PATH)
                    .Then(json => Promise<SymbolsManager>.Resolved(new SymbolsManager(json.AsObject)))
                    .Catch(error =>
                    {
                        cache = new SymbolsManager();
                        cache.Save();
                        return Promise<SymbolsManager>.Resolved(cache);
                    });
        }

        public override void Init(JSONObject json)
        {
            // A missing field gives null here and leaves the matching collection as it was. A
            // present field replaces that collection's contents entirely.
            var independentSymbols = json["independentSymbols"] == null ? null : json["independentSymbols"].AsArray;
            var dependentSymbols = json["dependentSymbols"] == null ? null : json["dependentSymbols"].AsObject;

            if (independentSymbols != null)
            {
                _independentSymbols.Clear();

                foreach (JSONNode symbol in independentSymbols)
                {
                    _independentSymbols.Add(symbol.AsString);
                }
            }

            if (dependentSymbols != null)
            {
                _dependentSymbols.Clear();

                foreach (string key in dependentSymbols.Keys)
                {
                    // Each node value is converted to a string when it is stored in the
                    // string-typed dictionary.
                    _dependentSymbols.Add(key, dependentSymbols[key]);
                }
            }
        }

        public override JSONObject ToJSON()
        {
            var independentSymbols = new JSONArray();
            var dependentSymbols = new JSONObject();

            foreach (string symbol in _independentSymbols)
            {
                independentSymbols.Add(symbol);
            }

            foreach (KeyValuePair<string, string> pair in _dependentSymbols)
            {
                dependentSymbols[pair.Key] = pair.Value;
            }

            return new JSONObject
            {
                { "independentSymbols", independentSymbols },
                { "dependentSymbols", dependentSymbols }
            };
        }
        #endregion

        #region SAVING
        /// <summary>
        /// Updates the cache entry that Get reads, then writes the JSON form to the streaming
        /// assets file, so later Get calls and the file hold the same data.
        /// </summary>
        public void Save()
        {
            DataCache.CacheOne(CACHE_KEY, this, -1);
            StreamingAssets.SaveObject(FILE_PATH, ToJSON());
        }
        #endregion

        #region INDEPENDENT SYMBOLS
        public void AddIndependentSymbol(string symbol)
        {
            AffectIndependentSymbol(symbol, true);
        }

        public void RemoveIndependentSymbol(string symbol)
        {
            AffectIndependentSymbol(symbol, false);
        }

        public void AddIndependentSymbols(IEnumerable<string> symbols)
        {
            // Distinct comes first because ToDictionary throws on a repeated key. For example,
            // ["A","A","B"] becomes {A: true, B: true}, and A is added once.
            AffectIndependentSymbols(symbols.Distinct().ToDictionary(symbol => symbol, symbol => true));
        }

        public void RemoveIndependentSymbols(IEnumerable<string> symbols)
        {
            AffectIndependentSymbols(symbols.Distinct().ToDictionary(symbol => symbol, symbol => false));
        }

        /// <summary>
        /// Adds only when the name is absent and removes only when it is present, so repeated calls
        /// change nothing. This method does not save.
        /// </summary>
        public void AffectIndependentSymbol(string symbol, bool isActive)
        {
            if (isActive && !_independentSymbols.Contains(symbol))
                _independentSymbols.Add(symbol);

            if (!isActive && _independentSymbols.Contains(symbol))
                _independentSymbols.Remove(symbol);
        }

        public void AffectIndependentSymbols(Dictionary<string, bool> symbols)
        {
            foreach (var pair in symbols)
            {
                AffectIndependentSymbol(pair.Key, pair.Value);
            }

            Save();
        }

        public bool ContainsIndependentSymbol(string symbol)
        {
            return _independentSymbols.Contains(symbol);
        }
        #endregion

        #region DEPENDENT SYMBOLS
        public void SetDependentSymbol(string key, string symbol)
        {
            // A null or empty symbol clears the key instead of storing an empty value.
            if (string.IsNullOrEmpty(symbol))
            {
                RemoveDependentSymbol(key);
            }
            else
            {
                _dependentSymbols[key] = symbol;
            }

            Save();
        }

        public void RemoveDependentSymbol(string key)
        {
            _dependentSymbols.Remove(key);

            Save();
        }

        public string GetDependentSymbol(string key)
        {
            // A missing key yields string.Empty rather than throwing.
            return _dependentSymbols.ContainsKey(key) ? _dependentSymbols[key] : string.Empty;
        }
        #endregion
    }
}
