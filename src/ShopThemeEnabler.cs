using UnityEngine;
using AlreNor.Services.MetaGame.Shop;
using AlreNor.Services.DevTools;
using AlreNor.Services.MetaGame.Achievements;

/// <summary>
/// The shop uses the level-0 colour while open and restores the selected colour on close.
/// Each opening previews the equipped skin again.
/// </summary>
public class ShopThemeEnabler : MonoBehaviour
{
    void OnEnable()
    {
        Debug.Log("DEBUG: ShopThemeEnabler");
        GameManager.Instance.colorChanger.SetLevelColor(0);
        GameManager.Instance.shopManager.Preview(GameManager.Instance.shopManager.selected);
    }

    void OnDisable()
    {
        GameManager.Instance.colorChanger.SetLevelColor(GameManager.Instance.colorChanger.selectedColorIndex);
    }
}
