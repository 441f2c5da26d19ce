/*
 * Drives the launched main scene to check the GDPR consent popup, the pacing of end-game, death
 * and rewarded ads, the no-ads purchase and the rate popup. FB.LoggedEvents is the record of
 * analytics calls, so tests that count events clear it first. Ad calls return promises, which
 * Result reads at once so that popups can be timed by running frames. After waits past a point in
 * real time, because ad calls made too soon after start are refused.
 */
using System.Reflection;
using AlreNor.Services.ExternalServices.Ads;
using AlreNor.Services.ExternalServices.Analytics;
using AlreNor.Services.Security;
using Facebook.Unity;
using RSG;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.Purchasing;
using UnityEngine.UI;
using Xunit;
using Application = UnityEngine.Application;

public class AdsTests
{
    /// <summary>
    /// The popup shown on first launch is answered through the promise from ShowGDPRPopUp.
    /// Accepting resolves it true, stores ACCEPTED, sets the MoPub consent status and logs both
    /// events.
    /// </summary>
    [Fact]
    public void FirstLaunchShowsTheGdprPopupAndAcceptedConsentIsKept() => Scene.Run(() =>
    {
        FB.LoggedEvents.Clear();
        MainScene scene = Scene.Launch();
        Assert.Equal(1, PopupsShown(scene));
        GDPRPopup popup = Popup();
        IPromise<bool> answer = AdsCenter.Instance.ShowGDPRPopUp();
        popup.AcceptButton.onClick.Invoke();
        Assert.True(Result(answer));
        Assert.Equal(GDPREvents.CONSENT_TYPE.ACCEPTED, AdsCenter.Instance.GetGDPRConsent());
        Assert.Equal(MoPubBase.Consent.Status.Consented, MoPubAndroid.CurrentConsentStatus);
        Assert.True(Logged("GDPR custom popup", "show") && Logged("GDPR popup", "ACCEPTED"));
        // Half a second on, only the Close trigger has fired and the popup still exists. A second
        // later it has been removed.
        Scene.Frames(0.5f);
        Assert.Equal(new[] { "Close" }, popup.Animator.triggers);
        Assert.NotNull(Popup());
        Scene.Frames(1);
        Assert.Null(Popup());

        // A later start: consent is known, no popup until the player asks for it.
        Scene.Relaunch();
        scene = Scene.Launch();
        // Consent was kept, so a relaunch shows no popup on its own.
        Assert.Equal(0, PopupsShown(scene));
        scene.adsManager.ShowGDPRPopup();
        Scene.Frames(0.3f);
        Assert.NotNull(Popup());
    });

    [Fact]
    public void GdprRejectDeniesCloseRejectsWithUnknownAndPrivacyGetsAScheme() => Scene.Run(() =>
    {
        FB.LoggedEvents.Clear();
        MainScene scene = Scene.Launch();
        IPromise<bool> answer = AdsCenter.Instance.ShowGDPRPopUp();
        Popup().RejectButton.onClick.Invoke();
        Assert.False(Result(answer));
        Assert.Equal(GDPREvents.CONSENT_TYPE.DENIED, AdsCenter.Instance.GetGDPRConsent());
        Scene.Frames(1.5f);

        scene.gdprPopup.GetComponent<GDPRPopup>().PrivacyURL = "games.example/privacy";
        scene.adsManager.ShowGDPRPopup();
        Scene.Until(() => Popup() != null);
        answer = AdsCenter.Instance.ShowGDPRPopUp();
        Popup().PrivacyButton.onClick.Invoke();
        Assert.Equal("http://games.example/privacy", Application.OpenedURLs.Last());
        Exception error = null;
        answer.Catch(e => { error = e; });
        Popup().CloseButton.onClick.Invoke();
        Assert.NotNull(error);
        Assert.True(Logged("GDPR popup", "DENIED") && Logged("GDPR popup", "UNKNOWN"));
    });

