/*
 * Holds one application's store identifiers, version and per-module settings, which it reads from
 * and writes back to JSON. Init always overwrites name, slug and icon. It keeps earlier
 * identifier, version and build values when the JSON leaves them out, so the same object can be
 * re-initialised from partial data. ToJSON writes a flat form that Init reads back.
 * UpdateUnitySetting pushes the values into Unity's player settings, with the Android version code
 * worked out by GetAndroidVersionCode.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Tools.Extensions;
using UnityEngine;

namespace AlreNor.Services.GamingCloud
{
	public class Application : JSONBasedClass
	{
		public string Name { get; private set; }
		public string Slug { get; private set; }
		public string IconURL { get; private set; }
		public string OrgSlug { get; private set; }
		public string iOSAppId { get; private set; }
		public string AndroidAppId { get; private set; }
		public string VersionNumber { get; private set; }
		public int BuildNumber { get; private set; }
		public Dictionary<string, JSONObject> ModulesConfig { get; private set; }

		public Application()
		{
			// Seeds the version from the project's own version, so Init's "0.0.1" fallback only
			// applies when that is null.
			VersionNumber = UnityEngine.Application.version;
			ModulesConfig = new Dictionary<string, JSONObject>();
		}

		public Application(JSONObject json) : this()
		{
			Init(json);
		}

		public override void Init(JSONObject json)
		{
			if (json == null)
			{
				json = new JSONObject();
			}
			Name = json["name"];
			Slug = json["slug"];
			IconURL = json["icon_url"];
			// Prefers the nested organization slug found in server payloads and falls back to the
			// flat "orgSlug" key that ToJSON writes, so saved copies round-trip.
			OrgSlug = json["organization"] != null && json["organization"]["slug"] != null ? json["organization"]["slug"] : json["orgSlug"];
			
			if (json["iosAppId"] != null)
			{
				iOSAppId = json["iosAppId"];
			}
			else if (iOSAppId == null)
			{
				// setting a fallback value
				iOSAppId = string.Empty;
			}
			// When the key is absent and no id was set before, the Android id is built from
			// OrgSlug and Slug, so OrgSlug must be read first; org "studio" and slug "runner" give
			// "com.studio.runner".
			if (json["androidAppId"] != null)
			{
				AndroidAppId = json["androidAppId"];
			}
			else if (AndroidAppId == null)
			{
				// set a fallback Android App Id in order to be sure that unity as an application id assign.
				AndroidAppId = "com." + OrgSlug + "." + Slug;
			}
			
			if (json["versionNumber"] != null)
			{
				VersionNumber = json["versionNumber"];
			}
			else if (VersionNumber == null)
			{
				// set the default value
				VersionNumber = "0.0.1";
			}
			// Keeps the previous build number when the key is absent.
			BuildNumber = json["buildNumber"] != null ? json["buildNumber"].AsInt : BuildNumber;
			// Cleared first so modules missing from this JSON do not linger from an earlier Init.
			ModulesConfig.Clear();
			foreach (string key in json["modules"].AsObject.Keys)
			{
				ModulesConfig[key] = json["modules"].AsObject[key].AsObject;
			}
		}

		public override JSONObject ToJSON()
		{
			return new JSONObject
			{
				{"name", Name},
				{"slug", Slug},
				{"orgSlug", OrgSlug},
				{"iosAppId", iOSAppId},
				{"androidAppId", AndroidAppId},
				{"versionNumber", VersionNumber},
				{"buildNumber", BuildNumber},
				{"icon_url", IconURL},
				{"modules", ModulesConfig.ConvertToJSON()}
				
			};
		}
		
		public void UpdateUnitySetting() 
		{
			UnityEditor.PlayerSettings.productName = Name;
			UnityEditor.PlayerSettings.applicationIdentifier = AndroidAppId;
			UnityEditor.PlayerSettings.bundleVersion = VersionNumber;
			UnityEditor.PlayerSettings.Android.bundleVersionCode = GetAndroidVersionCode();
		}

		public override string GetPageIndex(string pageIndexKey="")
		{
			return Slug;
		}

		public int GetAndroidVersionCode()
		{
			var splittedVersionNumber = VersionNumber.Split('.');
			// Anything other than exactly three dot-separated parts, such as "1.2", throws, and a
			// non-numeric part makes int.Parse throw.
			if (splittedVersionNumber.Length != 3)
			{
				throw new System.SystemException("Your Version Number should be M.m.b (3 digits).");
			}
			// Packs M.m.b and the build into one integer: "1.2.3" with build 4 gives 1*1000000 +
			// 2*10000 + 3*100 + 4 = 1020304. Each part keeps its own digit pair only while minor,
			// patch and build stay below 100.
			var versionCode = int.Parse(splittedVersionNumber[0]) * 1000000;
			versionCode += int.Parse(splittedVersionNumber[1]) * 10000;
			versionCode += int.Parse(splittedVersionNumber[2]) * 100;
			versionCode += BuildNumber;
			return versionCode;
		}
	}
}
