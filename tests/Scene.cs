using System.Collections.Concurrent;
using System.Reflection;
using System.Runtime.ExceptionServices;
using AlreNor;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.ExternalServices.Ads;
using AlreNor.Services.ExternalServices.IAP;
using AlreNor.Services.GamingCloud;
using AlreNor.Services.MetaGame.Achievements.Model;
using AlreNor.Services.MetaGame.Shop;
using UnityEngine;
using UnityEngine.UI;
using Application = UnityEngine.Application;

/// <summary>
/// The tests' engine host: one main thread, a fresh device per test, launches of the main scene
/// and frames run in simulated time.
/// </summary>
public static class Scene
{
    static readonly BlockingCollection<Action> queue = new BlockingCollection<Action>();

    static Scene()
    {
        // Downloads and file reads run on pool threads while frames run; don't let them queue.
        ThreadPool.SetMinThreads(32, 32);
        new Thread(() => { foreach (Action a in queue.GetConsumingEnumerable()) a(); }) { IsBackground = true }.Start();
    }

    /// <summary>The game server stand-in, started once in this process.</summary>
    public static readonly GameServer Server = StartServer();

    static GameServer StartServer()
    {
        GameServer server = new GameServer(0, Path.Combine(AppContext.BaseDirectory, "StreamingAssets"));
        server.Start();
        return server;
    }

    /// <summary>Runs the test body on the engine's main thread, on a new device: online talks to
    /// the server stand-in, offline to a port where nothing listens.</summary>
    public static void Run(Action body, bool online = false)
    {
        ExceptionDispatchInfo error = null;
        using ManualResetEventSlim done = new ManualResetEventSlim();
        queue.Add(() =>
        {
            try { NewDevice(online); body(); }
            catch (Exception e) { error = ExceptionDispatchInfo.Capture(e); }
            finally { done.Set(); }
        });
        done.Wait();
        error?.Throw();
    }

    /// <summary>Empty saved data and a copy of the game's StreamingAssets, as on a new install.</summary>
    public static void NewDevice(bool online)
    {
        string dir = Path.Combine(Path.GetTempPath(), "sling-tests", Guid.NewGuid().ToString("N"));
        string assets = Path.Combine(dir, "StreamingAssets");
        foreach (string file in Directory.GetFiles(Path.Combine(AppContext.BaseDirectory, "StreamingAssets"), "*", SearchOption.AllDirectories))
        {
            string copy = Path.Combine(assets, Path.GetRelativePath(Path.Combine(AppContext.BaseDirectory, "StreamingAssets"), file));
            Directory.CreateDirectory(Path.GetDirectoryName(copy));
            File.Copy(file, copy);
        }
        string settings = Path.Combine(assets, "workspace_settings.json");
        File.WriteAllText(settings, File.ReadAllText(settings).Replace("127.0.0.1:5080", "127.0.0.1:" + (online ? Server.Port : ClosedPort())));
        Application.streamingAssetsPath = assets;
        Application.persistentDataPath = Path.Combine(dir, "PersistentData");
        SystemInfo.deviceUniqueIdentifier = Path.GetFileName(dir);
        Relaunch();
    }

    /// <summary>Quits the game: the scene and what the SDK holds in memory are gone, saved data stays.</summary>
    public static void Relaunch()
    {
        EngineHost.Reset();
        DataCache.ClearLists();
        Set(typeof(AdsCenter), "Instance", null);
        Set(typeof(IAPManager), "Instance", null);
        Set(typeof(SDK), "_initPromise", null);
        Set(typeof(ApplicationController), "Application", null);
        Set(typeof(ApplicationController), "_initPromise", null);
        Set(typeof(ShopController), "_catalogue", null);
        Set(typeof(AchievementsCatalogue), "_catalogue", null);
    }

    /// <summary>Builds the main scene and runs frames until the splash has left.</summary>
    public static MainScene Launch()
    {
        MainScene scene = MainScene.Build();
        Until(() => scene.splash == null);
        return scene;
    }

    /// <summary>Taps the button of the shown GameObject with that name, as a player would.</summary>
    public static void Tap(string name) => GameObject.Find(name).GetComponent<Button>().onClick.Invoke();

    /// <summary>Runs frames (1/30 s each) until the condition holds; fails after 20 s of real time.</summary>
    public static void Until(Func<bool> condition)
    {
        DateTime end = DateTime.UtcNow.AddSeconds(20);
        while (!condition())
        {
            if (DateTime.UtcNow > end) throw new TimeoutException("The scene never got there");
            Frame();
        }
    }

    /// <summary>Runs frames until the promise settles; gives its value or throws its error.</summary>
    public static T Wait<T>(RSG.IPromise<T> promise)
    {
        T value = default;
        Exception error = null;
        bool done = false;
        promise.Then(v => { value = v; done = true; }).Catch(e => { error = e; done = true; });
        Until(() => done);
        if (error != null) ExceptionDispatchInfo.Throw(error);
        return value;
    }

    /// <summary>Runs frames for that much simulated time.</summary>
    public static void Frames(float seconds)
    {
        for (float t = 0; t < seconds; t += 1f / 30) Frame();
    }

    static int ClosedPort()
    {
        System.Net.Sockets.TcpListener listener = new System.Net.Sockets.TcpListener(System.Net.IPAddress.Loopback, 0);
        listener.Start();
        int port = ((System.Net.IPEndPoint)listener.LocalEndpoint).Port;
        listener.Stop();
        return port;
    }

    static void Frame()
    {
        EngineHost.Frame(1f / 30);
        Thread.Sleep(5);
    }

    static void Set(Type type, string name, object value)
    {
        const BindingFlags flags = BindingFlags.Static | BindingFlags.Public | BindingFlags.NonPublic;
        FieldInfo field = type.GetField(name, flags);
        if (field != null) field.SetValue(null, value);
        else type.GetProperty(name, flags).SetValue(null, value);
    }
}
