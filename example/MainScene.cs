/*
 * Builds the game's starting scene in code and returns a MainScene holding the objects a caller
 * needs afterwards. Each root is created inactive by Root, then filled with children from Child
 * and with components. Inspector fields and button listeners are wired by direct assignment. Only
 * the final loop activates the roots, in a fixed order, so component start-up runs after every
 * reference is in place. The canvas UI is built before the managers so they can be given
 * references to it.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using AlreNor.Services.ExternalServices.Ads;
using Com.LuisPedroFonseca.ProCamera2D;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// The game's main scene, built from code as the engine would load it: GameObjects, their
/// components and inspector fields, activated in scene order.
/// </summary>
public class MainScene
{
    /// <summary>
    /// Kept for the caller after Build; Program watches splash while running frames, then reads
    /// canvas and gameManager.
    /// </summary>
    public Camera camera;
    public AdsManager adsManager;
    public GameManager gameManager;
    public GameObject canvas, splash, mainMenu, shopScreen, gdprPopup;
    public SkinPopupManager skinPopup;

    public static MainScene Build()
    {
        MainScene scene = new MainScene();

        // Stays inactive, like every root, until the loop at the end of Build.
        GameObject cameraRoot = Root("Main Camera");
        scene.camera = cameraRoot.AddComponent<Camera>();
        cameraRoot.AddComponent<ProCamera2D>();

        // UI first, deactivated until its turn, so the managers can point at it.
        scene.canvas = Root("Canvas");
        scene.mainMenu = Child("MainMenu", scene.canvas);
        GameObject noAds = Child("NoAds", scene.mainMenu);
        Button noAdsButton = noAds.AddComponent<Button>();
        Button shopButton = Child("ShopButton", scene.mainMenu).AddComponent<Button>();
        Child("LevelNumerText", scene.mainMenu).AddComponent<TextMeshProUGUI>();
        // GetChild(2) is the third child added to mainMenu, LevelNumerText (after NoAds and
        // ShopButton), so the setter shares an object with the text component; adding or
        // reordering children above it moves this target.
        scene.mainMenu.transform.GetChild(2).gameObject.AddComponent<TextLevelSetter>();
        // Left inactive on its own, so it stays hidden when the canvas turns on; it is handed to
        // SplashManager below.
        scene.mainMenu.SetActive(false);

        scene.shopScreen = Child("ShopScreen", scene.canvas);
        scene.shopScreen.AddComponent<Animator>();
        scene.shopScreen.AddComponent<ShopThemeEnabler>();
        GameObject shopNoAds = Child("ShopNoAds", scene.shopScreen);
        Button shopNoAdsButton = shopNoAds.AddComponent<Button>();
        // Its Animator is reused as the ShopManager's shopAnimator further down.
        scene.shopScreen.SetActive(false);

        Image skipImage = Child("SkipButton", scene.canvas).AddComponent<Image>();
        Animator endGameAnimator = Child("EndGame", scene.canvas).AddComponent<Animator>();

        scene.gdprPopup = Child("GDPRPopup", scene.canvas);
        GDPRPopup popup = scene.gdprPopup.AddComponent<GDPRPopup>();
        popup.AcceptButton = Child("Accept", scene.gdprPopup).AddComponent<Button>();
        popup.RejectButton = Child("Reject", scene.gdprPopup).AddComponent<Button>();
        popup.CloseButton = Child("Close", scene.gdprPopup).AddComponent<Button>();
        popup.PrivacyButton = Child("Privacy", scene.gdprPopup).AddComponent<Button>();
        popup.Animator = scene.gdprPopup.AddComponent<Animator>();
        scene.gdprPopup.SetActive(false); // a template: AdsCenter shows a copy of it

        // Prefabs: kept under an inactive holder, as assets are outside the scene.
        GameObject prefabs = Root("Prefabs");
        // Its holder root is never in the activation loop, so this cell never becomes active and
        // serves only as ShopManager's playerCellPrefab.
        GameObject cell = Child("PlayerCell", prefabs);
        cell.AddComponent<Button>();
        PlayerCell playerCell = cell.AddComponent<PlayerCell>();
        playerCell.icon = Child("Icon", cell).AddComponent<Image>();
        playerCell.lockImage = Child("Lock", cell);
        playerCell.adUnlockText = Child("AdUnlockText", cell).AddComponent<TextMeshProUGUI>();

        GameObject adsRoot = Root("AdsManager");
        scene.adsManager = adsRoot.AddComponent<AdsManager>();
        // Both no-ads objects are passed, and both buttons call the same purchase method.
        scene.adsManager.noAdsButtons = new[] { noAds, shopNoAds };
        scene.adsManager.gdprPopup = popup;
        scene.adsManager.displays = new[] { DisplayType.None, DisplayType.PopupRate, DisplayType.Interstitial };
        noAdsButton.onClick.AddListener(scene.adsManager.buyNoAdsNoPromise);
        shopNoAdsButton.onClick.AddListener(scene.adsManager.buyNoAdsNoPromise);

        GameObject mopubRoot = Root("MoPubProvider");
        MoPubProvider mopub = mopubRoot.AddComponent<MoPubProvider>();
        // The private androidPhone field is filled through reflection: an instance of the field's
        // own type is created with non-public constructors allowed (the true argument), its
        // private isActive flag is set, and it is stored on the provider. If either field name no
        // longer matches, GetField returns null and the next member access throws.
        FieldInfo androidPhone = typeof(MoPubProvider).GetField("androidPhone", BindingFlags.Instance | BindingFlags.NonPublic);
        object platform = Activator.CreateInstance(androidPhone.FieldType, true);
        androidPhone.FieldType.GetField("isActive", BindingFlags.Instance | BindingFlags.NonPublic).SetValue(platform, true);
        androidPhone.SetValue(mopub, platform);

        GameObject managers = Root("GameManager");
        // All managers sit on the one GameManager root and are assigned to GameManager's fields
        // before that root is activated.
        GameManager gameManager = scene.gameManager = managers.AddComponent<GameManager>();
        gameManager.levelManager = managers.AddComponent<LevelManager>();
        gameManager.analyticsManager = managers.AddComponent<AnalyticsManager>();
        gameManager.achievementManager = managers.AddComponent<AchievementManager>();
        gameManager.patcher = managers.AddComponent<Patcher>();
        gameManager.uiManager = managers.AddComponent<UIManager>();
        gameManager.uiManager.shopScreen = scene.shopScreen;
        shopButton.onClick.AddListener(gameManager.uiManager.GoToShop);

        ColorChanger colors = gameManager.colorChanger = managers.AddComponent<ColorChanger>();
        // Two grey palettes: Colors(0.2f) puts RGB (0.2, 0.2, 0.2) in every colour slot,
        // Colors(0.6f) a lighter grey.
        colors.levelColors = new List<LevelColors> { Colors(0.2f), Colors(0.6f) };
        colors.cameraBackground = scene.camera;
        colors.fadeBackGroundMaterial = new Material();
        colors.shadowsMaterial = new Material();
        colors.targetsBackgroundMaterial = new Material();
        colors.finishLightMaterial = new Material();
        colors.wallsReflectionMaterial = new Material();
        colors.skipButtonBG = skipImage;

        ShopManager shop = gameManager.shopManager = managers.AddComponent<ShopManager>();
        // Reuses the Animator added to the shop screen earlier rather than adding a second one.
        shop.shopAnimator = scene.shopScreen.GetComponent<Animator>();
        shop.endGameAnimator = endGameAnimator;
        shop.playerCellPrefab = playerCell;
        shop.levelPlayerCellHolder = Child("LevelSkins", scene.shopScreen).transform;
        shop.rewardedPlayerCellHolder = Child("RewardedSkins", scene.shopScreen).transform;
        shop.nbUnlockedText = Child("UnlockedCount", scene.shopScreen).AddComponent<TextMeshProUGUI>();
        shop.titleText = Child("Title", scene.shopScreen).AddComponent<Text>();
        shop.titleTextValues = new[] { "Level skins", "Rewarded skins" };
        shop.descriptionText = Child("Description", scene.shopScreen).AddComponent<TextMeshProUGUI>();
        shop.watchAdButton = Child("WatchAd", scene.shopScreen);
        shop.watchAdButton.AddComponent<Button>().onClick.AddListener(shop.WatchRewarded);

        // Created after the other canvas children, so it is the last one Program lists among the
        // active screens.
        scene.splash = Child("Splash", scene.canvas);
        scene.splash.AddComponent<SplashManager>().mainMenu = scene.mainMenu;

        GameObject skinPopupRoot = Root("SkinPopup");
        scene.skinPopup = skinPopupRoot.AddComponent<SkinPopupManager>();
        scene.skinPopup.animator = skinPopupRoot.AddComponent<Animator>();
        scene.skinPopup.img = Child("SkinImage", skinPopupRoot).AddComponent<Image>();

        // Scene order: the ad utility (AdsManager.Awake) exists before the objects that listen to it.
        foreach (GameObject root in new[] { cameraRoot, adsRoot, mopubRoot, managers, scene.canvas, skinPopupRoot })
        {
            // Activating a root also activates its children, except those set inactive above; the
            // Prefabs root is not in this list.
            root.SetActive(true);
        }
        return scene;
    }

    static GameObject Root(string name)
    {
        GameObject root = new GameObject(name);
        // Created inactive so that components added to it do not start up before Build activates
        // it.
        root.SetActive(false);
        return root;
    }

    static GameObject Child(string name, GameObject parent)
    {
        GameObject child = new GameObject(name);
        // Children are left active; whether they show depends on their root and on any
        // SetActive(false) in Build.
        child.transform.SetParent(parent.transform);
        return child;
    }

    static LevelColors Colors(float shade)
    {
        // Alpha is left at the Color constructor's default of 1.
        Color color = new Color(shade, shade, shade);
        return new LevelColors
        {
            CameraBackgroundColor = color, EffectBackgroundColor = color, ShadowColor = color, TargetsBackgroundColor = color,
            FinishLightColor = color, WallsReflectionColor = color, SkipButtonBGColor = color
        };
    }
}
