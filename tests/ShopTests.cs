/*
 * Tests the skin shop, unlock popups and colour themes against a launched main scene on a fresh
 * device, whose catalogue comes from the copied StreamingAssets. The tests act as a player would
 * through Scene.Tap and button clicks and wait on promises with Scene.Until. Several call
 * Scene.Relaunch and Launch again to show that selection, ownership and theme survive in saved
 * data. The helpers list a holder's cells, count logged select events, gather the colours a theme
 * sets and give a skin its own animator controllers.
 */
using System.Reflection;
using AlreNor.Services.MetaGame.Achievements;
using AlreNor.Services.MetaGame.Shop;
using Facebook.Unity;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

public class ShopTests
{
    /// <summary>
    /// With the stock catalogue, basic and ninja are level skins and pirate a rewarded one; "1/3"
    /// means one of the three skins is unlocked at launch.
    /// </summary>
    [Fact]
    public void ShopFillsPreviewsPagesAndSelectsOwnedSkinsOncePerChange() => Scene.Run(() =>
    {
        MainScene scene = Scene.Launch();
        ShopManager shop = scene.gameManager.shopManager;
        Assert.All(shop.skins, s => Assert.True(s.IsReady() && s.img != null));
        Assert.Equal(new[] { "basic", "ninja" }, Cells(shop.levelPlayerCellHolder).Select(c => c.skin.name));
        Assert.Equal("pirate", Cells(shop.rewardedPlayerCellHolder).Single().skin.name);
        Assert.Equal("1/3", shop.nbUnlockedText.text);
        Skin ninja = shop.GetSkinWithId("ninja"), pirate = shop.GetSkinWithId("pirate");
        GameObject player = new GameObject("Player");
        player.AddComponent<Animator>();
        // A PlayerController in the scene lets the test see which run controller selecting a skin
        // hands to the player's Animator.
        player.AddComponent<PlayerController>();
        Animators(ninja, out RuntimeAnimatorController ninjaRun, out RuntimeAnimatorController ninjaDance);
        Animators(pirate, out _, out RuntimeAnimatorController pirateDance);

        // In the open shop, a tap on an unowned rewarded skin previews it with the watch-ad button only.
        Scene.Tap("ShopButton");
        pirate.cell.GetComponent<Button>().onClick.Invoke();
        Assert.Equal("Watch 2 videos", shop.descriptionText.text);
        Assert.Same(pirateDance, shop.shopAnimator.runtimeAnimatorController);
        Assert.True(shop.watchAdButton.activeSelf);
        Scene.Frames(0.2f);
        // SetSelected(null) leaves basic, the launch selection, as the selected skin.
        shop.SetSelected(null);
        Assert.Equal("basic", shop.selected.name);

        // Page index 0 gives the level title and index 4 the rewarded title.
        shop.OnPageChange(0);
        Assert.Equal("Level skins", shop.titleText.text);
        shop.OnPageChange(4);
        Assert.Equal("Rewarded skins", shop.titleText.text);

        // Owned, a tap activates it; a second tap changes nothing.
        bool unlocked = false;
        // Unlocking is asynchronous, so the test waits for the promise, then takes the
        // select-event count so that only the tap below is counted.
        ShopController.UnlockShopProduct("skins", "ninja", 1, false).Then(p => unlocked = true);
        Scene.Until(() => unlocked);
        int selects = SelectEvents("ninja");
        ninja.cell.GetComponent<Button>().onClick.Invoke();
        Scene.Until(() => shop.selected == ninja);
        Assert.Equal("Reach level 5", shop.descriptionText.text);
        Assert.False(shop.watchAdButton.activeSelf);
        Assert.Same(ninjaDance, shop.endGameAnimator.runtimeAnimatorController);
        Assert.Same(ninjaRun, player.GetComponent<Animator>().runtimeAnimatorController);
        // Re-selecting the already selected skin resolves true without logging another event, and
        // an unknown id resolves false, so the count rises by exactly one.
        bool again = false, unknown = true;
        shop.SelectSkinWithId("ninja").Then(ok => again = ok);
        shop.SelectSkinWithId("nobody").Then(ok => unknown = ok);
        Scene.Until(() => again);
        Assert.False(unknown);
        Assert.Equal(selects + 1, SelectEvents("ninja"));

        // After relaunching, the selection can only come from saved data, since the SDK's
        // in-memory state was cleared.
        Scene.Relaunch();
        scene = Scene.Launch();
        Assert.Equal("ninja", scene.gameManager.shopManager.selected.name);
    });

