/*
 * Keeps one asset bundle URL read from product JSON, writes it back under the same key, and leaves
 * loading the bundle to Media.GetAssetBundle.
 */
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools;
using RSG;
using UnityEngine;

namespace AlreNor.Services.MetaGame.Shop
{
    /// <summary>
    /// An asset bundle of a product, for one platform.
    /// </summary>
    public class ShopProductAsset : JSONBasedClass
    {
        private string _url;

        public override void Init(JSONObject json)
        {
            _url = json["url"];
        }

        public override JSONObject ToJSON()
        {
            return new JSONObject { { "url", _url } };
        }

        public IPromise<AssetBundle> GetAssetBundle()
        {
            return Media.GetAssetBundle(_url);
        }
    }
}
