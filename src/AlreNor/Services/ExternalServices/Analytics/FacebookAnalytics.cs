/*
 * Sends events to Facebook app events once the SDK reports it is initialized, splitting each
 * colon-separated key into an event name and parameters.
 */
using UnityEngine;
using System.Collections.Generic;
using Facebook.Unity;
using AlreNor.Tools.Facebook;

namespace AlreNor.Services.ExternalServices.Analytics
{
	public class FacebookAnalytics : IAnalyticsProvider
	{
		public bool IsReady { get { return Facebook.Unity.FB.IsInitialized; } }
		
		public FacebookAnalytics()
		{
			
		}
		
		public void Init()
		{
			AlreNor.Tools.Facebook.FbWraper.Init();
		}
		
		/// <summary>
		/// Changes the dictionary it receives, which is why AnalyticsCenter passes a copy. "stage
		/// retry:3" becomes event "stage retry" with name "3", and later segments become key2,
		/// key3. A "value" entry is removed and sent as the value to sum; without one, null is
		/// sent.
		/// </summary>
		public void SendEvent(string key, Dictionary<string, object> parameters=null)
		{
			var valueless = false;
			var val = 0.0f;

			var keys = key.Split(':');
			var eventName = keys[0];

			if(parameters == null) { valueless = true; parameters = new Dictionary<string, object>(); }

			if(keys.Length > 1)
			{
				for(int i = 1; i < keys.Length; ++i)
				{
					string parameterKey = "key" + i;
					if(i == 1) parameterKey = "name";
					parameters[parameterKey] = keys[i];
				}
			}
			
			if(parameters.ContainsKey("value"))
			{
				val = System.Convert.ToSingle(parameters["value"]);
				parameters.Remove("value");
			}
			else
			{
				valueless = true;
			}

			if(valueless)
			{
				FB.LogAppEvent(eventName, null, parameters);
			}
			else
			{
				FB.LogAppEvent(eventName, val, parameters);
			}
		}
	}
}
