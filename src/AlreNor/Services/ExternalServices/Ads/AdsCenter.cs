/*
 * Singleton front end over an ad provider that loads and shows interstitial, rewarded and banner
 * ads and drives the consent popup. Init builds the one instance. The instance takes the
 * provider's singleton, initialises it and starts the consent flow. Every display and consent call
 * first waits, through a polling coroutine, until the provider's SDK reports ready. Interstitial
 * pacing combines a minimum and maximum delay in unscaled time with a games-played counter kept in
 * DataCache, and MarkVideoAdsShown resets both after any shown ad. Display calls can put up an
 * optional loading screen while an ad loads, bounded by TimeOutSecond, and resolve promises that
 * say whether an ad was shown.
 */
using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.ExternalServices.Analytics;
using AlreNor.Services.GamingCloud;
using AlreNor.Services.Security;
using AlreNor.Tools;
using AlreNor.Tools.Class;
using AlreNor.Tools.Extensions;
using AlreNor.Tools.Unity;
using RSG;
using System;
using System.Collections;
using UnityEngine;

namespace AlreNor.Services.ExternalServices.Ads
{
    public class AdsCenter
    {
        public enum ADS_TYPE
        {
            Banner,
            Interstitial,
            Rewarded
        }

        public enum AdsLocation
        {
            END_GAMES,
            STAGE,
            INFINITE,
            SHOP,
            SKIN
        }

        public static string Notif_Rewarded_Started     = "Notif_Rewarded_Started";
        public static string Notif_Rewarded_Loaded      = "Notif_Rewarded_Loaded";
        public static string Notif_Rewarded_LoadFailed  = "Notif_Rewarded_LoadFailed";
        public static string Notif_Rewarded_Clicked     = "Notif_Rewarded_Clicked";
        public static string Notif_Rewarded_Error       = "Notif_Rewarded_Error";
        public static string Notif_Rewarded_Reward      = "Notif_Rewarded_Reward";
        public static string Notif_Rewarded_Closed      = "Notif_Rewarded_Closed";
        public static string Notif_Rewarded_LeavingApp  = "Notif_Rewarded_LeavingApp";

        public static string Notif_Interstitial_Started     = "Notif_Interstitial_Started";
        public static string Notif_Interstitial_LoadFailed  = "Notif_Interstitial_LoadFailed";
        public static string Notif_Interstitial_Loaded      = "Notif_Interstitial_Loaded";
        public static string Notif_Interstitial_Clicked     = "Notif_Interstitial_Clicked";
        public static string Notif_Interstitial_Closed      = "Notif_Interstitial_Closed";

        public static AdsCenter Instance { get; private set; }

        public static bool IsInitialized { get { return (Instance != null); } }

        /// <summary>
        /// Delay handed to the timeout sequence in DisplayInterstitial and DisplayRewarded; when it
        /// fires first, the pending display promise is rejected with a TimeoutException.
        /// </summary>
        public static int TimeOutSecond = 10;

        float _minDelayBetweenInterstitial;
        float _maxDelayBetweenInterstitial;
        int   _nbGamesBetweenInterstitial;
        /// <summary>
        /// Key under which the games-since-last-ad count is written on every change, so the
        /// constructor can reload it.
        /// </summary>
        private const string NbGamesCountKey = "MJNbGamesSinceLastInterstitial";
        int _nbGamesCount;

        /// <summary>
        /// Time.unscaledTime of the last shown ad, or the constructor's start value before any ad;
        /// both delay checks subtract it from the current time.
        /// </summary>
        float _lastTimeInterstitial;

        private static GDPRPopup GDPRPopup;
        private static Transform GDPRCanvas;

        private static GameObject _loadingScreen;
        private static Transform _loadingScreenParent;
        /// <summary>
        /// Instance of _loadingScreen now on screen; while it exists ShowLoadingScreen creates no
        /// second one.
        /// </summary>
        private static GameObject _activeLoadingScreen;

