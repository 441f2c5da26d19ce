/*
 * Contract for an ads service. It covers initialisation with per-platform ids, loading and showing
 * interstitial and rewarded ads through promises, a banner, and reading or setting GDPR consent
 * with an optional pop-up.
 */
using AlreNor.Services.ExternalServices.Analytics;
using RSG;

namespace AlreNor.Services.ExternalServices.Ads
{
    public interface IAdsProvider
    {
        void Init(string appleId, string androidId);
        bool IsSDKInitialized();
        bool IsInterstitialReady { get; }
        bool IsRewardedReady { get; }
        IPromise<bool> LoadInterstitial();
        IPromise<bool> DisplayInterstitial();
        IPromise<bool> LoadRewarded();
        IPromise<string> DisplayRewarded();
        void DisplayBanner();
        void HideBanner();
        bool CanShowPopUp();
        IPromise<bool> ShowGDPRPopUp(bool force = false);
        void SetGDPRConsent(GDPREvents.CONSENT_TYPE type);
        GDPREvents.CONSENT_TYPE GetGDPRConsent();
    }
}