    /// <summary>
    /// The end-game display follows a per-game list whose position survives a relaunch. A call made
    /// before the start window resolves false and is not counted. Game 1 is the rate popup, whose
    /// promise is still pending at 1.4 seconds and true by 1.6.
    /// </summary>
    [Fact]
    public void EndGameDisplayWaitsTheFirstSecondsThenFollowsTheListAndKeepsTheCount() => Scene.Run(() =>
    {
        FB.LoggedEvents.Clear();
        AdsManager ads = Scene.Launch().adsManager;
        Assert.False(Result(ads.ShowEndGameDisplay()));
        After(10);
        Assert.False(Result(ads.ShowEndGameDisplay())); // game 0: None (the early call was not counted)

        Scene.Relaunch();
        ads = Scene.Launch().adsManager;
        After(10);
        IPromise<bool> rate = ads.ShowEndGameDisplay(); // game 1: the rate popup, the count was kept
        Scene.Frames(1.4f);
        Assert.Null(Result(rate));
        Scene.Frames(0.2f);
        Assert.True(Result(rate));

        // Game 2 is Interstitial, games 3 and 4 are past the list: AdsCenter shows the third one.
        int shown = GalriTraUtils.THIS.interstitialsShown;
        Assert.Equal(new bool?[] { false, false, true }, new[] { ads.ShowEndGameDisplay(), ads.ShowEndGameDisplay(), ads.ShowEndGameDisplay() }.Select(Result));
        Assert.Equal(shown + 1, GalriTraUtils.THIS.interstitialsShown);
        Assert.True(Logged("interstitial shown", "END_GAMES") && Logged("interstitial print", "EndGame"));
        Assert.Equal(1, FB.LoggedEvents.Count(e => e.Name == "interstitial shown"));
    });

    [Fact]
    public void AdsCenterPacingMinDelayMaxDelayAndGamesBetween() => Scene.Run(() =>
    {
        Scene.Launch();
        int shown = GalriTraUtils.THIS.interstitialsShown;
        var results = new List<bool?>();
        Action game = () => results.Add(Result(AdsCenter.Instance.DisplayEndGameInterstitial()));
        After(10);
        game(); game(); game(); // the third game since the last one
        game(); game(); game(); // games enough, but within the min delay
        Scene.Frames(10.1f);
        game();                 // past the min delay
        Scene.Frames(30.1f);
        game();                 // the first game since, past the max delay
        // Traced: calls 1 and 2 have too few games and call 3 shows. Calls 4 to 6 have the games
        // but fall within the min delay. After 10.1 seconds call 7 shows. After 30.1 more seconds
        // call 8 shows with only one game since, because the max delay has passed. That makes
        // three shows.
        Assert.Equal(new bool?[] { false, false, true, false, false, false, true, true }, results);
        Assert.Equal(shown + 3, GalriTraUtils.THIS.interstitialsShown);
    });

    /// <summary>
    /// Before the start window a death interstitial resolves false; after it, one is shown and
    /// counted.
    /// </summary>
    [Fact]
    public void InterstitialOnDeathShowsAfterTheFirstSeconds() => Scene.Run(() =>
    {
        FB.LoggedEvents.Clear();
        AdsManager ads = Scene.Launch().adsManager;
        int shown = GalriTraUtils.THIS.interstitialsShown;
        Assert.False(Result(ads.ShowInterstitial()));
        After(10);
        Assert.True(Result(ads.ShowInterstitial()));
        Assert.Equal(shown + 1, GalriTraUtils.THIS.interstitialsShown);
        Assert.True(Logged("interstitial print", "Death") && Logged("interstitial shown"));
    });