        /// <summary>
        /// Created on the first load of each type and kept; its callback reloads with
        /// exponentialBackOff true, so its own retries do not reset it.
        /// </summary>
        private AlreNor.Tools.Class.ExponentialBackOff _interLoadBackOff = null;
        private AlreNor.Tools.Class.ExponentialBackOff _rewardedLoadBackOff = null;

        IAdsProvider _provider = null;
        /// <summary>
        /// Set once the init wait succeeds, after which WaitUntilIntialized resolves at once
        /// without starting a coroutine.
        /// </summary>
        bool _isProviderInitialized = false;

        /// <summary>
        /// Latest consent flow; reused while pending so overlapping ShowGDPRPopUp calls share one
        /// popup.
        /// </summary>
        RSG.Promise<bool> _gdprPromise;

        AdsCenter(float minDelayBetweenInterstitial, float maxDelayBetweenInterstitial, int nbGamesBetweenInterstitial, bool enableFirstAds = false, string appleId = null, string androidId = null)
        {
            _minDelayBetweenInterstitial = minDelayBetweenInterstitial;
            _maxDelayBetweenInterstitial = maxDelayBetweenInterstitial;
            // With enableFirstAds the last-ad time lies a full max delay in the past, so the
            // max-delay check passes as soon as any time has elapsed; e.g. max 30 at time 0.5
            // gives 30.5 > 30. Otherwise a time-based ad waits until unscaled time exceeds the max
            // delay.
            _lastTimeInterstitial        = (enableFirstAds == false ? 0 : -maxDelayBetweenInterstitial);
            _nbGamesBetweenInterstitial  = nbGamesBetweenInterstitial;

            _nbGamesCount = DataCache.GetValue(NbGamesCountKey, 0);

            // The provider is read only here; if it is null, ShouldPlayInterstitial returns false,
            // loads throw ProviderNotSetupException and every call that waits for initialisation
            // rejects.
            _provider = MoPubProvider.Instance;

            if (_provider != null)
            {
                _provider.Init(appleId, androidId);
                // Starts the consent flow at once, but its work runs only after the provider
                // reports initialised.
                ShowGDPRPopUp();
            }
            else
                Debug.LogError("DON'T FORGET TO DEFINE A GAME OBJECT WITH THE MoPubProvider COMPONENT");
        }

        /// <summary>
        /// Creates the singleton once; later calls return with no effect, even with different
        /// settings, which can then be changed only through the setters.
        /// </summary>
        public static void Init(float minDelayBetweenInterstitial = 0, float maxDelayBetweenInterstitial = 30, int nbGamesBetweenInterstitial = 3, bool enableFirstAds = false, string appleId = null, string androidId = null)
        {
            if (Instance != null)
                return;

            Instance = new AdsCenter(minDelayBetweenInterstitial, maxDelayBetweenInterstitial, nbGamesBetweenInterstitial, enableFirstAds, appleId, androidId);
        }

        /// <summary>
        /// Read only when the consent flow runs after initialisation; both must be set for the
        /// custom popup to be used, otherwise the provider's own popup is shown.
        /// </summary>
        public static void SetCustomGDPR(GDPRPopup popUp, Transform canvasPopUp)
        {
            GDPRPopup = popUp;
            GDPRCanvas = canvasPopUp;
        }

        /// <summary>
        /// A prefab here changes display behaviour: with one, display calls wait up to
        /// TimeOutSecond for a load; without one, they start a load and resolve false at once.
        /// </summary>
        public static void SetLoadingScreen(GameObject loadingScreen, Transform parentCanvas)
        {
            _loadingScreen = loadingScreen;
            _loadingScreenParent = parentCanvas;
        }

