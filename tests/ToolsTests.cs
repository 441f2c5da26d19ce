/*
 * Exercises the shared tools one by one: score encryption, the event dispatcher, the state
 * manager, symbol storage, word translation and analytics events. Each test runs inside Scene.Run,
 * and the ones that need frames to pass or promises to settle step the scene with Scene.Frames or
 * Scene.Until. Scene.Relaunch stands for a later launch that keeps saved data, so tests can check
 * what survives it. The analytics test reads the events Facebook logged and compares them as text.
 */
using System.Reflection;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.DevTools.Event;
using AlreNor.Services.DevTools.Language;
using AlreNor.Services.DevTools.StateMachine;
using AlreNor.Services.ExternalServices.Analytics;
using Facebook.Unity;
using UnityEngine;
using Xunit;

public class ToolsTests
{
    [Fact]
    public void EncryptIsStableForATimestampAndCheckEncryptionKnowsItsString() => Scene.Run(() =>
    {
        // The two timestamps differ by one, enough to change the encrypted string and to make a
        // check against the other timestamp fail.
        const double at = 1700000012345, later = 1700000012346;
        string sealedScore = Encryption.Encrypt(42, at);
        Assert.Equal(sealedScore, Encryption.Encrypt(42, at));
        Assert.NotEqual(sealedScore, Encryption.Encrypt(42, later));
        Assert.True(Encryption.CheckEncryption(42, sealedScore, at));
        Assert.False(Encryption.CheckEncryption(43, sealedScore, at));
        Assert.False(Encryption.CheckEncryption(42, sealedScore, later));
    });

    [Fact]
    public void TriggerGivesEachPassingListenerItsCloneAndDropsADestroyedOne() => Scene.Run(() =>
    {
        string name = "tools " + Guid.NewGuid();
        List<int[]> all = new List<int[]>(), pairs = new List<int[]>(), gone = new List<int[]>();
        EventDispatcher.Listen<int[]>(new ListenerRef(), name, v => all.Add(v));
        // The filter passes only two-element arrays, so this listener gets {1, 2} but not {3}.
        EventDispatcher.Listen<int[]>(new ListenerRef(), name, v => pairs.Add(v), v => v.Length == 2);
        GameObject holder = new GameObject("listener");
        ComponentListenerRef goneRef = holder.AddComponent<ComponentListenerRef>();
        int disposed = 0;
        goneRef.OnDisposeMethod = () => disposed++;
        int goneId = EventDispatcher.Listen<int[]>(goneRef, name, v => gone.Add(v));
        int[] sent = { 1, 2 };
        EventDispatcher.Trigger(name, sent);
        // Destroying the holder and stepping one frame lets the destruction take effect, so the
        // second Trigger finds the component gone, drops its listener and calls its dispose method
        // once.
        UnityEngine.Object.Destroy(holder);
        Scene.Frames(1f / 30);
        EventDispatcher.Trigger(name, new[] { 3 });
        Assert.Equal(new[] { sent, new[] { 3 } }, all);
        Assert.Equal(new[] { sent }, pairs);
        Assert.Single(gone);
        Assert.Equal(1, disposed);
        // Each listener receives its own copy of the payload rather than the sent array or another
        // listener's copy.
        Assert.NotSame(sent, all[0]);
        Assert.NotSame(all[0], pairs[0]);
        // -2 shows the event is still known but the destroyed listener's id was removed from it.
        Assert.Equal(-2, EventDispatcher.Unlisten(name, goneId));
    });

    [Fact]
    public void UnlistenAnswersOneForAListenerMinusOneForAnUnknownEventMinusTwoForAnUnknownId() => Scene.Run(() =>
    {
        string name = "tools " + Guid.NewGuid();
        int calls = 0;
        int first = EventDispatcher.Listen<int>(new ListenerRef(), name, v => calls++);
        int second = EventDispatcher.Listen<int>(new ListenerRef(), name, v => calls++);
        // Unlisten returns -1 when the event name is unknown and -2 when the event is known but
        // the id is not one of its listeners.
        Assert.Equal(-1, EventDispatcher.Unlisten("tools no such event", first));
        Assert.Equal(-2, EventDispatcher.Unlisten(name, 0));
        Assert.Equal(1, EventDispatcher.Unlisten(name, first));
        EventDispatcher.Trigger(name, 0);
        Assert.Equal(1, calls);
        Assert.Equal(1, EventDispatcher.Unlisten(name, second));
        // The last listener gone, the event is forgotten; a Trigger without listeners only warns.
        Assert.Equal(-1, EventDispatcher.Unlisten(name, second));
        EventDispatcher.Trigger(name, 0);
        Assert.Equal(1, calls);

        // Listeners that unlisten themselves while triggered: each one is called, the last one forgets the event.
        int[] ids = new int[2];
        // Each closure captures its own copy of n, and ids[self] is read only when the listener
        // runs, after Listen has filled the slot.
        for (int n = 0; n < 2; n++)
        {
            int self = n;
            ids[n] = EventDispatcher.Listen<int>(new ListenerRef(), name, v => { calls++; EventDispatcher.Unlisten(name, ids[self]); });
        }
        EventDispatcher.Trigger(name, 0);
        // One earlier call plus one from each self-removing listener gives 3, and the second
        // removal forgets the event, so a further Unlisten returns -1.
        Assert.Equal(3, calls);
        Assert.Equal(-1, EventDispatcher.Unlisten(name, ids[1]));
    });

