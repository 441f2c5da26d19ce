/*
 * Runs interstitial ads, the no-ads purchase and the rate popup for the game. Start sets up
 * AdsCenter, reads the persisted no-ads flag, and then does one of two things: it initializes IAP
 * and listens for purchase notifications, or it turns no-ads on at once. ShowEndGameDisplay and
 * ShowInterstitial return promises that resolve false right away when no-ads is owned or the app
 * has not been running long enough. buyNoAds initializes IAP on demand and, on a completed
 * purchase, calls ActivateNoAds. ActivateNoAds persists the flag, sets hasNoAds and destroys the
 * no-ads buttons. StartRewarded does not check hasNoAds.
 */
using Com.LuisPedroFonseca.ProCamera2D;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.DevTools.EventListener;
using AlreNor.Services.ExternalServices.Ads;
using AlreNor.Services.ExternalServices.Analytics;
using AlreNor.Services.ExternalServices.IAP;
using AlreNor.Services.MetaGame.Rating;
using AlreNor.Tools.Extensions;
using RSG;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Purchasing;
using UnityEngine.UI;

public class AdsManager : MonoBehaviour {
    public bool hasNoAds { get; private set; }
    /// <summary>
    /// Cache key for the persisted no-ads purchase; Start reads it and ActivateNoAds writes true to
    /// it.
    /// </summary>
    private static string noAdsKey = "DidBuyNoAds";
    public static string noAdsBundle = "com.spider.jumpstick.no.ads";
    /// <summary>
    /// Cache key for the count of finished games, which ShowEndGameDisplay uses as an index into
    /// displays.
    /// </summary>
    private static string numberOfGamesFinishedKey = "nubmerOfGamesFinishedKey";
    public static string noAdsPrice = "$2.99";
    public bool adOnFirstGame;

    public GameObject[] noAdsButtons;

    [Header("GDPR")]
    public GDPRPopup gdprPopup;

    [Header("Display according to games played")]
    public DisplayType[] displays;
    /// <summary>
    /// Besides going to AdsCenter.Init, this value also blocks interstitials until this many
    /// seconds of real time have passed since app start, not since the last ad.
    /// </summary>
    public int minDelayBetweenInterstials = 10;
    public int maxDelayBetweenInterstials = 30;
    public int nbGamesBetweenInterstitials = 3;

    [Header("Rate Popup")]
    public string rateTitle = "Like Stickman Sling?";
    public string rateMessage = "Please take a second to rate the app on the store!";
    /// <summary>
    /// Unforced rate popups only show on levels above this value that are multiples of it. With 10,
    /// levels 20 and 30 qualify, but levels 10 and 15 do not.
    /// </summary>
    public int nbOfGamesToShowRate = 10;

    private void Awake()
    {
        GameObject singletons = new GameObject("Singletons");
        singletons.AddComponent<GalriTraUtils>();
        Instantiate(singletons).name = "Singletons";
        Debug.LogError("devuser-----AdsManager-----Awake");
    }

    // Use this for initialization
    void Start() {
        // init ads
        AdsCenter.SetCustomGDPR(gdprPopup, gdprPopup.transform.parent);
        AdsCenter.Init(minDelayBetweenInterstials, maxDelayBetweenInterstials, nbGamesBetweenInterstitials, adOnFirstGame);
        AdsCenter.Instance.ShowGDPRPopUp(false);
        // init no Ads
        hasNoAds = DataCache.GetValue(noAdsKey, false);
        // init rate popup
        RatingPopUp.Init(0);
        // if it doesn't have no ads, init iap and if it's a valid product, has no ads
        if (!hasNoAds) {
            // init IAP and register to this event to have the no ads update
            InitInAp();
            // The subscription lasts until this GameObject is destroyed; purchases reported by
            // IAPManager arrive in OnProductPurchased.
            EventListenerCenter.Default.SubscribeUntilDestroy<Product>(IAPManager.ProductPurchasedNotification, gameObject, OnProductPurchased);
            
        }
        else {
            // When no-ads is already owned, IAP is not initialized here; buyNoAds returns false
            // early in that state anyway.
            ActivateNoAds();
            Debug.LogError("devuser-----AdsManager-----Start");
        }
    }

