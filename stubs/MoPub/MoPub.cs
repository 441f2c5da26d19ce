// Stand-in for the MoPub Unity SDK (MoPubBase, MoPubAndroid, MoPubManager; not available here): no network, no fills.
using System;
using System.Collections;
using UnityEngine;

public class MoPubBase
{
    public enum BannerType { Size320x50 }

    public enum AdPosition { TopLeft, TopCenter, TopRight, Centered, BottomLeft, BottomCenter, BottomRight }

    public static class Consent
    {
        public enum Status { Unknown, Denied, Consented }
    }
}

public class MoPubAndroid : MoPubBase
{
    private const string ConsentKey = "MoPubStandIn.Consent";

    /// <summary>
    /// Fixed true here, unlike MoPub, where it is false until initialization finishes.
    /// </summary>
    public static bool IsSdkInitialized => true;
    /// <summary>
    /// Fixed true here, whereas MoPub gives null while it is not yet known.
    /// </summary>
    public static bool? IsGdprApplicable => true;
    public static bool ShouldShowConsentDialog => CurrentConsentStatus == Consent.Status.Unknown;

    // Kept in PlayerPrefs, as the device keeps the user's answer between launches.
    public static Consent.Status CurrentConsentStatus =>
        Enum.TryParse(PlayerPrefs.GetString(ConsentKey, ""), out Consent.Status s)
            ? s : Consent.Status.Unknown;

    public static void LoadRewardedVideoPluginsForAdUnits(string[] rewardedVideoAdUnitIds) => Log("load rewarded plugins", rewardedVideoAdUnitIds);
    public static void LoadInterstitialPluginsForAdUnits(string[] interstitialAdUnitIds) => Log("load interstitial plugins", interstitialAdUnitIds);
    public static void LoadBannerPluginsForAdUnits(string[] bannerAdUnitIds) => Log("load banner plugins", bannerAdUnitIds);
    /// <summary>
    /// This call and the banner and rewarded-video calls below only log: unlike MoPub, no banner
    /// appears and no loaded or failed event follows.
    /// </summary>
    public static void CreateBanner(string adUnitId, AdPosition position) => Log("create banner at " + position, adUnitId);
    public static void ShowBanner(string adUnitId, bool shouldShow) => Log("show banner " + shouldShow, adUnitId);
    public static void DestroyBanner(string adUnitId) => Log("destroy banner", adUnitId);
    public static void RequestRewardedVideo(string adUnitId) => Log("request rewarded video", adUnitId);

    // No network: the request fails with no fill, on a later frame as the native SDK answers.
    public static void RequestInterstitialAd(string adUnitId)
    {
        Log("request interstitial", adUnitId);
        MoPubManager.Later(() => MoPubManager.RaiseInterstitialFailed("No fill", adUnitId));
    }

    /// <summary>
    /// Raises the loaded event at once, with no dialog fetched, whereas MoPub fetches the dialog
    /// and raises the event when it arrives; showing it here changes no consent either.
    /// </summary>
    public static void LoadConsentDialog() => MoPubManager.RaiseConsentDialogLoaded();
    public static void ShowConsentDialog() => MoPubManager.RaiseConsentDialogShown();

    private static void Log(string what, params string[] ids) => Debug.Log("[MoPub] " + what + ": " + string.Join(",", ids ?? new string[0]));

    private static void SetConsent(Consent.Status status)
    {
        var old = CurrentConsentStatus;
        PlayerPrefs.SetString(ConsentKey, status.ToString());
        PlayerPrefs.Save();
        MoPubManager.RaiseConsentStatusChanged(old, status, status == Consent.Status.Consented);
    }

    public static class PartnerApi
    {
        public static void GrantConsent() => SetConsent(Consent.Status.Consented);
        public static void RevokeConsent() => SetConsent(Consent.Status.Denied);
    }
}

#pragma warning disable 67 // events the stand-in never raises (no network, no fills)
public class MoPubManager : MonoBehaviour
{
    public static event Action<string, float> OnAdLoadedEvent;
    public static event Action<string, string> OnAdFailedEvent;
    public static event Action<string> OnAdClickedEvent;
    public static event Action<string> OnAdExpandedEvent;
    public static event Action<string> OnAdCollapsedEvent;
    public static event Action<string> OnInterstitialLoadedEvent;
    public static event Action<string, string> OnInterstitialFailedEvent;
    public static event Action<string> OnInterstitialShownEvent;
    public static event Action<string> OnInterstitialClickedEvent;
    public static event Action<string> OnInterstitialDismissedEvent;
    public static event Action<string> OnInterstitialExpiredEvent;
    public static event Action<string> OnConsentDialogFailedEvent;
    public static event Action OnConsentDialogLoadedEvent;
    public static event Action OnConsentDialogShownEvent;
    public static event Action<MoPubBase.Consent.Status, MoPubBase.Consent.Status, bool> OnConsentStatusChangedEvent;

    internal static void RaiseInterstitialFailed(string errorMsg, string adUnitId) => OnInterstitialFailedEvent?.Invoke(errorMsg, adUnitId);
    internal static void RaiseConsentDialogLoaded() => OnConsentDialogLoadedEvent?.Invoke();
    internal static void RaiseConsentDialogShown() => OnConsentDialogShownEvent?.Invoke();
    internal static void RaiseConsentStatusChanged(MoPubBase.Consent.Status oldStatus, MoPubBase.Consent.Status newStatus, bool canCollect) =>
        OnConsentStatusChangedEvent?.Invoke(oldStatus, newStatus, canCollect);

    // Runs the callback on the next frame from a MoPubManager object, the SDK's callback receiver in the scene.
    internal static void Later(Action callback)
    {
        var receiver = new GameObject("MoPubManager").AddComponent<MoPubManager>();
        receiver.StartCoroutine(NextFrame(receiver.gameObject, callback));
    }

    private static IEnumerator NextFrame(GameObject receiver, Action callback)
    {
        yield return null;
        Destroy(receiver);
        callback();
    }
}
#pragma warning restore 67
