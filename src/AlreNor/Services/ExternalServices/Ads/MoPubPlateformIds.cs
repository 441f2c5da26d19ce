/*
 * Serializable per-platform ad settings: an active flag, banner type and position, and arrays of
 * rewarded, interstitial and banner unit ids. Each id array defaults to a one-element array.
 */
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.ExternalServices.Analytics;
using AlreNor.Tools;
using AlreNor.Tools.Extensions;
using AlreNor.Tools.Unity;
using RSG;
using System;
using UnityEngine;

namespace AlreNor.Services.ExternalServices.Ads
{
    [System.Serializable]
    class MoPubPlateformIds
    {
        [SerializeField] internal bool isActive;
        [SerializeField] internal MoPubBase.BannerType bannerType;
        [SerializeField] internal MoPubBase.AdPosition bannerPosition;
        [SerializeField] internal string[] rewardedIds = { "REWARDED_ID" };
        [SerializeField] internal string[] interstitialIds = { "INTER_ID" };
        [SerializeField] internal string[] bannerIds = { "BANNER_ID" };
    }
}