        /// <summary>
        /// Returns the new instance, or null when one is already active or no prefab is set.
        /// </summary>
        public GameObject ShowLoadingScreen()
        {
            if (_activeLoadingScreen != null)
            {
                return null;
            }

            if (_loadingScreen != null)
            {
                _activeLoadingScreen = UnityEngine.Object.Instantiate(_loadingScreen, _loadingScreenParent);
                _activeLoadingScreen.SetActive(true);
            }

            return _activeLoadingScreen;
        }

        public void DestroyLoadingScreen()
        {
            if (_activeLoadingScreen != null)
            {
                UnityEngine.Object.Destroy(_activeLoadingScreen);
            }
        }

        #region Analytics
        public void MarkVideoAdsShown(ADS_TYPE type, AdsLocation location)
        {
            MarkVideoAdsShown(type, location.ToString());
        }

        /// <summary>
        /// Called after any shown interstitial or rewarded ad: reports it, resets the games counter
        /// and restarts both delay timers from now.
        /// </summary>
        public void MarkVideoAdsShown(ADS_TYPE type, string location = null)
        {
            AnalyticsCenter.AdsShown(type, location);

            SetNbGamesCount(0);
            _lastTimeInterstitial = Time.unscaledTime;
        }

        #endregion

        #region InterstitialAds
        public bool IsInterstitialReady { get { return (_provider != null && _provider.IsInterstitialReady); } }

        public void SetMinDelayBetweenInterstitial(float newDelay) { this._minDelayBetweenInterstitial = newDelay; }
        public void SetMaxDelayBetweenInterstitial(float newDelay) { this._maxDelayBetweenInterstitial = newDelay; }
        public void SetNbOfGamesBetweenInterstitial(int count) { this._nbGamesBetweenInterstitial = count; }

        /// <summary>
        /// The minimum delay vetoes first; otherwise true when the max delay has passed or the
        /// games count reaches its threshold. A no-fill event is logged when an ad is due but none
        /// is loaded, and the result stays true.
        /// </summary>
        public bool ShouldPlayInterstitial()
        {
            if (_provider == null)
                return false;

            if (IsInMinTimerBetweenInterstitial())
                return false;

            // E.g. min 0, max 30, threshold 3, last ad at 100 s, now 120 s, count 2: 20 is not
            // below 0 and not above 30, but 2 + 1 >= 3, so true.
            bool shouldPlay = IsInMaxTimerBetweenInterstitial() || IsInNbGamesBetweenInterstitial();
            if (shouldPlay && !IsInterstitialReady)
                AnalyticsCenter.NoFillInterstitialAds();

            return shouldPlay;
        }

        public IPromise<bool> DisplayEndGameInterstitial()
        {
            // The decision comes before the count is bumped. Starting from 0 with threshold 3,
            // games one and two give false and game three gives true; the counter goes back to 0
            // only if the ad is actually shown.
            bool displayInterstitial = ShouldPlayInterstitial();
            SetNbGamesCount(_nbGamesCount + 1);

            if (displayInterstitial)
                return DisplayInterstitial(AdsLocation.END_GAMES);

            return Promise<bool>.Resolved(false);
        }

        public IPromise<bool> LoadInterstitial()
        {
            return LoadInterstitial(false);
        }

        /// <summary>
        /// A public call resets the backoff; only the backoff's own retry passes true. Each load
        /// result is reported to the backoff as success or failure.
        /// </summary>
        private IPromise<bool> LoadInterstitial(bool exponentialBackOff)
        {
            if (_provider == null)
                throw new ProviderNotSetupException();

            if (_interLoadBackOff == null)
                _interLoadBackOff = new AlreNor.Tools.Class.ExponentialBackOff(() => { LoadInterstitial(true); }, 1f, 1.5f, 5);
            else if (!exponentialBackOff)
                _interLoadBackOff.Reset();

            return _provider.LoadInterstitial().Then(loaded =>
            {
                if (loaded)
                {
                    if (_interLoadBackOff != null)
                        _interLoadBackOff.Succeded();
                }
                else
                {
                    if (_interLoadBackOff != null)
                        _interLoadBackOff.Failed();
                }

                return loaded;
            });
        }

