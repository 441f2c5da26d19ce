/*
 * Runs ads as a scene-persistent singleton that implements IAdsProvider. It uses the MoPub Android
 * SDK for banners, interstitial and rewarded loading, and GDPR consent, while MrDuaUtils.THIS
 * shows interstitials and rewarded videos. Init picks a phone or tablet ad-unit config, then a
 * coroutine waits for the SDK before loading plugins for those units. Loads are deduplicated
 * through stored promises that SDK or MrDuaUtils callbacks resolve and clear. A rewarded display
 * returns a promise resolved on close with a GUID reward token, or null when no reward arrived.
 * Handlers are hooked in OnEnable, unhooked in OnDisable, and report state through
 * EventListenerCenter notifications.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using AlreNor.Services.DevTools.EventListener;
using IMO;
using AlreNor.Services.ExternalServices.Analytics;
using AlreNor.Tools;
using RSG;
using UnityEngine;

namespace AlreNor.Services.ExternalServices.Ads
{
    public class MoPubProvider : MonoBehaviour, IAdsProvider
    {
        /// <summary>
        /// Set by the first instance to run Awake; any later instance destroys its own GameObject.
        /// </summary>
        internal static MoPubProvider Instance;

        /// <summary>
        /// Per-device ad-unit configs set in the inspector; SelectPlateform reads only androidPhone
        /// and androidTablet.
        /// </summary>
        [SerializeField] private MoPubPlateformIds iPhone;
        [SerializeField] private MoPubPlateformIds iPad;
        [SerializeField] private MoPubPlateformIds androidPhone;
        [SerializeField] private MoPubPlateformIds androidTablet;

        /// <summary>
        /// In-flight interstitial load; while non-null, LoadInterstitial hands back this same
        /// promise instead of sending another request.
        /// </summary>
        private Promise<bool> _loadingInterstitialPromise;

        /// <summary>
        /// In-flight rewarded load, shared by repeated LoadRewarded calls until HandleVideoLoaded
        /// or HandleVideoLoadFailed clears it.
        /// </summary>
        private Promise<bool> _loadingRewardedPromise;

        /// <summary>
        /// Null when SelectPlateform found no active config; banner and load methods check it
        /// before touching the SDK.
        /// </summary>
        private MoPubPlateformIds _choosenMoPubPlateform;

        #region Properties

        #region statics

        /// <summary>
        /// When true, the interstitial-dismissed and rewarded-closed handlers call DisplayBanner
        /// and then reset it to false.
        /// </summary>
        private bool wasShowingBanner = false;

        #endregion

        private bool adUnitsInitialized = false;

        //INTERSTITIALS
        private bool isInterstitialReady;

        /// <summary>
        /// Resolved with true by onInterstitialDismissedEvent, but only while still pending.
        /// </summary>
        private Promise<bool> interPromise;

        private bool loadingInterstitial;

        public bool IsInterstitialReady => true;

        private bool showingBanner;

        //VIDEOS
        private Promise<string> rewardedPromise;

        /// <summary>
        /// Reward token: DisplayRewarded sets it to null, and a reward callback sets a fresh GUID;
        /// rewardedPromise is resolved with it, so null means the user earned nothing.
        /// </summary>
        private string videoRewarded;

        private bool loadingRewarded;

        /// <summary>
        /// Set true by a successful rewarded load; set false by failure, reward, show or close.
        /// </summary>
        private bool rewardedReady;

        public bool IsRewardedReady => rewardedReady;

        #endregion

        #region Initialization

        public bool IsSDKInitialized()
        {
            return true;
        }

        /// <summary>
        /// The config is chosen from the device type alone; the coroutine starts only when an
        /// active config was found, and each call starts a new one.
        /// </summary>
        public void Init(string appleId, string androidId)
        {
            SelectPlateform();
            if (_choosenMoPubPlateform != null)
                StartCoroutine(InitCoroutine());
        }

        /// <summary>
        /// Polls every 0.2 s of real time, so a paused Time.timeScale does not stall it, until the
        /// SDK reports initialized, then registers plugins for every configured unit id.
        /// </summary>
        private IEnumerator InitCoroutine()
        {
            while (!MoPubAndroid.IsSdkInitialized) yield return new WaitForSecondsRealtime(0.2f);
            MoPubAndroid.LoadRewardedVideoPluginsForAdUnits(_choosenMoPubPlateform.rewardedIds);
            MoPubAndroid.LoadInterstitialPluginsForAdUnits(_choosenMoPubPlateform.interstitialIds);
            MoPubAndroid.LoadBannerPluginsForAdUnits(_choosenMoPubPlateform.bannerIds);

            adUnitsInitialized = true;
        }

        /// <summary>
        /// Destroy is deferred to the end of the frame, so a duplicate still gets OnEnable and
        /// OnDisable in matching pairs.
        /// </summary>
        private void Awake()
        {
            if (Instance == null)
            {
                Instance = this;
                DontDestroyOnLoad(gameObject);
            }
            else if (Instance != this)
            {
                Destroy(gameObject);
            }
        }

        private void SelectPlateform()
        {
            // TABLET selects androidTablet; every other device type selects androidPhone.
            _choosenMoPubPlateform = DeviceDetector.GetDeviceType() == DeviceDetector.DEVICE_TYPE.TABLET
                ? androidTablet
                : androidPhone;

            // An inactive config is treated as none, so later DisplayBanner, LoadInterstitial and
            // LoadRewarded calls bail out.
            if (_choosenMoPubPlateform != null && !_choosenMoPubPlateform.isActive) _choosenMoPubPlateform = null;
        }

        #endregion


        #region Events init

        /// <summary>
        /// Each += here has a matching -= in OnDisable; without that, re-enabling would subscribe
        /// twice and every callback would run twice. MrDuaUtils.THIS must exist before this
        /// component enables.
        /// </summary>
        private void OnEnable()
        {
            //Banner
            MoPubManager.OnAdLoadedEvent += onAdLoadedEvent;
            MoPubManager.OnAdFailedEvent += onAdFailedEvent;
            MoPubManager.OnAdClickedEvent += onAdClickedEvent;
            MoPubManager.OnAdExpandedEvent += onAdExpandedEvent;
            MoPubManager.OnAdCollapsedEvent += onAdCollapsedEvent;

            //Interstitial
            MoPubManager.OnInterstitialLoadedEvent += onInterstitialLoadedEvent;
            MoPubManager.OnInterstitialFailedEvent += onInterstitialFailedEvent;
            MoPubManager.OnInterstitialShownEvent += onInterstitialShownEvent;
            MoPubManager.OnInterstitialClickedEvent += onInterstitialClickedEvent;
            MoPubManager.OnInterstitialDismissedEvent += onInterstitialDismissedEvent;
            MoPubManager.OnInterstitialExpiredEvent += onInterstitialExpiredEvent;

            //Consent
            MoPubManager.OnConsentDialogFailedEvent += GDPRConstentFailed;
            MoPubManager.OnConsentDialogLoadedEvent += GDPRConstentLoaded;
            MoPubManager.OnConsentDialogShownEvent += GDPRConstentShown;
            MoPubManager.OnConsentStatusChangedEvent += GDPRConstentStatusChanged;

            MrDuaUtils.THIS.acVideoClosed += HandleVideoClose;
            MrDuaUtils.THIS.acVideoLoaded += HandleVideoLoaded;
            MrDuaUtils.THIS.acVideoLoadFailed += HandleVideoLoadFailed;
            MrDuaUtils.THIS.acVideoRewarded += HandleVideoRewarded;
        }

        private void OnDisable()
        {
            //Banner
            MoPubManager.OnAdLoadedEvent -= onAdLoadedEvent;
            MoPubManager.OnAdFailedEvent -= onAdFailedEvent;
            MoPubManager.OnAdClickedEvent -= onAdClickedEvent;
            MoPubManager.OnAdExpandedEvent -= onAdExpandedEvent;
            MoPubManager.OnAdCollapsedEvent -= onAdCollapsedEvent;

            //Interstitial
            MoPubManager.OnInterstitialLoadedEvent -= onInterstitialLoadedEvent;
            MoPubManager.OnInterstitialFailedEvent -= onInterstitialFailedEvent;
            MoPubManager.OnInterstitialShownEvent -= onInterstitialShownEvent;
            MoPubManager.OnInterstitialClickedEvent -= onInterstitialClickedEvent;
            MoPubManager.OnInterstitialDismissedEvent -= onInterstitialDismissedEvent;
            MoPubManager.OnInterstitialExpiredEvent -= onInterstitialExpiredEvent;

            //Consent
            MoPubManager.OnConsentDialogFailedEvent -= GDPRConstentFailed;
            MoPubManager.OnConsentDialogLoadedEvent -= GDPRConstentLoaded;
            MoPubManager.OnConsentDialogShownEvent -= GDPRConstentShown;
            MoPubManager.OnConsentStatusChangedEvent -= GDPRConstentStatusChanged;

            IMO.MrDuaUtils.THIS.acVideoClosed -= HandleVideoClose;
            IMO.MrDuaUtils.THIS.acVideoLoaded -= HandleVideoLoaded;
            IMO.MrDuaUtils.THIS.acVideoLoadFailed -= HandleVideoLoadFailed;
            IMO.MrDuaUtils.THIS.acVideoRewarded -= HandleVideoRewarded;
        }

        #endregion

        #region interstitial async callback

        /// <summary>
        /// The returned promise is already resolved with true, so callers do not wait for the
        /// interstitial to finish.
        /// </summary>
        public IPromise<bool> DisplayInterstitial()
        {
            MrDuaUtils.THIS.ShowAdsInterstitial();
            return Promise<bool>.Resolved(true);
        }

        /// <summary>
        /// Each call replaces rewardedPromise, leaving any earlier pending promise unresolved by
        /// this class. HandleVideoClose later resolves the new one with videoRewarded. The
        /// Rewarded_Started notification makes listeners such as RewardedLoaderBehaviour switch to
        /// not-ready.
        /// </summary>
        public IPromise<string> DisplayRewarded()
        {
            rewardedPromise = new Promise<string>();
            videoRewarded = null;
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Rewarded_Started, true);
            MrDuaUtils.THIS.CallShowVideoReward(1);
            Debug.LogError("IMO-" + rewardedPromise.Name);
            return rewardedPromise;
        }

        #endregion

        #region Banner

        /// <summary>
        /// No-op if a banner is already up or no config is active; the first banner id is always
        /// used.
        /// </summary>
        public void DisplayBanner()
        {
            if (showingBanner || _choosenMoPubPlateform == null)
                return;

            MoPubAndroid.CreateBanner(_choosenMoPubPlateform.bannerIds[0], _choosenMoPubPlateform.bannerPosition);
            showingBanner = true;
        }

        /// <summary>
        /// Hiding first clears showingBanner, which lets DisplayBanner create a fresh banner.
        /// </summary>
        public void RefreshAds()
        {
            HideBanner();
            DisplayBanner();
        }

        /// <summary>
        /// Hides and destroys the banner, then clears showingBanner so a later DisplayBanner can
        /// create it again.
        /// </summary>
        public void HideBanner()
        {
            if (!showingBanner)
                return;

            MoPubAndroid.ShowBanner(_choosenMoPubPlateform.bannerIds[0], false);
            MoPubAndroid.DestroyBanner(_choosenMoPubPlateform.bannerIds[0]);
            showingBanner = false;
        }

        #endregion

        #region Banner callback handlers

        void onAdLoadedEvent(string adUnitId, float height)
        {
            Debug.Log("onAdLoadedEvent. height: " + height);
        }

        void onAdFailedEvent(string errorMsg, string adUnitId)
        {
            Debug.Log("onAdFailedEvent: " + errorMsg);
        }

        void onAdClickedEvent(string adUnitId)
        {
            Debug.Log("onAdClickedEvent: " + adUnitId);
        }

        void onAdExpandedEvent(string adUnitId)
        {
            Debug.Log("onAdExpandedEvent: " + adUnitId);
        }

        void onAdCollapsedEvent(string adUnitId)
        {
            Debug.Log("onAdCollapsedEvent: " + adUnitId);
        }


        #endregion

        #region Interstitial

        private void onInterstitialLoadedEvent(string adUnitId)
        {
            Debug.Log("onInterstitialLoadedEvent: " + adUnitId);
            isInterstitialReady = false;
            loadingInterstitial = false;
            // The resolved promise stays stored, so later LoadInterstitial calls return it without
            // a new request until the shown or dismissed handler clears it.
            _loadingInterstitialPromise.Resolve(true);
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Interstitial_Loaded, true);
        }

        private void onInterstitialFailedEvent(string errorMsg, string adUnitId)
        {
            Debug.Log("onInterstitialFailedEvent: " + errorMsg);
            isInterstitialReady = false;
            loadingInterstitial = false;
            AnalyticsCenter.InterstitialAdsRequestFailed(null);
            // Resolving with false and clearing the field lets the next LoadInterstitial send a
            // fresh request.
            _loadingInterstitialPromise.Resolve(false);
            _loadingInterstitialPromise = null;
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Interstitial_LoadFailed, true);
        }

        private void onInterstitialShownEvent(string adUnitId)
        {
            Debug.Log("onInterstitialShownEvent: " + adUnitId);
            isInterstitialReady = false;
            _loadingInterstitialPromise = null;
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Interstitial_Started, true);
        }

        private void onInterstitialClickedEvent(string adUnitId)
        {
            Debug.Log("onInterstitialClickedEvent: " + adUnitId);
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Interstitial_Clicked, true);
        }

        /// <summary>
        /// After a dismissal the field is cleared before LoadInterstitial, so that call actually
        /// requests the next interstitial instead of returning the old promise.
        /// </summary>
        void onInterstitialDismissedEvent(string adUnitId)
        {
            isInterstitialReady = false;
            _loadingInterstitialPromise = null;
            LoadInterstitial();
            if (interPromise != null && interPromise.CurState == PromiseState.Pending)
                interPromise.Resolve(true);
            if (!wasShowingBanner) return;
            DisplayBanner();
            wasShowingBanner = false;
        }

        private void onInterstitialExpiredEvent(string adUnitId)
        {
            Debug.Log("onInterstitialExpiredEvent: " + adUnitId);
            isInterstitialReady = false;
        }

        /// <summary>
        /// Rejects with InactivePlatformException when no active config exists; otherwise it
        /// returns the in-flight promise or sends a request on the first unit id.
        /// </summary>
        public IPromise<bool> LoadInterstitial()
        {
            if (_choosenMoPubPlateform == null || !_choosenMoPubPlateform.isActive) return Promise<bool>.Rejected(new InactivePlatformException());
            if (_loadingInterstitialPromise != null)
                return _loadingInterstitialPromise;

            MoPubAndroid.RequestInterstitialAd(_choosenMoPubPlateform.interstitialIds[0]);
            loadingInterstitial = true;
            _loadingInterstitialPromise = new Promise<bool>();
            return _loadingInterstitialPromise;
        }

        #endregion

        #region Rewarded video

        void onRewardedVideoLoadedEvent(string adUnitId)
        {
            _loadingRewardedPromise = null;
            loadingRewarded = false;
            rewardedReady = true;
        }

        void onRewardedVideoFailedEvent(string errorMsg, string adUnitId)
        {
            Debug.Log("onRewardedVideoFailedEvent: " + errorMsg);
            _loadingRewardedPromise.Resolve(false);
            _loadingRewardedPromise = null;


            loadingRewarded = false;
            rewardedReady = false;
        }

        void onRewardedVideoExpiredEvent(string adUnitId)
        {
            rewardedReady = false;
            _loadingRewardedPromise.Resolve(false);
            _loadingRewardedPromise = null;
            Debug.Log("onRewardedVideoExpiredEvent: " + adUnitId);
        }

        void onRewardedVideoShownEvent(string adUnitId)
        {
            Debug.Log("onRewardedVideoShownEvent: " + adUnitId);
            rewardedReady = false;
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Rewarded_Started, true);
        }

        void onRewardedVideoClickedEvent(string adUnitId)
        {
            Debug.Log("onRewardedVideoClickedEvent: " + adUnitId);
            rewardedReady = false;
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Rewarded_Clicked, true);
        }

        void onRewardedVideoFailedToPlayEvent(string errorMsg, string adUnitId)
        {
            Debug.Log("onRewardedVideoFailedToPlayEvent: " + errorMsg);
            rewardedReady = false;
            AnalyticsCenter.SendEvent("fail rewarded:" + errorMsg);
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Rewarded_Error, true);
        }

        /// <summary>
        /// A fresh GUID per reward gives the close handler a non-null token to resolve
        /// rewardedPromise with.
        /// </summary>
        void onRewardedVideoReceivedRewardEvent(string adUnitId, string label, float amount)
        {
            Debug.Log("onRewardedVideoReceivedRewardEvent: " + adUnitId + " -> " + label + " -> " + amount);
            videoRewarded = Guid.NewGuid().ToString();
            rewardedReady = false;
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Rewarded_Reward, true);
        }

        /// <summary>
        /// Resolves the display promise with the reward token, then requests the next rewarded
        /// video and restores a banner that was hidden for the ad.
        /// </summary>
        void onRewardedVideoClosedEvent(string adUnitId)
        {
            Debug.Log("onRewardedVideoClosedEvent: " + adUnitId);
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Rewarded_Closed, true);
            rewardedPromise.Resolve(videoRewarded);
            rewardedReady = false;
            LoadRewarded();
            if (!wasShowingBanner) return;
            DisplayBanner();
            wasShowingBanner = false;
        }

        void onRewardedVideoLeavingApplicationEvent(string adUnitId)
        {
            Debug.Log("onRewardedVideoLeavingApplicationEvent: " + adUnitId);
            rewardedPromise.Resolve(null);
        }

        /// <summary>
        /// Same deduplication as LoadInterstitial; the analytics request event is sent only when a
        /// new SDK request actually goes out.
        /// </summary>
        public IPromise<bool> LoadRewarded()
        {
            if (_choosenMoPubPlateform == null || !_choosenMoPubPlateform.isActive) return Promise<bool>.Rejected(new InactivePlatformException());
            if (_loadingRewardedPromise != null)
                return _loadingRewardedPromise;

            AnalyticsCenter.RewardedRequestAds(null);
            MoPubAndroid.RequestRewardedVideo(_choosenMoPubPlateform.rewardedIds[0]);
            loadingRewarded = true;
            _loadingRewardedPromise = new Promise<bool>();
            return _loadingRewardedPromise;
        }

        #endregion

        #region GDPR

        /// <summary>
        /// Only DENIED revokes consent; ACCEPTED and any other value, such as UNKNOWN, grant it.
        /// </summary>
        public void SetGDPRConsent(GDPREvents.CONSENT_TYPE type)
        {
            switch (type)
            {
                case GDPREvents.CONSENT_TYPE.ACCEPTED:
                    MoPubAndroid.PartnerApi.GrantConsent();
                    break;
                case GDPREvents.CONSENT_TYPE.DENIED:
                    MoPubAndroid.PartnerApi.RevokeConsent();
                    break;
                default:
                    MoPubAndroid.PartnerApi.GrantConsent();
                    break;
            }
        }

        public GDPREvents.CONSENT_TYPE GetGDPRConsent()
        {
            return GetGDPRConsent(MoPubAndroid.CurrentConsentStatus);
        }

        /// <summary>
        /// Consented maps to ACCEPTED and Denied maps to DENIED; every other SDK status maps to
        /// UNKNOWN.
        /// </summary>
        private static GDPREvents.CONSENT_TYPE GetGDPRConsent(MoPubBase.Consent.Status status)
        {
            switch (status)
            {
                case MoPubBase.Consent.Status.Consented:
                    return GDPREvents.CONSENT_TYPE.ACCEPTED;
                case MoPubBase.Consent.Status.Denied:
                    return GDPREvents.CONSENT_TYPE.DENIED;
                default:
                    return GDPREvents.CONSENT_TYPE.UNKNOWN;
            }
        }

        /// <summary>
        /// A pending promise is returned as is. Otherwise the consent dialog is loaded;
        /// GDPRConstentLoaded shows it, a status change resolves the promise, and a failure rejects
        /// it.
        /// </summary>
        public IPromise<bool> ShowGDPRPopUp(bool force = false)
        {
            if (_gdprPromise != null && _gdprPromise.CurState == PromiseState.Pending)
                return _gdprPromise;
            _gdprPromise = new Promise<bool>();
            MoPubAndroid.LoadConsentDialog();
            return _gdprPromise;
        }

        private Promise<bool> _gdprPromise;

        /// <summary>
        /// Ads are still preloaded after the consent dialog fails.
        /// </summary>
        private void GDPRConstentFailed(string error)
        {
            _gdprPromise.Reject(new Exception(error));
            LoadInterstitial();
            LoadRewarded();
        }

        private void GDPRConstentLoaded()
        {
            MoPubAndroid.ShowConsentDialog();
        }

        /// <summary>
        /// The GDPR promise resolves true only when the new status is Consented; ads are then
        /// reloaded under the new consent state.
        /// </summary>
        private void GDPRConstentStatusChanged(MoPubBase.Consent.Status oldStatus,
            MoPubBase.Consent.Status newStatus, bool canCollect)
        {
            if (!IsSDKInitialized())
                return;
            if (_gdprPromise != null && _gdprPromise.CurState == PromiseState.Pending)
                _gdprPromise.Resolve(newStatus == MoPubBase.Consent.Status.Consented);
            LoadInterstitial();
            LoadRewarded();
        }

        private void GDPRConstentShown()
        {
        }

        /// <summary>
        /// A null GDPR applicability (not yet known) counts as applicable, so the result then
        /// depends only on ShouldShowConsentDialog.
        /// </summary>
        public bool CanShowPopUp()
        {
            return (MoPubAndroid.IsGdprApplicable ?? true) &&
                   MoPubAndroid.ShouldShowConsentDialog;
        }

        #endregion

        #region iMO functions

        /// <summary>
        /// Handles the video loaded.
        /// </summary>
        public void HandleVideoLoaded()
        {
            // The pending load promise resolves with true and is then cleared, so the next
            // LoadRewarded sends a new request; the Rewarded_Loaded notification lets listeners
            // mark the ad as ready.
            if (_loadingRewardedPromise != null && _loadingRewardedPromise.CurState == PromiseState.Pending)
                _loadingRewardedPromise.Resolve(true);
            _loadingRewardedPromise = null;
            loadingRewarded = false;
            rewardedReady = true;
            EventListenerCenter.Default.SetValueAndForceNotify(AdsCenter.Notif_Rewarded_Loaded, true);
        }

        /// <summary>
        /// Handles the video load failure.
        /// </summary>
        public void HandleVideoLoadFailed()
        {
            Debug.LogError("IMO-HandleVideoLoadFailed------------");
            // A pending load promise resolves with false; clearing it lets the next LoadRewarded
            // request again.
            if (_loadingRewardedPromise != null && _loadingRewardedPromise.CurState == PromiseState.Pending)
                _loadingRewardedPromise.Resolve(false);
            _loadingRewardedPromise = null;
            loadingRewarded = false;
            rewardedReady = false;
        }

        /// <summary>
        /// Handles the video rewarded.
        /// </summary>
        public void HandleVideoRewarded()
        {
            // Marks the current view as rewarded; HandleVideoClose passes this token to the
            // promise returned by DisplayRewarded.
            videoRewarded = Guid.NewGuid().ToString();
            rewardedReady = false;
        }

        /// <summary>
        /// Handles the video close.
        /// </summary>
        public void HandleVideoClose()
        {
            // The pending check makes repeated close callbacks harmless; videoRewarded is still
            // null here if no reward callback came first.
            if (rewardedPromise != null && rewardedPromise.CurState == PromiseState.Pending)
                rewardedPromise.Resolve(videoRewarded);
            rewardedReady = false;
        }

        #endregion
    }
}
