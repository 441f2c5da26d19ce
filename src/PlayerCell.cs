using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// A skin in the shop: its icon, a lock while not owned and, for a rewarded skin, the views still
/// needed. A tap previews the skin and selects it when owned.
/// </summary>
public class PlayerCell : MonoBehaviour {
    public Skin skin;
    public Image icon;
    public GameObject lockImage;
    public TextMeshProUGUI adUnlockText;

    private void Awake() {
        GetComponent<Button>().onClick.AddListener(OnClick);
    }

    public void UpdateUI() {
        skin.GetImage().Then(sprite => {
            icon.sprite = sprite;
        });
        bool owned = skin.product.IsOwned;
        lockImage.SetActive(!owned);
        adUnlockText.text = !owned && skin.GetType() == SkinType.Rewarded ? skin.GetRemainingThreshold().ToString() : string.Empty;
    }

    public void OnClick() {
        GameManager.Instance.shopManager.Preview(skin);
        if (skin.product.IsOwned) {
            GameManager.Instance.shopManager.SelectSkin(skin);
        }
    }
}
