/*
 * Launches the main scene and checks the shop built at startup and the skin restored on a later
 * launch, then checks that without a shop catalogue the splash still leaves and the shop stays
 * empty.
 */
using UnityEngine;
using Xunit;

public class StartupTests
{
    [Fact]
    public void StartFillsTheShopSelectsBasicThenBringsTheActivatedSkinBack() => Scene.Run(() =>
    {
        MainScene scene = Scene.Launch();
        ShopManager shop = scene.gameManager.shopManager;
        Assert.True(scene.mainMenu.activeSelf);
        Assert.Equal(new[] { "basic", "ninja", "pirate" }, shop.skins.Select(s => s.name).OrderBy(n => n));
        Assert.Equal("basic", shop.selected.name);
        Assert.True(shop.selected.product.IsOwned);
        // Two skins sit in level cells and one in rewarded cells, and only the owned basic skin
        // counts toward the 1/3 unlocked text.
        Assert.Equal(2, shop.levelPlayerCellHolder.childCount);
        Assert.Equal(1, shop.rewardedPlayerCellHolder.childCount);
        Assert.Equal("1/3", shop.nbUnlockedText.text);

        // A later launch with the same saved data: the activated skin comes back.
        Scene.Relaunch();
        scene = Scene.Launch();
        Assert.Equal("basic", scene.gameManager.shopManager.selected.name);
        Assert.Equal(3, scene.gameManager.shopManager.levelPlayerCellHolder.childCount + scene.gameManager.shopManager.rewardedPlayerCellHolder.childCount);
    });

    [Fact]
    public void SplashLeavesAtMaxDelayWhenTheShopIsNotReady() => Scene.Run(() =>
    {
        // Without the catalogue the shop cannot load, so the splash has to leave by its own timer;
        // 4.5 seconds in, it must still be shown.
        File.Delete(Path.Combine(Application.streamingAssetsPath, "shop_catalogue.json"));
        MainScene scene = MainScene.Build();
        Scene.Frames(4.5f);
        Assert.NotNull(scene.splash);
        Scene.Until(() => scene.splash == null);
        Assert.True(scene.mainMenu.activeSelf);
        Assert.Equal(0, scene.gameManager.shopManager.levelPlayerCellHolder.childCount);
    });
}
