/*
 * Holds a camera and its initial zoom in static fields shared across all instances.
 */
using UnityEngine;

public class PlayerController : MonoBehaviour {
    public static Camera camera;
    public static float initialCameraZoom;
}
