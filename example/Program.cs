using System;
using System.Linq;
using System.Threading;
using UnityEngine;

/// <summary>
/// Starts the game: builds the main scene, runs frames until the splash has left, then tells what
/// the screen shows.
/// </summary>
public static class Program
{
    public static void Main()
    {
        MainScene scene = MainScene.Build();
        // 30 frames a second in real time, so files and requests finish as they would on a device.
        for (int frame = 0; frame < 600 && scene.splash != null; frame++)
        {
            EngineHost.Frame(1f / 30);
            Thread.Sleep(1000 / 30);
        }

        ShopManager shop = scene.gameManager.shopManager;
        Console.WriteLine();
        Console.WriteLine("Screens shown: " + string.Join(", ", Enumerable.Range(0, scene.canvas.transform.childCount)
            .Select(i => scene.canvas.transform.GetChild(i).gameObject).Where(g => g.activeSelf).Select(g => g.name)));
        Console.WriteLine("Skins in the shop: " + string.Join(", ", (shop.skins ?? new System.Collections.Generic.List<Skin>())
            .Select(s => s.name + " (" + s.GetType() + (s.product.IsOwned ? ", owned" : "") + ")")));
        Console.WriteLine("Shop cells: " + shop.levelPlayerCellHolder.childCount + " level, " + shop.rewardedPlayerCellHolder.childCount + " rewarded");
        Console.WriteLine("Selected skin: " + (shop.selected == null ? "none" : shop.selected.name));
        Console.WriteLine("Unlocked: " + shop.nbUnlockedText.text);
    }
}