        public IPromise<bool> DisplayInterstitial(AdsLocation location)
        {
            return DisplayInterstitial(location.ToString());
        }

        /// <summary>
        /// Loading screen up, then wait for init, then show at once if an ad is loaded. If not, and
        /// there is no loading-screen prefab, start a load and resolve false. With a prefab, race a
        /// load against the timeout: whichever finishes first settles result, and the CurState
        /// checks stop the other from settling it again. A timeout rejection skips the final
        /// marking step and reaches the caller.
        /// </summary>
        public IPromise<bool> DisplayInterstitial(string location = null)
        {
            ShowLoadingScreen();

            return WaitUntilIntialized().Then(() =>
            {
                if (_provider.IsInterstitialReady)
                {
                    DestroyLoadingScreen();

                    AnalyticsCenter.SendInterstitialPrint(location);
                    return _provider.DisplayInterstitial();
                }

                if (_loadingScreen == null)
                {
                    LoadInterstitial();
                    return Promise<bool>.Resolved(false);
                }

                Promise<bool> result = new Promise<bool>();
                Sequence timeoutSequence = Sequence.Create().AddDelay(TimeOutSecond).AddAction(() =>
                {
                    if (result.CurState == PromiseState.Pending)
                    {
                        AnalyticsCenter.NoFillInterstitialAds();
                        result.Reject(new System.TimeoutException());
                        DestroyLoadingScreen();
                    }
                });

                // Uses the public overload, which resets the interstitial backoff.
                LoadInterstitial().Then((loaded) =>
                {
                    // The load has finished, so the timeout must not reject result afterwards.
                    timeoutSequence.StopNow();

                    DestroyLoadingScreen();

                    if (loaded)
                    {
                        if (result.CurState == PromiseState.Pending)
                        {
                            AnalyticsCenter.SendInterstitialPrint(location);
                            return _provider.DisplayInterstitial().Then(shown =>
                            {
                                if (result.CurState == PromiseState.Pending)
                                    result.Resolve(shown);
                                return shown;
                            });
                        }
                    }
                    // Reached when the load failed or the timeout already settled result; the
                    // inner chain's false is discarded, and only result reaches the caller.
                    if (result.CurState == PromiseState.Pending)
                        result.Resolve(false);
                    return Promise<bool>.Resolved(false);
                });

                timeoutSequence.Run();
                return result;
            }).Then(shown => {
                if (shown)
                {
                    MarkVideoAdsShown(ADS_TYPE.Interstitial, location);
                }
                return shown;
            });
        }

        /// <summary>
        /// Polls every 0.1 s while a provider exists and its SDK is not initialised, then waits one
        /// more 0.1 s. With no provider it rejects after that single wait; otherwise it caches
        /// success in _isProviderInitialized and resolves.
        /// </summary>
        IEnumerator WaitUntilInitializedCoroutine(Promise prm)
        {
            while (_provider != null && !_provider.IsSDKInitialized())
            {
                yield return new UnityEngine.WaitForSeconds(0.1f);
            }

            yield return new UnityEngine.WaitForSeconds(0.1f);

            _isProviderInitialized = (_provider != null);

            if (_isProviderInitialized)
                prm.Resolve();
            else
                prm.Reject(new Exception("No Provider Defined."));
        }

        /// <summary>
        /// Until the first success, each call starts its own polling coroutine through
        /// MainThreadExecutor, so concurrent callers poll independently.
        /// </summary>
        private IPromise WaitUntilIntialized()
        {
            if (_isProviderInitialized)
                return Promise.Resolved();

            Promise promise = new Promise();

            MainThreadExecutor.ExecuteCoroutine(WaitUntilInitializedCoroutine(promise));
            return promise;
        }

        #endregion

        #region Rewarded

        public bool IsRewardedReady { get { return (_provider != null && _provider.IsRewardedReady); } }

