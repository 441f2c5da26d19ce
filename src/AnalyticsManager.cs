/*
 * Forwards a few game events to analytics: rate popup shows and skin selections go to
 * AnalyticsCenter as named events, and the no-ads purchase goes to GameEvents.Bought. The other
 * Send methods have empty bodies.
 */
using AlreNor.Services.ExternalServices.Analytics;
using AlreNor.Services.MetaGame.Shop;
using UnityEngine;

public class AnalyticsManager : MonoBehaviour {
    public void SendStart() {
    }

    public void SendRespawn(float score) {
    }

    public void SendEnd(bool withSkip = false) {
    }

    public void ShowRatePopup() {
        AnalyticsCenter.SendEvent("rate popup:show");
    }

    public void BuyNoAds() {
        GameEvents.Bought(AdsManager.noAdsBundle);
    }

    public void SendUnlock(ShopProduct p) {
    }

    public void SendSelect(ShopProduct p) {
        AnalyticsCenter.SendEvent("select skin:" + p.ProductId);
    }

    private bool checkSendLevel() {
        int level = GameManager.Instance.levelManager.currentLevel;
        // True for every level up to 200, then only for multiples of 50; for example, 250 passes
        // and 260 does not.
        return level <= 200 || level % 50 == 0;
    }
}
