/*
 * Turns game, purchase, ad and menu moments into named analytics events sent through
 * AnalyticsCenter. CommonEventName offers a fixed set of event names that convert to strings.
 * GameEvents keeps static timers and stage progress between calls. StartGame and the rewarded-ad
 * methods set the timers that EndGame reads. On first use EndGame loads stage attempt and retry
 * counts from DataCache, and it writes them back after each stage game. Keys put a detail after a
 * colon, which the Facebook provider turns into a name parameter.
 */
using UnityEngine;
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools.Cache;

namespace AlreNor.Services.ExternalServices.Analytics
{
	public sealed class CommonEventName
	{
		private string _eventName;
		
		private CommonEventName(string eventName)
		{
			_eventName = eventName;
		}
		
		/// <summary>
		/// Lets a CommonEventName be passed wherever a string key is expected, such as
		/// AnalyticsCenter.SendEvent. The private constructor limits the names to the static fields
		/// below.
		/// </summary>
		public static implicit operator string(CommonEventName e)
		{
			return e._eventName;
		}
		
		public static CommonEventName StartGame = new CommonEventName("START_GAME");
		public static CommonEventName EndGame = new CommonEventName("END_GAME");
		public static CommonEventName ShowInterstitial = new CommonEventName("SHOW_INTERSTITIAL");
		public static CommonEventName ShowRewarded = new CommonEventName("SHOW_REWARDED");
		
		public static CommonEventName BuyProduct = new CommonEventName("BUY_PRODUCT");
		public static CommonEventName InAppTransactionLaunched = new CommonEventName("IAP_LAUNCHED");
		public static CommonEventName InAppTransactionSucceeded = new CommonEventName("IAP_SUCCEEDED");
		public static CommonEventName InAppTransactionFailed = new CommonEventName("IAP_FAILED");
		public static CommonEventName EarnedExperience = new CommonEventName("EARNED_EXPERIENCE");
		public static CommonEventName EarnedResources = new CommonEventName("EARNED_RESOURCES");
		public static CommonEventName SpentResources = new CommonEventName("SPENT_RESOURCES");
	}

	public static class GameEvents
	{
		private static float gameStarted = 0f;
		private static float adsStarted = 0f;
		private static float adsDelta = 0.00f;
		/// <summary>
		/// -1 means no stage has been cleared yet, so stage 0 counts as new progress in EndGame.
		/// </summary>
		private static int lastStageCleared =- 1;
		private static int numberOfAttempt = default(int);
		/// <summary>
		/// Init treats null as not loaded yet and fills this from the cache once.
		/// </summary>
		private static System.Collections.Generic.Dictionary<int,int> numberOfRetry = default(System.Collections.Generic.Dictionary<int,int>);
		private static string EVENTS_CACHEKEY = "EVENTS_CACHEKEY";
		private static string START_GAME = "START_GAME";
		private static string END_GAME = "END_GAME";
		private static string EARNED_RESOURCES = "EARNED_RESOURCES";
		private static string SPENT_RESOURCES = "SPENT_RESOURCES";
		private static System.Collections.Generic.Dictionary<string,float> startMenuTime = new Dictionary<string, float>();
		
		/// <summary>
		/// Only STAGE games send START_GAME. adsDelta is reset so that an ad from an earlier game
		/// is not subtracted from this game's time.
		/// </summary>
		public static void StartGame(GAME_TYPE gameType, int stage=-1, string skinName=null)
		{
			gameStarted = Time.unscaledTime;
			adsDelta = 0f;
			
			if(skinName!=null)
				AnalyticsCenter.SendEvent("play skin:" + skinName);
			
			if(gameType == GAME_TYPE.STAGE)
			{
				AnalyticsCenter.SendEvent(START_GAME, new Dictionary<string, object>(){{"progression01",stage}});
			}
		}
		
		/// <summary>
		/// Init must run before stage progress is read, since it restores counters saved in earlier
		/// sessions. deathItem must be non-null because it is trimmed below.
		/// </summary>
		public static void EndGame(GAME_TYPE gameType, COMPLETION_STATUS status, float score, bool isBestScore, string deathItem, int stage=-1, int completion=1)
		{
			Init();
			
			float time = Time.unscaledTime - gameStarted;
			
			Dictionary<string, object> scoreParameters = 
					new Dictionary<string, object>(){{"value",score}};
			
			if(gameType == GAME_TYPE.STAGE)
			{
				// Any status other than the enum's zero value is reported as success, while the
				// stage reached event below needs exactly COMPLETE.
				AnalyticsCenter.SendEvent(END_GAME, new Dictionary<string, object>(){{"progression01",stage},
																					{"status",status != default(COMPLETION_STATUS)?"success":"fail"},
																					{"score",completion}});
				
				AnalyticsCenter.SendEvent("stage score:" + stage, scoreParameters);
				
				if(isBestScore) { AnalyticsCenter.SendEvent("stage bestscore:" + stage, scoreParameters); }
				
				// A stage above the last cleared one counts as an attempt. With lastStageCleared
				// 2, failing stage 3 twice and then clearing it sends attempts 1, 2 and 3, then
				// reached, and resets the count. Replaying stage 2 or lower counts per-stage
				// retries instead.
				if(lastStageCleared < stage)
				{
					++numberOfAttempt;
					
					AnalyticsCenter.SendEvent("stage attempt:" + stage, numberOfAttempt);
					
					if(status == COMPLETION_STATUS.COMPLETE)
					{
						//Stage cleared event
						
						AnalyticsCenter.SendEvent("stage reached:" + stage);
						
						lastStageCleared = stage;
						numberOfAttempt = 0;
					}
				}
				else
				{
					if(!numberOfRetry.ContainsKey(stage))
					{
						numberOfRetry.Add(stage, 1);
					}
					else
					{
						++numberOfRetry[stage];
					}
					
					AnalyticsCenter.SendEvent("stage retry:" + stage, numberOfRetry[stage]);
				}
				
				// Progress is saved after every stage game so the counts survive a restart.
				Save();
			}
			else
			{
				AnalyticsCenter.SendEvent("endless score", scoreParameters);
				
				if(isBestScore) { AnalyticsCenter.SendEvent("endless bestscore", scoreParameters); }
			}
			
			string timeKey = gameType == GAME_TYPE.STAGE? "stage " : "game ";
			timeKey += "time";
			
			// Keys are "stage time:<stage>" or "game time". The no-ads variant subtracts only the
			// last rewarded ad's length: 120 s with a 30 s ad gives 90.
			AnalyticsCenter.SendEvent(timeKey + (gameType == GAME_TYPE.STAGE? ":" + stage : string.Empty), time);
			
			timeKey += " no ads";
			
			AnalyticsCenter.SendEvent(timeKey + (gameType == GAME_TYPE.STAGE? ":" + stage : string.Empty), time - adsDelta);
			// Removes leading and trailing '(' characters from the item name.
			deathItem = deathItem.Trim(new char[]{'('});
			AnalyticsCenter.SendEvent("death item:" + deathItem);
		}
		