    [Fact]
    public void WatchingAdsUnlocksThePreviewedRewardedSkinAtItsThreshold() => Scene.Run(() =>
    {
        MainScene scene = Scene.Launch();
        ShopManager shop = scene.gameManager.shopManager;
        Skin pirate = shop.GetSkinWithId("pirate");
        // Pirate needs two videos: the cell counter drops from 2 to 1 after the first and the skin
        // becomes owned at the second, which also selects it and raises the count to "2/3".
        Assert.Equal("2", pirate.cell.adUnlockText.text);
        Scene.Tap("ShopButton");
        pirate.cell.GetComponent<Button>().onClick.Invoke();

        // A disabled shop gets no reward.
        shop.enabled = false;
        Scene.Tap("WatchAd");
        // 0.3 s of frames gives the ad flow time to report back before the value is checked.
        Scene.Frames(0.3f);
        Assert.Equal(0, pirate.achievement.Achievement.UserValue);
        shop.enabled = true;

        Scene.Tap("WatchAd");
        Assert.Equal(2, GalriTraUtils.THIS._videoType);
        Scene.Until(() => pirate.cell.adUnlockText.text == "1");
        Assert.False(pirate.product.IsOwned);
        Scene.Tap("WatchAd");
        Scene.Until(() => shop.selected == pirate);
        Assert.True(pirate.product.IsOwned);
        Assert.Equal("2/3", shop.nbUnlockedText.text);
        Assert.False(pirate.cell.lockImage.activeSelf);

        // Level skins and skins without an achievement are refused.
        List<string> errors = new List<string>();
        foreach (string id in new[] { "ninja", "basic" })
        {
            // Refusal comes as a rejected promise rather than a throw, so the messages are
            // collected in Catch and awaited by count.
            shop.GetSkinWithId(id).MarkRewardedWatched().Catch(e => errors.Add(e.Message));
        }
        Scene.Until(() => errors.Count == 2);
        Assert.All(errors, e => Assert.Equal("Not a rewarded skin", e));

        Scene.Relaunch();
        scene = Scene.Launch();
        Assert.True(scene.gameManager.shopManager.GetSkinWithId("pirate").product.IsOwned);
    });

    [Fact]
    public void UnlockPopupsShowEachSkinAndOpenTheShopAfterTheLast() => Scene.Run(() =>
    {
        MainScene scene = Scene.Launch();
        ShopManager shop = scene.gameManager.shopManager;
        SkinPopupManager popup = scene.skinPopup;
        // Null and an empty list are both ignored without firing any animator trigger.
        popup.ShowUnlocks(null);
        popup.ShowUnlocks(new List<Skin>());
        Assert.Empty(popup.animator.triggers);

        Skin[] queued = { shop.GetSkinWithId("ninja"), shop.GetSkinWithId("pirate"), shop.GetSkinWithId("basic") };
        popup.ShowUnlocks(queued.ToList());
        Scene.Until(() => popup.img.sprite == queued[0].img);
        // Hide gives the first skin its Hide trigger; GoToShop also hides, which supplies the Hide
        // triggers of the second and third skins, but it opens the shop only on the last one.
        popup.Hide();
        popup.KeepShowing();
        Scene.Until(() => popup.img.sprite == queued[1].img);
        popup.GoToShop();
        Assert.False(scene.shopScreen.activeSelf);
        popup.KeepShowing();
        Scene.Until(() => popup.img.sprite == queued[2].img);
        popup.GoToShop();
        Assert.True(scene.shopScreen.activeSelf);
        Assert.Equal(new[] { "Show", "Hide", "Show", "Hide", "Show", "Hide" }, popup.animator.triggers);
    });

    [Fact]
    public void ColourThemesRestoreAdvanceAndFollowTheShop() => Scene.Run(() =>
    {
        MainScene scene = Scene.Launch();
        ColorChanger colors = scene.gameManager.colorChanger;
        Color dark = colors.levelColors[0].CameraBackgroundColor, light = colors.levelColors[1].CameraBackgroundColor;
        Assert.Equal(dark, scene.camera.backgroundColor);

        // Without an argument it advances and stores the theme, from 0 to 1, and applies it to all
        // seven targets.
        colors.SetLevelColor();
        Assert.Equal(1, colors.selectedColorIndex);
        Assert.All(Applied(colors), c => Assert.Equal(light, c));
        // With an index it only applies that theme: the camera turns dark while selectedColorIndex
        // stays 1.
        colors.SetLevelColor(0);
        Assert.Equal(dark, scene.camera.backgroundColor);
        Assert.Equal(1, colors.selectedColorIndex);
        // Out-of-range indices still return themes: 9 gives theme 1 and -4 gives theme 0.
        Assert.Same(colors.levelColors[1], colors.GetSelectedLevelColor(9));
        Assert.Same(colors.levelColors[0], colors.GetSelectedLevelColor(-4));

        // The shop shows colours 0 and the selected skin; closing it brings the selected colours back.
        colors.SetLevelColor(1);
        // Stale text lets the test see that opening the shop clears the description.
        scene.gameManager.shopManager.descriptionText.text = "stale";
        Scene.Tap("ShopButton");
        Assert.All(Applied(colors), c => Assert.Equal(dark, c));
        Assert.Same(scene.gameManager.shopManager.selected, scene.gameManager.shopManager.previewSkin);
        Assert.Equal(string.Empty, scene.gameManager.shopManager.descriptionText.text);
        scene.shopScreen.SetActive(false);
        Assert.All(Applied(colors), c => Assert.Equal(light, c));

        Scene.Relaunch();
        scene = Scene.Launch();
        // The advanced theme index is kept in saved data and applied again at launch.
        Assert.Equal(1, scene.gameManager.colorChanger.selectedColorIndex);
        Assert.All(Applied(scene.gameManager.colorChanger), c => Assert.Equal(light, c));
        scene.gameManager.colorChanger.SetLevelColor(); // past the last theme: back to the first
        Assert.Equal(0, scene.gameManager.colorChanger.selectedColorIndex);
    });

