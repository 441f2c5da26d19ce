/*
 * Keeps an instance of balancingPrefab pinned to hookPoint. The position of hookPoint is read as
 * screen coordinates and converted to world space through the ProCamera2D camera. The instance is
 * created on enable, moved every Update and destroyed on disable. When a PlayerController camera
 * exists, Awake also restores its initial zoom and snaps the camera to the origin.
 */
using Com.LuisPedroFonseca.ProCamera2D;
using UnityEngine;

public class BalancingPlayerManager : MonoBehaviour {
    public Transform hookPoint;
    public GameObject balancingPrefab;
    private GameObject balancing;
    private Vector2 hookPos;

    private void Awake() {
        // Computed in Awake because OnEnable runs after it and needs a position to spawn the
        // prefab at.
        hookPos = ProCamera2D.Instance.GetComponent<Camera>().ScreenToWorldPoint(hookPoint.position);
        // set back camera zoom when finished
        if (PlayerController.camera != null) {
            PlayerController.camera.orthographicSize = PlayerController.initialCameraZoom;
            ProCamera2D.Instance.MoveCameraInstantlyToPosition(Vector2.zero);
        }
    }

    private void OnEnable() {
        balancing = Instantiate(balancingPrefab, hookPos, Quaternion.identity);
    }

    private void OnDisable() {
        Destroy(balancing);
        balancing = null;
    }

    private void Update() {
        // Recomputed every frame because the camera can move, which changes the world point under
        // the same screen position.
        hookPos = ProCamera2D.Instance.GetComponent<Camera>().ScreenToWorldPoint(hookPoint.position);
        if (balancing != null)
            balancing.transform.position = hookPos;
    }

    /// <summary>
    /// Looks up four UI objects by name and sets each local y to 0, keeping x and z. Each object
    /// must exist and be active, or Find returns null and the property access throws.
    /// </summary>
    private void ChangePositionButton() {
        var play = GameObject.Find("PlayButton");
        var noads = GameObject.Find("NoAds");
        var shop = GameObject.Find("ShopButton");
        var text = GameObject.Find("LevelNumerText");
        var playPos = play.transform.localPosition;
        var noadsPos = noads.transform.localPosition;
        var shopPos = shop.transform.localPosition;
        var textPos = text.transform.localPosition;
        play.transform.localPosition = new Vector3(playPos.x, 0, playPos.z);
        noads.transform.localPosition = new Vector3(noadsPos.x, 0, noadsPos.z);
        shop.transform.localPosition = new Vector3(shopPos.x, 0, shopPos.z);
        text.transform.localPosition = new Vector3(textPos.x, 0, textPos.z);
    }
}