        /// <summary>
        /// Same backoff scheme as LoadInterstitial, but with the flag public: callers passing true
        /// skip the reset.
        /// </summary>
        public IPromise<bool> LoadRewarded(bool exponentialBackOff = false)
        {
            if (_provider == null)
                throw new ProviderNotSetupException();

            if (_rewardedLoadBackOff == null)
                _rewardedLoadBackOff = new AlreNor.Tools.Class.ExponentialBackOff(() => { LoadRewarded(true); }, 1f, 1.5f, 5);
            else if (!exponentialBackOff)
                _rewardedLoadBackOff.Reset();

            return _provider.LoadRewarded().Then(loaded =>
            {
                if (loaded)
                {
                    if (_rewardedLoadBackOff != null)
                        _rewardedLoadBackOff.Succeded();
                }
                else
                {
                    if (_rewardedLoadBackOff != null)
                        _rewardedLoadBackOff.Failed();
                }

                return loaded;
            });
        }

        public IPromise<ActionToken> DisplayRewarded(AdsLocation location)
        {
            return DisplayRewarded(location.ToString());
        }

        /// <summary>
        /// Same flow as DisplayInterstitial, but the result is an ActionToken: null when nothing
        /// was shown or the provider returned an empty token.
        /// </summary>
        public IPromise<ActionToken> DisplayRewarded(string location = null)
		{
            ShowLoadingScreen();

            return WaitUntilIntialized().Then(() =>
            {
                if (_provider.IsRewardedReady)
                {
                    DestroyLoadingScreen();
                    AnalyticsCenter.SendRewardedPrint(location);
                    return _provider.DisplayRewarded().Then(token => 
                    {
                        if (string.IsNullOrEmpty(token))
                        {
                            return null;
                        }

                        // A non-empty provider token yields a new ActionToken, sent as JSON to the
                        // reward endpoint; that request is not awaited, so the token is returned
                        // before the server answers.
                        var newActionToken = new ActionToken(ACTION_ID.DISPLAY_REWARDED.ToString());
                        DataLoader.GetOne<ActionToken>("/signed/ads/reward/video/create", "action_token", newActionToken.ToJSON());
                        return newActionToken;
                    });
                }

                if (_loadingScreen == null)
                {
                    LoadRewarded(false);
                    return Promise<ActionToken>.Resolved(null);
                }

                Promise<ActionToken> result = new Promise<ActionToken>();
                Sequence timeoutSequence = Sequence.Create().AddDelay(TimeOutSecond).AddAction(() =>
                {
                    if (result.CurState == PromiseState.Pending)
                    {
                        AnalyticsCenter.NoFillRewardedAds();
                        result.Reject(new System.TimeoutException());
                        DestroyLoadingScreen();
                    }
                });

                LoadRewarded(false).Then((loaded) =>
                {
                    timeoutSequence.StopNow();

                    DestroyLoadingScreen();

                    if (loaded)
                    {
                        if (result.CurState == PromiseState.Pending)
                        {
                            AnalyticsCenter.SendRewardedPrint(location);
                            return _provider.DisplayRewarded().Then(token =>
                            {
                                if (string.IsNullOrEmpty(token))
                                {
                                    return null;
                                }

                                var newActionToken = new ActionToken(ACTION_ID.DISPLAY_REWARDED.ToString());
                                DataLoader.GetOne<ActionToken>("/signed/ads/reward/video/create", "action_token", newActionToken.ToJSON());
                                return newActionToken;
                            }).Then(token =>
                            {
                                if (result.CurState == PromiseState.Pending)
                                    result.Resolve(token);
                                return token;
                            });
                        }
                    }

                    if (result.CurState == PromiseState.Pending)
                    {
                       result.Resolve(null);
                    }

                    return Promise<ActionToken>.Resolved(null);
                });

                timeoutSequence.Run();
                return result;
            }).Then(shown =>
            {
                // The token is used as a condition, so ActionToken converts to bool; when that
                // gives true, pacing is reset as for interstitials.
                if (shown)
                {
                    MarkVideoAdsShown(ADS_TYPE.Rewarded, location);
			    }
				return shown;
			});
		}