    /// <summary>
    /// Once a video is loaded, StartRewarded resolves true and logs exactly one show. After
    /// acVideoLoadFailed it resolves false.
    /// </summary>
    [Fact]
    public void RewardedAdRewardsWhenAVideoIsLoadedAndFailsWhenNone() => Scene.Run(() =>
    {
        FB.LoggedEvents.Clear();
        AdsManager ads = Scene.Launch().adsManager;
        Popup().AcceptButton.onClick.Invoke(); // consent: the provider asks for videos
        Assert.True(Result(ads.StartRewarded()));
        Assert.True(Logged("rewarded print", "Skip") && Logged("rewarded shown"));
        Assert.Equal(1, FB.LoggedEvents.Count(e => e.Name == "rewarded shown"));
        GalriTraUtils.THIS.acVideoLoadFailed();
        Assert.False(Result(ads.StartRewarded()));

        // With a loading screen, the ad waits for a video to load, then rewards.
        AdsCenter.SetLoadingScreen(new GameObject("Loading"), ads.transform);
        // With a loading screen set, the rewarded display waits. Calling acVideoLoaded 0.3 seconds
        // later lets it resolve with a token.
        IPromise<ActionToken> reward = AdsCenter.Instance.DisplayRewarded("shop");
        Scene.Frames(0.3f);
        GalriTraUtils.THIS.acVideoLoaded();
        Assert.NotNull(Scene.Wait(reward));
    }, online: true);

