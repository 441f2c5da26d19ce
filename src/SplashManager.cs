/*
 * Holds the splash screen until the shop and achievements are ready or a timeout passes. Start
 * initialises the SDK services, then both managers whether or not that succeeds. Update waits at
 * least minDelay seconds, then polls readiness, fills the shop once both are ready, and leaves.
 */
using UnityEngine;
using TMPro;
using AlreNor;
using AlreNor.Services.DevTools;
using AlreNor.Tools;
using AlreNor.Tools.Extensions;
using AlreNor.Services.MetaGame.Shop;
using AlreNor.Services.MetaGame.Achievements.Model;
using AlreNor.Services.MetaGame.Achievements;

public class SplashManager : MonoBehaviour {
    public float minDelay = 1;
    public float maxDelay = 5;

    public GameObject mainMenu;

    bool shopReady = false;
    bool achievementsReady = false;
    float delay;

    // Use this for initialization
    void Start () {
        delay = 0;

        SDK.InitServices()
            .ThenInMainThread(ok => {
                GameManager.Instance.shopManager.Init();
                GameManager.Instance.achievementManager.Init();
            }).CatchInMainThread(err => {
                GameManager.Instance.shopManager.Init();
                GameManager.Instance.achievementManager.Init();
                Debug.LogError(err);
            });


    }
	
	// Update is called once per frame
	void Update () {
        delay += Time.deltaTime;
        if (delay < minDelay)
        {
            return;
        }
        // After maxDelay the splash leaves without calling FillShop, so the shop cells are not
        // created on that path.
        if (delay >= maxDelay)
        {
            leaveSplash();
            return;
        }

        // These flags latch, so a manager that was ready once is not checked again.
        if (!shopReady && GameManager.Instance.shopManager.IsReady())
        {
            shopReady = true;
        }
        if(!achievementsReady && GameManager.Instance.achievementManager.isReady())
        {
            achievementsReady = true;
        }

        if(shopReady && achievementsReady)
        {
            GameManager.Instance.shopManager.FillShop();
            leaveSplash();
        }
	}

    private void leaveSplash()
    {
        mainMenu.SetActive(true);
        GameManager.Instance.patcher.StartPatching();
        // Destroying the splash stops further Update calls, so leaveSplash runs once.
        Destroy(gameObject);
    }
}