    [Fact]
    public void StateManagerSwitchesGoesBackDrawsTheActiveStateAndSharesData() => Scene.Run(() =>
    {
        StateManager states = new StateManager();
        CountingState menu = new CountingState(), game = new CountingState();
        states.RegisterState("menu", menu);
        states.RegisterState("game", game);
        Assert.True(states.SetState("menu"));
        // Setting the state that is already active returns false and changes nothing.
        Assert.False(states.SetState("menu"));
        Assert.True(states.SetState("game"));
        Assert.True(states.CanGoBack);
        states.OnDraw();
        // OnDraw reaches only the active state, so menu stays at 0 while game counts 1.
        Assert.Equal((0, 1), (menu.Drawn, game.Drawn));
        Assert.True(states.SetToPreviousState());
        Assert.True(states.IsState("menu"));
        // Menu is initialized twice, once when first set and again on going back; after that there
        // is no earlier state left to go back to.
        Assert.Equal((2, 1), (menu.Initialized, game.Initialized));
        Assert.False(states.CanGoBack);
        Assert.False(states.SetToPreviousState());

        states.StoreData("score", 12);
        states.StoreData("skin", "ninja");
        // Keys are expected in the order they were stored, and a removed key reads back as null.
        Assert.Equal(new[] { "score", "skin" }, states.GetDataKeys());
        states.RemoveData("skin");
        Assert.Null(states.GetData("skin"));
        Assert.Equal(12, states.GetData("score"));
        Assert.Equal(new[] { "score" }, states.GetDataKeys());
    });

    [Fact]
    public void SymbolsAddedAndRemovedAreFoundAgainFromTheCacheAndFromSymbolsJson() => Scene.Run(() =>
    {
        string file = Path.Combine(UnityEngine.Application.streamingAssetsPath, "symbols.json");
        SymbolsManager symbols = GetSymbols();
        Assert.False(symbols.ContainsIndependentSymbol("NO_ADS"));
        Assert.True(File.Exists(file));
        symbols.AddIndependentSymbols(new[] { "NO_ADS", "VIP" });
        symbols.RemoveIndependentSymbols(new[] { "VIP" });
        symbols.SetDependentSymbol("store", "google");
        symbols.SetDependentSymbol("tmp", "x");
        symbols.RemoveDependentSymbol("tmp");

        void FoundAgain()
        {
            symbols = GetSymbols();
            Assert.True(symbols.ContainsIndependentSymbol("NO_ADS"));
            Assert.False(symbols.ContainsIndependentSymbol("VIP"));
            Assert.Equal("google", symbols.GetDependentSymbol("store"));
            // A removed dependent symbol reads back as an empty string rather than null.
            Assert.Equal(string.Empty, symbols.GetDependentSymbol("tmp"));
        }
        Scene.Relaunch();
        // With symbols.json moved away the values can only come from the cache; after the cache
        // entry is removed and the file restored, they must come from the file, so both were
        // written.
        File.Move(file, file + ".away");
        FoundAgain(); // from the saved cache
        File.Move(file + ".away", file);
        DataCache.RemoveOne("SYMBOLS");
        FoundAgain(); // from symbols.json
    });

    [Fact]
    public void WordTranslationGivesTheLanguageElseEnglish() => Scene.Run(() =>
    {
        WordTranslation play = new WordTranslation(JSON.Parse("{\"en\":\"Play\",\"fr\":\"Jouer\"}").AsObject);
        Assert.Equal("Jouer", play.TryGetTranslation("fr"));
        // German has no entry, so the English text is returned.
        Assert.Equal("Play", play.TryGetTranslation("de"));
    });

