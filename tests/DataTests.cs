/*
 * Checks the data layer: DataCache persistence and expiry, environment-scoped keys and files,
 * DataLoader choosing between streaming-asset files, cache and network, Media sprites and asset
 * bundles, WebRequest, and the JSON parser. Many checks are repeated after DataCache.ClearLists or
 * Scene.Relaunch, so the value must come from PlayerPrefs or disk rather than memory. Online tests
 * talk to Scene.Server. Two helpers reset static state through reflection so that settings and
 * Media start afresh.
 */
using System.Reflection;
using System.Text.RegularExpressions;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.DevTools.Request;
using AlreNor.Services.GamingCloud;
using AlreNor.Tools.NET;
using AlreNor.Tools.Unity;
using UnityEngine;
using Xunit;
using Application = UnityEngine.Application;
using ENV = AlreNor.Services.GamingCloud.WorkspaceSettings.ENVIRONMENT;

public class DataTests
{
    /// <summary>
    /// Compared as text against ToString, so serialisation must give back exactly these characters,
    /// with no spaces and with keys in their original order.
    /// </summary>
    const string Item = "{\"id\":\"a\",\"n\":1}";
    const BindingFlags Hidden = BindingFlags.NonPublic | BindingFlags.Static;

    [Fact]
    public void DataCacheGivesBackWhatWasCachedAlsoFromPlayerPrefsAndAfterARestart() => Scene.Run(() =>
    {
        JSONObjectClass one = Obj(Item), two = Obj("{\"id\":\"b\"}");
        DataCache.CacheValue("value", 42);
        DataCache.CacheOne("one", one);
        DataCache.CacheList("list", new List<JSONObjectClass> { one, two });
        DataCache.CacheJSONObject("object", JSON.Parse(Item).AsObject);
        DataCache.CacheJSONArray("array", JSON.Parse("[1,\"x\"]").AsArray);
        DataCache.CacheDictionary("map", new Dictionary<string, JSONObjectClass> { { "a", one } });
        DataCache.CacheListedDictionary("lists", new Dictionary<string, List<JSONObjectClass>> { { "a", new List<JSONObjectClass> { one, two } } });
        // Pass 0 reads from memory. ClearLists makes pass 1 rebuild from PlayerPrefs, and the
        // relaunch after it makes pass 2 read after a restart. Every cached shape must come back
        // the same each time.
        for (int launch = 0; launch < 3; launch++)
        {
            Assert.Equal(42, DataCache.GetValue("value").AsInt);
            Assert.Equal(Item, DataCache.GetOne<JSONObjectClass>("one").ToString());
            Assert.Equal(new[] { "a", "b" }, DataCache.GetList<JSONObjectClass>("list").Select(o => (string)o.Data["id"]));
            Assert.Equal(Item, DataCache.GetJSONObject("object").ToString());
            Assert.Equal("[1,\"x\"]", DataCache.GetJSONArray("array").ToString());
            Assert.Equal(Item, DataCache.GetDictionary<JSONObjectClass>("map")["a"].ToString());
            Assert.Equal("b", (string)DataCache.GetListedDictionary<JSONObjectClass>("lists")["a"][1].Data["id"]);
            if (launch == 0) DataCache.ClearLists(); else Scene.Relaunch();
        }
    });

