/*
 * Routes named analytics events to providers chosen by a bit mask. A lazily created singleton
 * holds a dictionary of providers keyed by PROVIDERS flag, and the first SendEvent call builds it
 * and initializes each provider. The ad helpers build keys of the form "<ad type>
 * <action>[:<location>]" through AdsEvent, and every sending path ends in SendEvent. SendEvent
 * gives each matching, ready provider its own copy of the parameters. DefineProviders registers
 * only FACEBOOK, so other mask bits match nothing.
 */
using System.Collections.Generic;
using AlreNor.Services.ExternalServices.Ads;
using UnityEngine;

namespace AlreNor.Services.ExternalServices.Analytics
{
	public class AnalyticsCenter
	{
		private static AnalyticsCenter _instance;
		/// <summary>
		/// Maps a single PROVIDERS flag to its provider; SendEvent tests each key against the
		/// caller's mask.
		/// </summary>
		private System.Collections.Generic.Dictionary<AnalyticsCenter.PROVIDERS, IAnalyticsProvider> _providers;
		private TenjinProvider tenjinProvider;
			
		private AnalyticsCenter()
		{
			
		}
		
		/// <summary>
		/// Creates the singleton and its providers. SendEvent calls it when the instance is still
		/// null, so nothing is set up until the first event.
		/// </summary>
		private static void Init()
		{
			_instance = new AnalyticsCenter();
			_instance.DefineProviders();
		}
		
		/// <summary>
		/// Each provider's Init runs right after registration, so it starts its own setup before
		/// IsReady is first checked.
		/// </summary>
		protected virtual void DefineProviders()
		{
			_providers = new Dictionary<PROVIDERS, IAnalyticsProvider>
			{
				{ PROVIDERS.FACEBOOK, new FacebookAnalytics() }
			};
			foreach (IAnalyticsProvider provider in _providers.Values)
			{
				provider.Init();
			}
		}
		
		public static void SendShowPage(string page)
		{
		}

		/// <summary>
		/// The default mask ALL &amp; ~TENJIN is 63 &amp; ~4 = 59, which is every flag except
		/// TENJIN.
		/// </summary>
		public static void SendInterstitialPrint(string location=null, Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			AdsEvent("print", AdsCenter.ADS_TYPE.Interstitial, location, parameters, providersMask);
		}

		public static void SendRewardedPrint(string location=null, Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			AdsEvent("print", AdsCenter.ADS_TYPE.Rewarded, location, parameters, providersMask);
		}

		public static void PrintAds(AdsCenter.ADS_TYPE type, string location=null, Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			AdsEvent("print", type, location, parameters, providersMask);
		}

		public static void SendInterstitialShown(string location=null, Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
		}

		public static void SendRewardedShown(string location=null, Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
		}
         
        public static void AdsShown(AdsCenter.ADS_TYPE type, string location=null, Dictionary<string, object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
        {
			AdsEvent("shown", type, location, parameters, providersMask);
        }

        public static void InterstitialRequestAds(Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
		}

		public static void RewardedRequestAds(Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			AdsEvent("request", AdsCenter.ADS_TYPE.Rewarded, null, parameters, providersMask);
		}
		
		public static void RequestAds(AdsCenter.ADS_TYPE type, Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
		}

		public static void InterstitialAdsRequestFailed(Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			AdsEvent("request failed", AdsCenter.ADS_TYPE.Interstitial, null, parameters, providersMask);
		}

		public static void RewardedAdsRequestFailed(Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
		}
        
        public static void AdsRequestFailed(AdsCenter.ADS_TYPE type, Dictionary<string, object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
        {
        }

        public static void NoFillInterstitialAds(Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			AdsEvent("no fill", AdsCenter.ADS_TYPE.Interstitial, null, parameters, providersMask);
		}

		public static void NoFillRewardedAds(Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			AdsEvent("no fill", AdsCenter.ADS_TYPE.Rewarded, null, parameters, providersMask);
		}
		
		
		public static void NoFillAdsRequest(AdsCenter.ADS_TYPE type, Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
		}

		/// <summary>
		/// Builds the key from the lowercased ad type name, the action and an optional location:
		/// Rewarded, "print" and "shop" give "rewarded print:shop", and a null location gives
		/// "rewarded print". FacebookAnalytics splits on the colon, so the location becomes its
		/// name parameter.
		/// </summary>
		private static void AdsEvent(string baseKey, AdsCenter.ADS_TYPE type, string location=null, Dictionary<string,object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			SendEvent(type.ToString().ToLower() + " " + baseKey + (location == null ? string.Empty : ":" + location), parameters, providersMask);
		}
		
		public static void SendTransaction(string productId, string currencyCode, int quantity, double unitPrice, string transactionId=null, 
		                                   string receipt=null, string signature=null, 
		                                   PROVIDERS providersMask=PROVIDERS.ALL)
		{
		}
		
		/// <summary>
		/// Wraps a number as the "value" parameter, which FacebookAnalytics sends as the event's
		/// value to sum. Int counters from GameEvents arrive here through implicit conversion to
		/// float.
		/// </summary>
		public static void SendEvent(string key, float value, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			SendEvent(key, new Dictionary<string, object> { { "value", value } }, providersMask);
		}

		/// <summary>
		/// Providers whose IsReady is false at call time are skipped, and the event is not kept for
		/// later. A null parameter dictionary is passed on as null rather than copied.
		/// </summary>
		public static void SendEvent(string key, Dictionary<string, object> parameters=null, PROVIDERS providersMask=PROVIDERS.ALL & ~PROVIDERS.TENJIN)
		{
			if (_instance == null)
			{
				Init();
			}
			// each provider gets its own copy, as a provider may change the parameters
			foreach (KeyValuePair<PROVIDERS, IAnalyticsProvider> provider in _instance._providers)
			{
				// A provider gets the event when its bit is in the mask: mask 59 and FACEBOOK (2)
				// give 59 & 2 = 2, which is non-zero.
				if ((providersMask & provider.Key) != 0 && provider.Value.IsReady)
				{
					provider.Value.SendEvent(key, parameters == null ? null : new Dictionary<string, object>(parameters));
				}
			}
		}

		private static System.Collections.IEnumerator WaitForInstance(string key, System.Collections.Generic.Dictionary<string, object> parameters, AnalyticsCenter.PROVIDERS providersMask = AnalyticsCenter.PROVIDERS.ALL)
		{
			yield return new WaitForEndOfFrame();
		}
		
		/// <summary>
		/// Each provider has its own bit so masks can be combined. ALL is (1&lt;&lt;6)-1 = 63, the
		/// six low bits from UNITY through GAME_ANALYTICS.
		/// </summary>
		[System.Flags]
		public enum PROVIDERS
		{
			NONE = 0,
			ALL = (1<<6) - 1,
			UNITY = 1<<0,
			FACEBOOK = 1<<1,
			TENJIN = 1<<2,
			WEB_GL = 1<<3,
			ANSWERS = 1 << 4,
			GAME_ANALYTICS = 1 << 5
		}
	}
}
