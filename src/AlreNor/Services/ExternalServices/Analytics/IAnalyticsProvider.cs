/*
 * Contract for an analytics service that sends named events with optional parameters.
 */
using System.Collections.Generic;

namespace AlreNor.Services.ExternalServices.Analytics
{
	public interface IAnalyticsProvider
	{
		bool IsReady { get; }
		void Init();
		void SendEvent(string key, Dictionary<string, object> parameters = null);
	}
}