    [Fact]
    public void GameAndGDPREventsReachFacebookWithTheirNameParameterAndValue() => Scene.Run(() =>
    {
        // Clearing the progression statics lets attempt and retry counts start fresh, and from
        // skips events logged before this test.
        ForgetGameEvents();
        int from = FB.LoggedEvents.Count;
        GameEvents.StartGame(GAME_TYPE.STAGE, 2701, "ninja");
        GameEvents.EndGame(GAME_TYPE.STAGE, COMPLETION_STATUS.FAIL, 10, false, "(spike", 2701);
        GameEvents.EndGame(GAME_TYPE.STAGE, COMPLETION_STATUS.COMPLETE, 30, true, "(spike", 2701);
        // Fail, complete, fail at stage 2701 logs attempts 1 and 2, the stage reached, best score
        // 30, then retry 1; once the stage is cleared failures count as retries, so attempt 3
        // never appears.
        GameEvents.EndGame(GAME_TYPE.STAGE, COMPLETION_STATUS.FAIL, 20, false, "(spike", 2701);
        GameEvents.EndGame(GAME_TYPE.ENDLESS, COMPLETION_STATUS.FAIL, 55, true, "saw");
        GameEvents.StarsCollected(12, 3, 2701);
        GameEvents.ResourcesEarned("coins", 5, "skin", "ninja");
        GameEvents.CloseRewarded("shop");
        GameEvents.SeenInterstitial("end");
        GameEvents.Bought("noads");
        GameEvents.UnlockSkin("pirate");
        // The achievement name and its value are joined, giving stars10.
        GameEvents.AchievementUnlocked("stars", 10);
        AnalyticsCenter.SendEvent("coins", new Dictionary<string, object> { { "value", 3 } });
        // The menu stays open for one second, so menu time is expected near 1.
        GameEvents.OpenMenu("shop");
        Scene.Frames(1);
        GameEvents.CloseMenu("shop");
        GDPREvents.SendGDPRPopupShowEvent(true);
        GDPREvents.SendGDPRStatusChangedEvent(GDPREvents.CONSENT_TYPE.ACCEPTED);

        // A later launch reads the saved progression: one more retry at the cleared stage.
        Scene.Relaunch();
        // The progression statics are reset again but the saved progression is not, so this
        // failure logs retry 2 at the cleared stage.
        ForgetGameEvents();
        GameEvents.EndGame(GAME_TYPE.STAGE, COMPLETION_STATUS.FAIL, 0, false, "spike", 2701);
        // A game after a rewarded ad watched outside it: its time without ads is its whole time.
        GameEvents.StartRewarded();
        Scene.Frames(0.5f);
        GameEvents.CloseRewarded("shop");
        // The half second of rewarded ad falls before the game starts, so the game's one second
        // all counts as time without ads.
        GameEvents.StartGame(GAME_TYPE.ENDLESS);
        Scene.Frames(1);
        GameEvents.EndGame(GAME_TYPE.ENDLESS, COMPLETION_STATUS.FAIL, 1, false, "saw");

        List<FBAppEvent> events = FB.LoggedEvents.Skip(from).ToList();
        // Parameters are sorted by key with ordinal comparison so each event formats the same way
        // every run, as Name{key=value,...} followed by the value.
        string[] log = events.Select(e => e.Name + "{" + string.Join(",", e.Parameters.OrderBy(p => p.Key, StringComparer.Ordinal)
            .Select(p => p.Key + "=" + p.Value)) + "}" + e.Value).ToArray();
        foreach (string expected in new[]
        {
            "play skin{name=ninja}", "START_GAME{progression01=2701}", "END_GAME{progression01=2701,score=1,status=fail}",
            "stage score{name=2701}10", "stage attempt{name=2701}1", "stage attempt{name=2701}2", "stage reached{name=2701}",
            "END_GAME{progression01=2701,score=1,status=success}", "stage bestscore{name=2701}30", "stage retry{name=2701}1",
            "death item{name=spike}", "endless score{}55", "endless bestscore{}55", "stars{}12", "stage stars{name=2701}3",
            "EARNED_RESOURCES{amount=5,itemId=ninja,itemType=skin,name=coins}", "rewarded seen{name=shop}",
            "interstitial seen{name=end}", "buy{name=noads}", "unlock skin{name=pirate}", "achievement unlocked{name=stars10}",
            "menu open{name=shop}", "coins{}3", "GDPR custom popup{name=show}", "GDPR popup{name=ACCEPTED}", "stage retry{name=2701}2",
        })
            Assert.Contains(expected, log);
        Assert.DoesNotContain("stage attempt{name=2701}3", log);
        // The range of 0.9 to 1.1 allows for frame timing around the one-second waits.
        Assert.InRange(events.Single(e => e.Name == "menu time").Value.Value, 0.9f, 1.1f);
        Assert.InRange(events.Last(e => e.Name == "game time no ads").Value.Value, 0.9f, 1.1f);
    });

    /// <summary>
    /// SymbolsManager.Get settles through Then, so the scene is stepped until the callback has
    /// stored the manager.
    /// </summary>
    static SymbolsManager GetSymbols()
    {
        SymbolsManager symbols = null;
        SymbolsManager.Get().Then(s => { symbols = s; });
        Scene.Until(() => symbols != null);
        return symbols;
    }

    // GameEvents keeps its progression in statics that a quit would lose (Scene.Relaunch keeps them).
    static void ForgetGameEvents()
    {
        // Sets the three static fields back to null, -1 and 0 through reflection, since they are
        // not public.
        const BindingFlags flags = BindingFlags.Static | BindingFlags.NonPublic;
        typeof(GameEvents).GetField("numberOfRetry", flags).SetValue(null, null);
        typeof(GameEvents).GetField("lastStageCleared", flags).SetValue(null, -1);
        typeof(GameEvents).GetField("numberOfAttempt", flags).SetValue(null, 0);
    }

    /// <summary>
    /// Counts Initialize and OnDraw calls so the test can see which state the manager initialized
    /// or drew.
    /// </summary>
    sealed class CountingState : State
    {
        public int Initialized, Drawn;

        public override void Initialize() => Initialized++;

        public override void OnDraw() => Drawn++;
    }
}