    [Fact]
    public void CachedDataExpiresAfterItsLifetimeButStaysAtHand() => Scene.Run(() =>
    {
        // short lives 30 ms, which the 60 ms sleep outlasts; ever is given no lifetime.
        DataCache.CacheValue("short", 1, 30, TIME_UNIT.Milliseconds);
        DataCache.CacheValue("year", 2, 1, TIME_UNIT.Year);
        DataCache.CacheValue("ever", 3);
        Thread.Sleep(60);
        for (int launch = 0; launch < 2; launch++)
        {
            // An expired entry reads as the given default, both before and after the relaunch.
            Assert.Equal(-1, DataCache.GetValue("short", -1).AsInt);
            Assert.Equal(2, DataCache.GetValue("year").AsInt);
            Assert.Equal(3, DataCache.GetValue("ever").AsInt);
            Scene.Relaunch();
        }
        // Production entries sit in PlayerPrefs under productName, "_" and the key. One year is
        // stored as 365 × 24 × 3600 × 1000 = 31,536,000,000 ms.
        Assert.Equal(365L * 24 * 3600 * 1000, JSON.Parse(PlayerPrefs.GetString(Application.productName + "_year", null))["lifetime"].AsLong);
        // The expired entry gives null, but the out parameter still carries it: IsValid is false
        // and the stored value 1 can be read.
        Assert.Null(DataCache.GetJSONObject("short", out CachedData stale));
        Assert.False(stale.IsValid());
        Assert.Equal(1, stale.Data[0]["value"].AsInt);
    });

    [Fact]
    public void KeysAndLooseFileNamesTakeTheEnvironmentOutsideProduction() => Scene.Run(() =>
    {
        DataCache.CacheValue("k", "prod");
        DataCache.CacheValue("k", "stage", environment: ENV.STAGE);
        Assert.Equal("prod", (string)DataCache.GetValue("k")); // from memory
        // read empties memory first, so each value comes from PlayerPrefs. Production and stage
        // keep separate entries, and LOCAL has none, giving the default.
        Func<ENV?, string> read = env => { DataCache.ClearLists(); return DataCache.GetValue("k", "none", environment: env); };
        Assert.Equal("prod", read(null));
        Assert.Equal("stage", read(ENV.STAGE));
        Assert.Equal("none", read(ENV.LOCAL));
        Assert.True(PlayerPrefs.HasKey(Application.productName + "_STAGE_k"));

        // A bare file name gets the STAGE_ prefix, while a path with a folder is saved under that
        // path unchanged.
        StreamingAssets.SaveObject("notes.json", new JSONObject { { "n", 1 } }, ENV.STAGE);
        StreamingAssets.SaveObject("medias/notes.json", new JSONObject { { "n", 2 } }, ENV.STAGE);
        Assert.True(File.Exists(Path.Combine(Application.streamingAssetsPath, "STAGE_notes.json")));
        Assert.True(File.Exists(Path.Combine(Application.streamingAssetsPath, "medias/notes.json")));
        JSONObject stage = null;
        Exception production = null;
        StreamingAssets.GetObject("notes.json", ENV.STAGE).Then(o => stage = o);
        // Only the STAGE_ file exists, so the production read of the same name rejects.
        StreamingAssets.GetObject("notes.json").Catch(e => production = e);
        Scene.Until(() => stage != null && production != null);
        Assert.Equal(1, stage["n"].AsInt);
        StreamingAssets.RemoveFile("notes.json", ENV.STAGE);
        Assert.False(File.Exists(Path.Combine(Application.streamingAssetsPath, "STAGE_notes.json")));
        // With the streaming assets path on the test server, GetFile goes over HTTP and a missing
        // file rejects.
        Application.streamingAssetsPath = "http://127.0.0.1:" + Scene.Server.Port + "/files"; // a missing file over the web
        Assert.ThrowsAny<Exception>(() => Scene.Wait(StreamingAssets.GetFile("medias/none.json")));
    });

    /// <summary>
    /// RemoveOne drops a single key. RemoveAll keeps only entries cached with keepOnLogout, and the
    /// relaunch shows the rest are gone from PlayerPrefs too.
    /// </summary>
    [Fact]
    public void RemoveOneAndLogoutRemoveWhatIsNotKeptOnLogout() => Scene.Run(() =>
    {
        DataCache.CacheValue("score", 1);
        DataCache.CacheValue("session", 2);
        DataCache.CacheValue("kept-on-logout", 3, keepOnLogout: true);
        DataCache.RemoveOne("score");
        Assert.Equal(-1, DataCache.GetValue("score", -1).AsInt);
        Assert.Equal(2, DataCache.GetValue("session", -1).AsInt);
        DataCache.RemoveAll();
        Scene.Relaunch();
        Assert.Equal(-1, DataCache.GetValue("session", -1).AsInt);
        Assert.Equal(3, DataCache.GetValue("kept-on-logout", -1).AsInt);
    });