		public static void StarsCollected(int totalCount, int stageCount, int stage=-1)
		{
			AnalyticsCenter.SendEvent("stars", totalCount);
			AnalyticsCenter.SendEvent("stage stars:" + stage, stageCount);
		}

		public static void ResourcesEarned(string name, float amount, string itemType, string itemId)
		{
			AnalyticsCenter.SendEvent(EARNED_RESOURCES, new Dictionary<string,object>(){{"name",name},
																						{"amount", amount}, 
																						{"itemType", itemType},
																						{"itemId", itemId}});
		}

		public static void ResourcesSpent(string name, float amount, string itemType, string itemId)
		{
			AnalyticsCenter.SendEvent(SPENT_RESOURCES, new Dictionary<string,object>(){{"name",name},
																					{"amount",amount},
																					{"itemType", itemType}, 
																					{"itemId",itemId}});
		}
		
		public static void StartRewarded()
		{
			adsStarted = Time.unscaledTime;
		}
		
		/// <summary>
		/// adsDelta holds only the latest rewarded ad's length, so a second ad in the same game
		/// replaces it rather than adding to it. StartRewarded must be called first.
		/// </summary>
		public static void CloseRewarded(string location)
		{
			adsDelta = Time.unscaledTime - adsStarted;
			AnalyticsCenter.SendEvent("rewarded seen:" + location);
		}
		
		public static void SeenInterstitial(string location)
		{
			AnalyticsCenter.SendEvent("interstitial seen:" + location);
		}
		
		public static void TryBuy(string item)
		{
			AnalyticsCenter.SendEvent("try buy:" + item);
		}
		
		public static void Bought(string item)
		{
			AnalyticsCenter.SendEvent("buy:" + item);
		}
		
		public static void FailBuy(string item, string failReason)
		{
			AnalyticsCenter.SendEvent("error buy:" + item + failReason);
		}
		
		public static void UnlockSkin(string skin)
		{
			AnalyticsCenter.SendEvent("unlock skin:" + skin);
		}
		
		public static void AchievementUnlocked(string achievement, int value)
		{
			AnalyticsCenter.SendEvent("achievement unlocked:" + achievement + value);
		}

		/// <summary>
		/// Reopening a menu overwrites its start time, so CloseMenu measures from the latest open.
		/// </summary>
		public static void OpenMenu(string menu)
		{
			AnalyticsCenter.SendEvent("menu open:" + menu);
			
			if(startMenuTime.ContainsKey(menu))
			{
				startMenuTime[menu] = Time.unscaledTime;
			}
			else
			{
				startMenuTime.Add(menu,Time.unscaledTime);
			}
		}
		
		/// <summary>
		/// OpenMenu must already have been called with the same name, because the start time is
		/// read with no fallback.
		/// </summary>
		public static void CloseMenu(string menu)
		{
			float time = Time.unscaledTime - startMenuTime[menu];
			AnalyticsCenter.SendEvent("menu time:" + menu, time);
		}
		
		private static void Init()
		{
			if(numberOfRetry != null)
			{
				return;
			}
			
			numberOfRetry = new Dictionary<int, int>();
			
			JSONObject cache = DataCache.GetJSONObject(EVENTS_CACHEKEY);
			// With no cached object the counters keep their defaults.
			if(cache == null) { return; }
			
			foreach(var i in cache.Keys)
			{
				int val;
				// Only numeric keys hold stage retry counts. lastStageCleared and numberOfAttempt
				// share the same object and are skipped here.
				bool parsed = int.TryParse(i, out val);
				
				if(!parsed) { continue; }
				
				numberOfRetry.Add(val,cache[i]);
			}

			lastStageCleared = cache["lastStageCleared"];
			numberOfAttempt = cache["numberOfAttempt"];
		}
		
		private static void Save()
		{
			JSONObject toSave = new JSONObject();
			
			foreach(var i in numberOfRetry)
			{
				toSave.Add(i.Key.ToString(), i.Value);
			}
			
			toSave.Add("lastStageCleared", lastStageCleared);
			toSave.Add("numberOfAttempt", numberOfAttempt);
			
			DataCache.CacheJSONObject(EVENTS_CACHEKEY, toSave, -1);
		}
	}
}
