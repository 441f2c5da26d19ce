// Stand-in for the ProCamera2D camera package (Com.LuisPedroFonseca.ProCamera2D, not available here).
using System.Collections.Generic;
using UnityEngine;

namespace Com.LuisPedroFonseca.ProCamera2D
{
    public class ProCamera2D : MonoBehaviour
    {
        public static ProCamera2D Instance { get; private set; }

        /// <summary>
        /// Only stored here; unlike ProCamera2D, nothing moves the camera to follow these targets.
        /// </summary>
        public List<Transform> CameraTargets = new List<Transform>();

        private void Awake()
        {
            Instance = this;
        }

        public void AddCameraTarget(Transform targetTransform)
        {
            if (!CameraTargets.Contains(targetTransform)) CameraTargets.Add(targetTransform);
        }

        public void RemoveCameraTarget(Transform targetTransform)
        {
            CameraTargets.Remove(targetTransform);
        }

        public void MoveCameraInstantlyToPosition(Vector2 cameraPos)
        {
            transform.position = new Vector3(cameraPos.x, cameraPos.y, transform.position.z);
        }
    }

    public class ProCamera2DNumericBoundaries : MonoBehaviour
    {
        public float LeftBoundary, RightBoundary, BottomBoundary, TopBoundary;
    }
}