    [Fact]
    public void DataLoaderReadsTheRouteCachesItAndServesTheCacheNextTime() => Scene.Run(() =>
    {
        JSONObjectClass catalogue = null;
        Dictionary<string, JSONObjectClass> map = null;
        List<JSONObjectClass> list = null;
        JSONArray array = null;
        JSONObject send = new JSONObject { { "key", "loader" }, { "value", 1 } };
        // The four loads run at once, each taking the named field from the response. GetMap turns
        // an object into a dictionary, and GetList and GetJSONArray read the same action_tokens
        // array.
        DataLoader.GetOne<JSONObjectClass>("/shop/catalogue/get", "catalogue", cacheKey: "catalogue", nbCacheTime: 2).Then(c => catalogue = c);
        DataLoader.GetMap<JSONObjectClass>("/achievements/send/multiple", "achievements", new JSONObject { { "data", JSON.Parse("{\"a\":{\"n\":1},\"b\":{\"n\":2}}") } }).Then(m => map = m);
        DataLoader.GetList<JSONObjectClass>("/achievements/send", "action_tokens", send).Then(l => list = l);
        DataLoader.GetJSONArray("/achievements/send", "action_tokens", send).Then(a => array = a);
        Scene.Until(() => catalogue != null && map != null && list != null && array != null);
        Assert.Equal(3, catalogue.Data["categories"]["skins"]["products"].Count);
        Assert.Equal(2, map["b"].Data["n"].AsInt);

        // Kept 2 hours; the next call is answered from the cache.
        Assert.Equal(2 * 3600 * 1000L, JSON.Parse(PlayerPrefs.GetString(Application.productName + "_catalogue", null))["lifetime"].AsLong);
        catalogue = null;
        // The route does not exist, and catalogue is read straight after Then, so the cached value
        // must resolve synchronously before any request is made.
        DataLoader.GetOne<JSONObjectClass>("/no/such/route", "catalogue", cacheKey: "catalogue").Then(c => catalogue = c);
        Assert.Equal(3, catalogue.Data["categories"]["skins"]["products"].Count);
    }, online: true);

    [Fact]
    public void DataLoaderTakesTheFileFirstServesExpiredCacheAndPoolsUnresolvedRequests() => Scene.Run(() =>
    {
        // The file holds an array with one object. GetOne resolves with that object first, and the
        // network copy, which has categories, later replaces it in the cache.
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "shop_catalogue.json"), "[{\"from\":\"file\"}]");
        Func<bool> refreshed = () => DataCache.GetOne<JSONObjectClass>("catalogue")?.Data["categories"] != null;
        JSONObjectClass got = null;
        DataLoader.GetOne<JSONObjectClass>("/shop/catalogue/get", "catalogue", cacheKey: "catalogue", pathInStreamingAssets: "shop_catalogue.json").Then(c => got = c);
        Scene.Until(() => got != null);
        Assert.Equal("file", (string)got.Data["from"]);
        Scene.Until(refreshed);

        // Re-caching the file version for 1 ms and sleeping 10 ms leaves it expired. The next
        // GetOne still resolves at once with that stale value, then refreshes from the network.
        DataCache.CacheOne("catalogue", got, 1, TIME_UNIT.Milliseconds);
        Thread.Sleep(10);
        DataLoader.GetOne<JSONObjectClass>("/shop/catalogue/get", "catalogue", cacheKey: "catalogue").Then(c => got = c);
        Assert.Equal("file", (string)got.Data["from"]);
        Scene.Until(refreshed);

