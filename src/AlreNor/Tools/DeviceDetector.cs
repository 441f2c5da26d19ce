/*
 * Classifies the device from the screen's aspect ratio, whatever the orientation.
 */
using UnityEngine;

namespace AlreNor.Tools
{
    public static class DeviceDetector
    {
        public enum DEVICE_TYPE
        {
            PHONE,
            TABLET
        }

        /// <summary>
        /// Screens closer to square than 3:2 are tablets.
        /// </summary>
        public static DEVICE_TYPE GetDeviceType()
        {
            float longSide = Mathf.Max(Screen.width, Screen.height);
            float shortSide = Mathf.Min(Screen.width, Screen.height);
            // 2048x1536 gives 1.33, a tablet; 1920x1080 gives 1.78, a phone; exactly 1.5 counts as
            // a phone.
            return longSide / shortSide < 1.5f ? DEVICE_TYPE.TABLET : DEVICE_TYPE.PHONE;
        }
    }
}