        #endregion

        #region Banner

        /// <summary>
        /// Waits for initialisation, so an early request shows the banner once the SDK is ready;
        /// rejects when there is no provider.
        /// </summary>
        public IPromise DisplayBanner()
        {
            return WaitUntilIntialized().Then(() => 
            {
                _provider.DisplayBanner();
            });
        }

        /// <summary>
        /// Acts at once, without waiting for initialisation, and does nothing without a provider.
        /// </summary>
        public void HideBanner()
        {
            if (_provider == null)
                return;

            _provider.HideBanner();
        }

        #endregion

        #region GDPR

		/// <summary>
		/// Shows consent UI when the provider allows it or force is set. When no popup is needed,
		/// it preloads both ad types and rejects with "No PopUp needed.", so callers get a
		/// rejection on that path too.
		/// </summary>
		public IPromise<bool> ShowGDPRPopUp(bool force = false)
		{
			if (_gdprPromise != null && _gdprPromise.CurState == PromiseState.Pending)
				return _gdprPromise;

			_gdprPromise = WaitUntilIntialized().ThenInMainThread(() =>
			{
				if (_provider.CanShowPopUp() || force)
				{
					if (GDPRPopup == null || GDPRCanvas == null)
					{
						GDPREvents.SendGDPRPopupShowEvent(false);
						return _provider.ShowGDPRPopUp(force);
					}

					GDPREvents.SendGDPRPopupShowEvent(true);
					var popUp = UnityEngine.Object.Instantiate(GDPRPopup, GDPRCanvas);
					popUp.gameObject.SetActive(true);
					// Resolves true on accept and false on reject, and rejects on close.
					return popUp.GetCallBack();
				}

				_provider.LoadRewarded();
				_provider.LoadInterstitial();

				return Promise<bool>.Rejected(new Exception("No PopUp needed."));
			});
			return _gdprPromise;
		}

        /// <summary>
        /// Skips unchanged values, so the status-changed event fires only on a real change.
        /// </summary>
        internal void SetGDPRConsent(GDPREvents.CONSENT_TYPE type)
        {
            WaitUntilIntialized().Then(() =>
            {
                if (GetGDPRConsent() == type)
                    return;
                _provider.SetGDPRConsent(type);
                GDPREvents.SendGDPRStatusChangedEvent(type);
            });
        }

        public GDPREvents.CONSENT_TYPE GetGDPRConsent()
        {
            return _provider.GetGDPRConsent();
        }

		#endregion

        #region Private

        /// <summary>
        /// Every change is written to DataCache so the constructor reloads it.
        /// </summary>
        private void SetNbGamesCount(int nb)
        {
            _nbGamesCount = nb;
            DataCache.CacheValue(NbGamesCountKey, _nbGamesCount, -1, TIME_UNIT.Milliseconds);
        }

        /// <summary>
        /// True once more than the max delay has passed since the last ad; this alone makes an ad
        /// due.
        /// </summary>
        bool IsInMaxTimerBetweenInterstitial()
        {
            return Time.unscaledTime - _lastTimeInterstitial > _maxDelayBetweenInterstitial;
        }

        /// <summary>
        /// True while less than the min delay has passed; with the default min of 0 it is never
        /// true.
        /// </summary>
        bool IsInMinTimerBetweenInterstitial()
        {
            return Time.unscaledTime - _lastTimeInterstitial < _minDelayBetweenInterstitial;
        }

        /// <summary>
        /// The +1 counts the game that is just ending, since DisplayEndGameInterstitial increments
        /// only after deciding.
        /// </summary>
        bool IsInNbGamesBetweenInterstitial()
        {
            return _nbGamesCount + 1 >= _nbGamesBetweenInterstitial;
        }
        #endregion
    }
}