        // A fresh key keeps this test's server-side count apart from earlier runs.
        string key = Guid.NewGuid().ToString("N");
        Exception error = null;
        PointServerAt("http://sling.invalid");
        // With the host unresolvable, the pooled request fails but is kept, and FlushRequestsPool
        // resends it once the address is restored.
        DataLoader.GetOne<JSONObjectClass>("/achievements/send", null, new JSONObject { { "key", key }, { "value", 5 } }, poolRequest: true).Catch(e => error = e);
        Scene.Until(() => error != null);
        Assert.Equal("Cannot resolve destination host", error.Message);
        PointServerAt("http://127.0.0.1:" + Scene.Server.Port);
        bool? sent = null;
        DataLoader.FlushRequestsPool().Then(ok => sent = ok);
        Scene.Until(() => sent != null);
        Assert.True(sent);
        // The kept request reached the server: adding 1 gives 6.
        got = null;
        DataLoader.GetOne<JSONObjectClass>("/achievements/send", null, new JSONObject { { "key", key }, { "value", 1 }, { "increment", true } }).Then(a => got = a);
        Scene.Until(() => got != null);
        Assert.Equal(6, got.Data["achievements"][key].AsInt);
    }, online: true);

    [Fact]
    public void MediaSpriteComesFromTheCachedIconOrIsDownloadedAndCached() => Scene.Run(() =>
    {
        string shipped = Path.Combine(Application.streamingAssetsPath, "medias/localhost/skins/basic/icon.json");
        string url = "http://127.0.0.1:" + Scene.Server.Port + "/files/medias/localhost/skins/basic/icon.json";
        Sprite icon = null, downloaded = null;
        // The localhost URL is answered from the shipped icon.json, whose first element holds the
        // image as base64. The test-server URL downloads icon.json itself, so that sprite's bytes
        // are the raw file.
        Media.GetSprite("http://localhost/skins/basic/icon.png").Then(s => icon = s);
        Media.GetSprite(url).Then(s => downloaded = s);
        Scene.Until(() => icon != null && downloaded != null);
        Assert.Equal(Convert.FromBase64String(JSON.Parse(File.ReadAllText(shipped))[0]["image64"]), icon.texture.imageBytes);
        Assert.Equal(File.ReadAllBytes(shipped), downloaded.texture.imageBytes);

        // A download is stored under medias followed by the URL without its scheme. GetLocalSprite
        // returns the same instance, and RemoveImage clears both memory and file.
        string onDisk = Path.Combine(Application.streamingAssetsPath, "medias", url.Substring("http://".Length));
        Assert.True(File.Exists(onDisk));
        Assert.Same(downloaded, Media.GetLocalSprite(url));
        Media.RemoveImage(url);
        Assert.Null(Media.GetLocalSprite(url));
        Assert.False(File.Exists(onDisk));

        // Profile pictures whose path has no extension keep one cached picture per user.
        foreach (byte user in new byte[] { 1, 2 })
            StreamingAssets.SaveObject("medias/graph.facebook.com/" + user + "/picture.json", new JSONObject { { "suffix", "type=large" }, { "image64", Convert.ToBase64String(new[] { user }) } });
        // Reading user 2 before user 1 shows that each id is matched to its own saved picture, not
        // the last one written.
        Assert.Equal(new byte[] { 2 }, Scene.Wait(Media.DownloadProfilePictureFacebook("2")).texture.imageBytes);
        Assert.Equal(new byte[] { 1 }, Scene.Wait(Media.DownloadProfilePictureFacebook("1")).texture.imageBytes);
    }, online: true);

    [Fact]
    public void MediaKeepsAssetBundlesAndVersionsAndSavesDownloadedJSONFiles() => Scene.Run(() =>
    {
        string server = "127.0.0.1:" + Scene.Server.Port, folder = server + "/files/medias/localhost/skins/basic";
        // Putting the bundle where a download would be stored makes the first load come from disk.
        // The folder, host plus path without the file name, is the key under which versions are
        // recorded.
        string local = Path.Combine(Application.streamingAssetsPath, "medias", folder, "0.assetbundle");
        Directory.CreateDirectory(Path.GetDirectoryName(local));
        File.WriteAllText(local, "v0");
        AssetBundle first = null, again = null, newer = null;
        Media.GetAssetBundle("http://" + folder + "/0.assetbundle").Then(b => first = b);
        Scene.Until(() => first != null);
        Media.GetAssetBundle("http://" + folder + "/0.assetbundle").Then(b => again = b);
        // The second load returns the same instance and does so synchronously, since again is
        // checked without waiting.
        Assert.Same(first, again);
        // Forgetting the recorded version makes the next load produce a new instance.
        Media.RemoveAssetBundleVersionName(folder);
        Assert.NotSame(first, Scene.Wait(Media.GetAssetBundle("http://" + folder + "/0.assetbundle")));
        // A bundle that failed to load is tried again.
        Assert.ThrowsAny<Exception>(() => Scene.Wait(Media.GetAssetBundle("http://" + server + "/none/0.assetbundle")));
        Directory.CreateDirectory(Path.Combine(Application.streamingAssetsPath, "medias", server, "none"));
        File.WriteAllText(Path.Combine(Application.streamingAssetsPath, "medias", server, "none", "0.assetbundle"), "v0");
        Assert.NotNull(Scene.Wait(Media.GetAssetBundle("http://" + server + "/none/0.assetbundle")));
        Assert.Equal("0", (string)DataCache.GetJSONObject("ASSET_VERSIONS_CACHE_KEY")[folder]);
        // Next launch, version 1 (on the server only) comes from the network.
        Restart();
        Media.GetAssetBundle("http://" + folder + "/1.assetbundle").Then(b => newer = b);
        Scene.Until(() => newer != null);
        Assert.NotSame(first, newer);
        Assert.Equal("1", (string)DataCache.GetJSONObject("ASSET_VERSIONS_CACHE_KEY")[folder]);

        // The server's root answers a JSON object; "#status/ok" names the file it is saved to.
        string url = "http://" + server + "/#status/ok.json", saved = Path.Combine(Application.streamingAssetsPath, "medias", server + "/#status/ok.json");
        JSONObject json = null;
        Media.GetJSONFile(url).Then(j => json = j);
        Scene.Until(() => json != null);
        // The fetched JSON is saved under medias at host plus path. Overwriting that file shows
        // that the second call reads disk rather than the server.
        Assert.True(File.Exists(saved));
        File.WriteAllText(saved, "[{\"from\":\"disk\"}]");
        json = null;
        Media.GetJSONFile(url).Then(j => json = j);
        Scene.Until(() => json != null);
        Assert.Equal("disk", (string)json["from"]);
    }, online: true);

    [Fact]
    public void WebRequestGetsAndPostsToTheServerAndBuildsQueryStrings() => Scene.Run(() =>
    {
        string server = "http://127.0.0.1:" + Scene.Server.Port;
        JSONNode got = null, empty = null, withFile = null;
        Exception getError = null, postError = null;
        JSONObject none = new JSONObject();
        WebRequest.GetRequest(server + "/").Then(j => got = j);
        WebRequest.PostRequest(server + "/achievements/send", none).Then(j => empty = j);
        WebRequest.PostRequest(server + "/achievements/send", new JSONObject { { "key", "file" }, { "value", 3 } }, 5000, new FormFile(new byte[] { 1, 2 }, "a.bin", "image/png")).Then(j => withFile = j);
        WebRequest.GetRequest("http://sling.invalid/").Catch(e => getError = e);
        WebRequest.PostRequest("http://sling.invalid/", null).Catch(e => postError = e);
        Scene.Until(() => got != null && empty != null && withFile != null && getError != null && postError != null);
        // The empty body object is filled in place with Fill set to Empty.
        Assert.Equal("Empty", (string)none["Fill"]);
        Assert.Equal(3, withFile["data"]["achievements"]["file"].AsInt);
        Assert.Equal("Cannot resolve destination host", postError.Message);
        Assert.ThrowsAny<Exception>(() => Scene.Wait(WebRequest.PostRequest(server + "/no/such/route", null)));
        // Port 0 lets the system choose a free port.
        System.Net.Sockets.TcpListener silent = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        silent.Start(); // answers nothing: a 1000 ms timeout ends the request
        Assert.Equal("Request timeout", Assert.ThrowsAny<Exception>(() => Scene.Wait(WebRequest.PostRequest("http://" + silent.LocalEndpoint + "/", null, 1000))).Message);
        silent.Stop();

        // A URL without a query gets ? and the pairs in key order; one that already has a query
        // gets them after &.
        Assert.Equal("http://h/p?a=1&b=x", WebRequest.BuildQueryString("http://h/p", new JSONObject { { "a", 1 }, { "b", "x" } }));
        Assert.Equal("http://h/p?z=0&a=1", WebRequest.BuildQueryString("http://h/p?z=0", new JSONObject { { "a", 1 } }));
    }, online: true);

    [Fact]
    public void JSONRoundTripsAndMissingKeysReadEmptyUntilAddedTo() => Scene.Run(() =>
    {
        // Holds an escaped quote and newline, a 14-digit integer, an exponent, true, null, nested
        // arrays and empty containers. Because ToString must reproduce it exactly, numbers keep
        // their written form.
        const string text = "{\"s\":\"a\\\"b\\n\",\"n\":12345678901234,\"d\":-1.5e3,\"t\":true,\"z\":null,\"a\":[1,{\"e\":[]}],\"o\":{}}";
        JSONNode node = JSON.Parse(text);
        Assert.Equal(text, node.ToString());
        Assert.Equal("a\"b\n", (string)node["s"]);
        Assert.Equal(12345678901234L, node["n"].AsLong);
        Assert.Equal(-1500, node["d"].AsDouble);
        Assert.True(node["t"].AsBool && node["z"] == null);
        // Whitespace alone parses to null, while malformed text throws FormatException.
        Assert.Null(JSON.Parse(" "));
        Assert.Throws<FormatException>(() => JSON.Parse("{\"a\":}"));

        JSONObject obj = new JSONObject();
        // A missing key gives a node that compares equal to null yet can be indexed and read as
        // zero or empty. Reading does not add it, as the "{}" shows.
        Assert.True(obj["none"] == null);
        Assert.Null((string)obj["none"]["deeper"]);
        Assert.Equal(0, obj["none"].Count + obj["none"].AsInt + obj["none"].AsArray.Count);
        Assert.Equal("{}", obj.ToString());
        // Assigning through missing keys creates the nested objects, and AsArray on a missing key
        // gives an array that is kept once added to.
        obj["a"]["b"]["c"] = 1;
        obj["list"].AsArray.Add("x");
        Assert.Equal("{\"a\":{\"b\":{\"c\":1}},\"list\":[\"x\"]}", obj.ToString());
    });

    static JSONObjectClass Obj(string json) => JSON.Parse(json).AsObject.ConvertInto<JSONObjectClass>();

    /// <summary>Points this device's settings at another server and has them read again.</summary>
    static void PointServerAt(string url)
    {
        string file = Path.Combine(Application.streamingAssetsPath, "workspace_settings.json");
        File.WriteAllText(file, Regex.Replace(File.ReadAllText(file), "http://[^\"]+", url));
        typeof(WorkspaceSettings).GetField("_current", Hidden).SetValue(null, null);
    }

    /// <summary>A restart, also emptying what Media holds in memory (Scene.Relaunch leaves it).</summary>
    static void Restart()
    {
        Scene.Relaunch();
        // Each private static dictionary on Media is emptied, and _initialized is reset so Media
        // sets itself up again on next use.
        foreach (FieldInfo field in typeof(Media).GetFields(Hidden))
            if (field.GetValue(null) is System.Collections.IDictionary memory) memory.Clear();
        typeof(Media).GetField("_initialized", Hidden).SetValue(null, false);
    }
}
