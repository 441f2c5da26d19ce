/*
 * Sets the ProCamera2D numeric boundaries. Left and right come from the x positions of two scene
 * objects found by name, and top and bottom from fixed values. Both objects must exist when it is
 * called.
 */
using Com.LuisPedroFonseca.ProCamera2D;
using UnityEngine;

public class CameraBoundariesSetter : MonoBehaviour {
    public ProCamera2DNumericBoundaries bounds;
    public string startName = "StartCamera";
    public string endName = "EndCamera";
    public float topBoundary = 5;
    public float botBoundary = -5;

    public void SetCameraBoundaries() {
        bounds.LeftBoundary = GameObject.Find(startName).transform.position.x;
        bounds.RightBoundary = GameObject.Find(endName).transform.position.x;
        bounds.BottomBoundary = botBoundary;
        bounds.TopBoundary = topBoundary;
    }
}
