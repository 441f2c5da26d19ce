/*
 * Sends GDPR popup and consent events through AnalyticsCenter, with the popup action or consent
 * result after the colon so Facebook receives it as the name.
 */
namespace AlreNor.Services.ExternalServices.Analytics
{
	public static class GDPREvents 
	{
		public enum CONSENT_TYPE
		{ 
			ACCEPTED,
			DENIED,
			UNKNOWN
		}
		
		public static void SendGDPRPopupShowEvent(bool isCustom)
		{
			string eventName = "GDPR " + (isCustom? "custom " : string.Empty) + "popup:show";
			AnalyticsCenter.SendEvent(eventName);
		}
		
		public static void SendGDPRStatusChangedEvent(GDPREvents.CONSENT_TYPE type)
		{
			AnalyticsCenter.SendEvent("GDPR popup:" + type.ToString());
		}
	}
}