    [Fact]
    public void SkinTypeFollowsLevelOrElseOrderAndCellsFollowOrder() => Scene.Run(() =>
    {
        // The catalogue copy is edited before launch, so the orders become pirate 50, basic 250
        // and ninja 300.
        string file = Path.Combine(Application.streamingAssetsPath, "shop_catalogue.json");
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"order\": 200", "\"order\": 50")
            .Replace("\"order\": 100", "\"order\": 300").Replace("\"order\": 0,", "\"order\": 250,"));
        ShopManager shop = Scene.Launch().gameManager.shopManager;
        Skin basic = shop.GetSkinWithId("basic"), ninja = shop.GetSkinWithId("ninja"), pirate = shop.GetSkinWithId("pirate");

        // With an achievement, Level decides the type (0 gives Levels); without one, Order
        // decides, and basic moves from Levels at order 0 to Rewarded at 250.
        Assert.Equal(SkinType.Rewarded, basic.GetType());   // no achievement, Order 250
        Assert.Equal(SkinType.Levels, ninja.GetType());     // achievement, Level 0, Order 300
        Assert.Equal(SkinType.Rewarded, pirate.GetType());  // achievement, Level 1, Order 50
        // Skins and cells both sort by ascending order, which the CompareTo signs below confirm.
        Assert.Equal(new[] { "pirate", "basic", "ninja" }, shop.skins.Select(s => s.name));
        Assert.Equal(new[] { "pirate", "basic" }, Cells(shop.rewardedPlayerCellHolder).Select(c => c.skin.name));
        Assert.Equal("ninja", Cells(shop.levelPlayerCellHolder).Single().skin.name);
        Assert.True(pirate.CompareTo(basic) < 0 && ninja.CompareTo(basic) > 0 && basic.CompareTo(basic) == 0);

        // Views still needed: threshold minus the player's value, -1 without an achievement.
        Assert.Equal(-1, basic.GetRemainingThreshold());
        Assert.Equal(5, ninja.GetRemainingThreshold());
        bool set = false;
        // Setting "levels" to 2 lowers ninja's remaining count from 5 to 3, which fits a threshold
        // of 5 and a starting value of 0.
        AchievementsController.SetUserValue("levels", 2).Then(r => set = true);
        Scene.Until(() => set);
        Assert.Equal(3, ninja.GetRemainingThreshold());
    });

    /// <summary>
    /// Reads each child's PlayerCell in sibling order, so the assertions check cell order as well
    /// as membership.
    /// </summary>
    static IEnumerable<PlayerCell> Cells(Transform holder) =>
        Enumerable.Range(0, holder.childCount).Select(i => holder.GetChild(i).GetComponent<PlayerCell>());

    /// <summary>
    /// Counts the logged "select skin" events whose name parameter equals the id.
    /// </summary>
    static int SelectEvents(string id) =>
        FB.LoggedEvents.Count(e => e.Name == "select skin" && (string)e.Parameters["name"] == id);

    /// <summary>
    /// Camera background, five materials and the skip button colour, gathered so that a whole theme
    /// can be compared at once.
    /// </summary>
    static Color[] Applied(ColorChanger c) => new[]
    {
        c.cameraBackground.backgroundColor, c.fadeBackGroundMaterial.color, c.shadowsMaterial.color, c.targetsBackgroundMaterial.color,
        c.finishLightMaterial.color, c.wallsReflectionMaterial.color, c.skipButtonBG.color
    };

    // The placeholder bundle's scriptable has no controllers: give this skin's its own.
    static void Animators(Skin skin, out RuntimeAnimatorController run, out RuntimeAnimatorController dance)
    {
        // scriptable is a private field read by reflection; the controllers are set on that same
        // object, so the skin hands out these instances from then on.
        PlayerSkinScriptable scriptable = (PlayerSkinScriptable)typeof(Skin).GetField("scriptable", BindingFlags.Instance | BindingFlags.NonPublic).GetValue(skin);
        scriptable.animatorController = run = new RuntimeAnimatorController();
        scriptable.danceAnimatorController = dance = new RuntimeAnimatorController();
    }
}