    private void OnProductPurchased(Product product) {
        // Only the no-ads product turns off ads; any other product id is ignored.
        if (product.definition.id == noAdsBundle) {
            ActivateNoAds();
        }
    }

    /// <summary>
    /// Registers just the non-consumable no-ads product; buyNoAds chains on the returned promise
    /// when IAP was not ready yet.
    /// </summary>
    private IPromise<ConfigurationBuilder> InitInAp() {
        List<IAPProduct> listPro = new List<IAPProduct>();
        listPro.Add(new IAPProduct(noAdsBundle, ProductType.NonConsumable));
        return IAPManager.Init(listPro);
    }

    /// <summary>
    /// Shows a display according to the number of times it's been shown
    /// </summary>
    /// <returns></returns>
    public IPromise<bool> ShowEndGameDisplay() {
        if (hasNoAds || Time.realtimeSinceStartup < minDelayBetweenInterstials) {
            return Promise<bool>.Resolved(false);
        }
        // The counter is read before it is incremented, so the first finished game uses
        // displays[0]. For example, a stored 2 selects displays[2] and saves 3.
        JSONNode value = DataCache.GetValue(numberOfGamesFinishedKey, 0);
        DisplayType type = GetDisplayType((int)value);
        // increase number of games played
        DataCache.CacheValue(numberOfGamesFinishedKey, (int)value + 1);
        // display interstitial
        var prm = new Promise<bool>();
        // Errors from the ad call resolve false instead of rejecting, so callers of
        // ShowEndGameDisplay only ever get true or false.
        Action a = () => {
            AdsCenter.Instance.DisplayEndGameInterstitial().ThenInMainThread(shown => {
                prm.Resolve(shown);
                if (shown) {
                    AnalyticsCenter.PrintAds(AdsCenter.ADS_TYPE.Interstitial, "EndGame");
                }
            }).Catch(err => {
                prm.Resolve(false);
            });
        };
        // None returns a separate resolved promise, while the counter has already been
        // incremented. PopupNoAds, Interstitial and any other value all show an interstitial.
        switch (type) {
            case DisplayType.None:
                return Promise<bool>.Resolved(false);
            case DisplayType.PopupRate:
                // force skips the level check. The callback resolves prm with true 1.5 seconds
                // after the popup resolves, or with false if it fails.
                ShowRatePopup(shown => prm.Resolve(shown), true);
                break;
            case DisplayType.PopupNoAds:
                a();
                break;
            default:
                a();
                break;
        }
        return prm;
    }

    public IPromise<bool> ShowInterstitial() {
        Debug.LogError("ZALDATO-AdsManager-ShowInterstitial");
        // Unlike the end-game path, this also requires AdsCenter to be initialized and an
        // interstitial to be ready, and an ad failure rejects the promise instead of resolving
        // false.
        if (hasNoAds || !AdsCenter.IsInitialized || !AdsCenter.Instance.IsInterstitialReady || Time.realtimeSinceStartup < minDelayBetweenInterstials) {
            return Promise<bool>.Resolved(false);
        }
        var prm = new Promise<bool>();
        AdsCenter.Instance.DisplayInterstitial().ThenInMainThread(shown => {
            prm.Resolve(shown);
            if (shown) {
                AnalyticsCenter.PrintAds(AdsCenter.ADS_TYPE.Interstitial, "Death");
            }
        }).CatchInMainThread(err => {
            prm.Reject(err);
        });
        return prm;
    }

    public void ShowRatePopup(Action<bool> a = null, bool force = false) {
        var id = GameManager.Instance.levelManager.currentLevel;
        // The unforced check reads the current level. With nbOfGamesToShowRate 10, level 30 passes
        // and level 25 returns early.
        if (!force && (id <= nbOfGamesToShowRate || id % nbOfGamesToShowRate != 0)) {
            return;
        }
        RatingPopUp.ShowRatePopUp(rateTitle, rateMessage).ThenInMainThread(state => {
            GameManager.Instance.analyticsManager.ShowRatePopup();
            // The callback gets true after a 1.5 second delay whatever state the popup reports.
            Sequence.Create().AddDelay(1.5f).AddAction(() => { if (a != null) a(true); }).Run();
        }).Catch(err => { if (a != null) a(false); });

    }

