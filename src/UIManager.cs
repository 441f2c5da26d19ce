/*
 * Opens the shop by activating its screen object.
 */
using UnityEngine;

public class UIManager : MonoBehaviour {
    public GameObject shopScreen;

    public void GoToShop() {
        shopScreen.SetActive(true);
    }
}
