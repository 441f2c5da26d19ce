// Stand-in for the IMO ad utility (IMO.MrDuaUtils, also known as GalriTraUtils; not available here).
using System;
using UnityEngine;

namespace IMO
{
    public class MrDuaUtils : MonoBehaviour
    {
        public static MrDuaUtils THIS;

        public Action acVideoClosed, acVideoLoaded, acVideoLoadFailed, acVideoRewarded;
        public int _videoType;
        public int interstitialsShown;

        protected void Awake()
        {
            if (THIS == null) THIS = this;
        }

        protected void Start()
        {
            acVideoLoaded?.Invoke();
        }

        public void ShowAdsInterstitial()
        {
            interstitialsShown++;
            Debug.Log("[Ads] interstitial shown (" + interstitialsShown + ")");
        }

        public void CallShowVideoReward(int videoType)
        {
            _videoType = videoType;
            Debug.Log("[Ads] rewarded video shown, type " + videoType);
            acVideoRewarded?.Invoke();
            acVideoClosed?.Invoke();
            acVideoLoaded?.Invoke();
        }
    }
}

public class GalriTraUtils : IMO.MrDuaUtils
{
    public static new GalriTraUtils THIS => IMO.MrDuaUtils.THIS as GalriTraUtils;
}