    /// <summary>
    /// Start rewarded ads, if the return value is false, call failed
    /// </summary>
    /// <returns></returns>
    public IPromise<bool> StartRewarded() {
        var prm = new Promise<bool>();
        // reward
        AdsCenter.Instance.DisplayRewarded().ThenInMainThread(b => {
            // The reward counts as earned whenever DisplayRewarded yields a non-null value.
            prm.Resolve(b != null);
            if (b != null) {
                AnalyticsCenter.PrintAds(AdsCenter.ADS_TYPE.Rewarded, "Skip");
            }
        }).Catch(err => {
            prm.Reject(err);
        });

        return prm;
    }

    /// <summary>
    /// Discards the promise so the restore can be called wherever a void method is needed.
    /// </summary>
    public void RestorePurchasesNoPromise() {
        RestorePurchases();
    }

    public IPromise<bool> RestorePurchases() {
        return IAPManager.Instance.RestorePurchases();
    }

    public IPromise<bool> buyNoAds() {
        if (hasNoAds) {
            return Promise<bool>.Resolved(false);
        }
        var prm = new Promise<bool>();
        var init = new Action(() => {
            // Only a Complete result turns on no-ads, resolves true and reports the purchase to
            // analytics.
            IAPManager.Instance.BuyProductID(noAdsBundle).ThenInMainThread(result => {
                if (result == PurchaseProcessingResult.Complete) {
                    ActivateNoAds();
                    prm.Resolve(true);
                    GameManager.Instance.analyticsManager.BuyNoAds();
                }
            }).Catch(e => {
                prm.Reject(e);
            });
        });
        // IAP is initialized on demand when its instance is missing or not ready, and the purchase
        // runs afterwards; a failed initialization rejects the returned promise.
        if (IAPManager.Instance == null || !IAPManager.Instance.IsInitialized()) {
            InitInAp().ThenInMainThread(c => {
                init();
            }).CatchInMainThread(e => {
                prm.Reject(e);
            });
        }
        else {
            init();
        }
        return prm;
    }


    /// <summary>
    /// Locks every live no-ads button while the purchase runs. The buttons are unlocked again on a
    /// false result or an error; on success ActivateNoAds destroys them.
    /// </summary>
    public void buyNoAdsNoPromise() {
        var btns = new List<Button>();
        foreach (var b in noAdsButtons) {
            if (b == null || b.IsDestroyed()) continue;
            btns.Add(b.GetComponent<Button>());
        }
        foreach (var b in btns) {
            b.interactable = false;
        }
        buyNoAds().ThenInMainThread(bought => {
            if (!bought) {
                foreach (var b in btns) {
                    b.interactable = true;
                }
            }
        }).CatchInMainThread(err => {
            foreach (var b in btns) {
                b.interactable = true;
            }
        });
    }

    /// <summary>
    /// Deactivate all ads
    /// </summary>
    private void ActivateNoAds() {
        // Persisting the flag makes the next Start take the already-owned branch.
        DataCache.CacheValue(noAdsKey, true);
        hasNoAds = true;
        for (int i = 0; i < noAdsButtons.Length; i++) {
            if (noAdsButtons[i] != null && !noAdsButtons[i].IsDestroyed()) {
                Destroy(noAdsButtons[i]);
            }
        }
    }

    /// <summary>
    /// Gets the display type to show at the nb Games played
    /// </summary>
    /// <param name="nbGames"></param>
    /// <returns></returns>
    private DisplayType GetDisplayType(int nbGames) {
        // Out-of-range counts fall back to an interstitial. With three entries in displays, game 5
        // gets an Interstitial.
        if (nbGames < 0 || nbGames >= displays.Length) {
            return DisplayType.Interstitial;
        }
        return displays[nbGames];
    }

    /// <summary>
    /// Passes true, where Start passes false, to the same AdsCenter call.
    /// </summary>
    public void ShowGDPRPopup() {
        AdsCenter.Instance.ShowGDPRPopUp(true);
    }
}
