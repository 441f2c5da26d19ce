using UnityEngine;

namespace AlreNor.Test.Scene
{
    /// <summary>
    /// Opens an application's page in the store.
    /// </summary>
    public class AppstoreHandler : Singleton<AppstoreHandler>
    {
        public void openAppInStore(string appId)
        {
            Application.OpenURL("market://details?id=" + appId);
        }
    }
}