    [Fact]
    public void MoPubProviderLoadsItsAdUnitsAndAnInactivePlatformRejectsLoadsAndShowsNoBanner() => Scene.Run(() =>
    {
        Scene.Launch();
        MoPubProvider provider = UnityEngine.Object.FindObjectOfType<MoPubProvider>();
        // The private fields are reached by name. If one is renamed, GetField returns null and the
        // test fails with a NullReferenceException instead of an assertion.
        Assert.True((bool)typeof(MoPubProvider).GetField("adUnitsInitialized", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(provider));
        Assert.False(Scene.Wait(provider.LoadInterstitial())); // no fill here
        // With the chosen platform cleared, both loads reject with InactivePlatformException, and
        // the banner call must still return without throwing.
        typeof(MoPubProvider).GetField("_choosenMoPubPlateform", BindingFlags.NonPublic | BindingFlags.Instance).SetValue(provider, null);
        Assert.IsType<InactivePlatformException>(Assert.ThrowsAny<Exception>(() => Scene.Wait(provider.LoadInterstitial())));
        Assert.IsType<InactivePlatformException>(Assert.ThrowsAny<Exception>(() => Scene.Wait(provider.LoadRewarded())));
        provider.DisplayBanner();
    });

    [Fact]
    public void RewardedLoaderSignalsReadyOnEachLoadAndNotReadyWhenAVideoStarts() => Scene.Run(() =>
    {
        MainScene scene = Scene.Launch();
        var signals = new List<string>();
        GameObject button = new GameObject("WatchAdButton");
        // AddComponent on an inactive object defers the loader's enable. The events are assigned
        // first, so activating the button gives exactly one ready signal.
        button.SetActive(false);
        button.transform.SetParent(scene.canvas.transform);
        RewardedLoaderBehaviour loader = button.AddComponent<RewardedLoaderBehaviour>();
        loader.RewardedReady = new UnityEvent();
        loader.RewardedReady.AddListener(() => signals.Add("ready"));
        loader.RewardedNotReady = new UnityEvent();
        loader.RewardedNotReady.AddListener(() => signals.Add("not ready"));
        button.SetActive(true);
        Assert.Equal(new[] { "ready" }, signals);
        scene.adsManager.StartRewarded();
        Assert.Equal(new[] { "ready", "not ready", "ready" }, signals);
    });

    /// <summary>
    /// Without UnityPurchasing.Paid the purchase fails: the buttons stay interactable, no no-ads
    /// flag is set, and the buttons still exist after a relaunch.
    /// </summary>
    [Fact]
    public void NoAdsPurchaseUnpaidFailsGivesTheButtonsBackAndSavesNothing() => Scene.Run(() =>
    {
        AdsManager ads = Scene.Launch().adsManager;
        Scene.Tap("NoAds");
        Assert.All(ads.noAdsButtons, b => Assert.True(b.GetComponent<Button>().interactable));
        Assert.False(ads.hasNoAds);
        Scene.Relaunch();
        ads = Scene.Launch().adsManager;
        Assert.False(ads.hasNoAds);
        Assert.All(ads.noAdsButtons, b => Assert.True(b != null));
    });

    [Fact]
    public void NoAdsPurchasePaidStopsInterstitialsForGood() => Scene.Run(() =>
    {
        FB.LoggedEvents.Clear();
        // Paid is static, so finally resets it for tests that expect unpaid purchases.
        UnityPurchasing.Paid = true;
        try
        {
            AdsManager ads = Scene.Launch().adsManager;
            GameObject[] buttons = ads.noAdsButtons;
            Scene.Tap("NoAds");
            Assert.All(buttons, b => Assert.False(b.GetComponent<Button>().interactable));
            Scene.Frames(0.1f);
            Assert.True(ads.hasNoAds);
            // Destroyed Unity objects compare equal to null, so this checks the buttons were
            // destroyed within 0.1 seconds.
            Assert.All(buttons, b => Assert.True(b == null));
            Assert.True(Logged("buy", AdsManager.noAdsBundle));
            Assert.True(Result(ads.RestorePurchases()));

            int shown = GalriTraUtils.THIS.interstitialsShown;
            After(10);
            // With no-ads, both interstitial paths resolve false even after the start window, and
            // the counter does not move.
            Assert.False(Result(ads.ShowInterstitial()));
            Assert.False(Result(ads.ShowEndGameDisplay()));
            Assert.Equal(shown, GalriTraUtils.THIS.interstitialsShown);

            Scene.Relaunch();
            ads = Scene.Launch().adsManager;
            Assert.True(ads.hasNoAds);
            Assert.All(ads.noAdsButtons, b => Assert.True(b == null));
        }
        finally
        {
            UnityPurchasing.Paid = false;
        }
    });

    [Fact]
    public void RatePopupShowsAtMultiplesAboveTheStepOrWhenForced() => Scene.Run(() =>
    {
        FB.LoggedEvents.Clear();
        MainScene scene = Scene.Launch();
        AdsManager ads = scene.adsManager;
        var rated = new List<int>();
        foreach (int level in new[] { 5, 10, 15, 20, 25, 30, 7 })
        {
            scene.gameManager.levelManager.currentLevel = level;
            // Each foreach pass has its own level variable, so each callback records its own
            // level. Only level 7 forces the popup.
            ads.ShowRatePopup(ok => { if (ok) rated.Add(level); }, level == 7);
        }
        Scene.Frames(1.4f);
        Assert.Empty(rated);
        Scene.Frames(0.2f);
        // No callback has run at 1.4 seconds and all have run by 1.6. Of the unforced levels only
        // 20 and 30 show, plus the forced 7. Sorting removes any dependence on completion order.
        Assert.Equal(new[] { 7, 20, 30 }, rated.OrderBy(l => l));
        Assert.Equal(3, FB.LoggedEvents.Count(e => e.Name == "rate popup" && (string)e.Parameters["name"] == "show"));
    });

    /// <summary>
    /// The Then callback sets result only if the promise has already resolved when it is attached.
    /// Null therefore means still pending, or rejected, at the moment of reading.
    /// </summary>
    private static bool? Result(IPromise<bool> promise)
    {
        bool? result = null;
        promise.Then(b => { result = b; });
        return result;
    }

    /// <summary>
    /// Matches the event name and, when param is given, requires a "name" parameter equal to it.
    /// TryGetValue keeps events without that parameter from throwing.
    /// </summary>
    private static bool Logged(string name, string param = null) =>
        FB.LoggedEvents.Any(e => e.Name == name && (param == null || e.Parameters.TryGetValue("name", out object v) && (string)v == param));

    /// <summary>
    /// Instantiated objects get "(Clone)" appended to their name, so this finds the live popup and
    /// gives null when there is none.
    /// </summary>
    private static GDPRPopup Popup() => GameObject.Find("GDPRPopup(Clone)")?.GetComponent<GDPRPopup>();

    private static int PopupsShown(MainScene scene) => Enumerable.Range(0, scene.canvas.transform.childCount)
        .Count(i => scene.canvas.transform.GetChild(i).gameObject.activeInHierarchy && scene.canvas.transform.GetChild(i).GetComponent<GDPRPopup>() != null);

    /// <summary>
    /// Runs frames until real time since start passes the given seconds. The tests pass 10 to get
    /// beyond the window in which ads are refused.
    /// </summary>
    private static void After(float seconds) => Scene.Until(() => Time.realtimeSinceStartup > seconds);
}
