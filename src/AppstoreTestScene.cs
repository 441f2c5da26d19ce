/*
 * Test script whose ViewApp button opens the store page through the AppstoreHandler singleton; in
 * the Editor it only logs. On devices it always passes the Android app id.
 */
using UnityEngine;
using AlreNor.Test.Scene;

/// <summary>
/// A script to test the features of AppstoreHandler
/// </summary>

public class AppstoreTestScene : MonoBehaviour
{
	public string m_appID_IOS = "YOUR_IOS_APP_ID";
	public string m_appID_Android = "YOUR_ANDROID_APP_ID";

	public void OnButtonClick(string buttonName)
	{	
		if(buttonName == "ViewApp") {
			if(!Application.isEditor) {
				Singleton<AppstoreHandler>.Instance.openAppInStore(m_appID_Android);
			} else {
				Debug.Log("AppstoreTestScene:: Cannot view app in Editor.");
			}
		}
	}
}
