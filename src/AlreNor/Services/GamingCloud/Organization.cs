/*
 * Represents an organisation and its applications as parsed from the member applications response,
 * with Slug as its page index.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Tools.Extensions;
using UnityEngine;

namespace AlreNor.Services.GamingCloud
{
	public class Organization : JSONBasedClass
	{
		public string Name { get; private set; }
		public string Slug { get; private set; }
		public string IconURL { get; private set; }
		public List<Application> Applications { get; private set; }

		public Organization()
		{
		}

		public override void Init(JSONObject json)
		{
			if (json == null)
			{
				json = new JSONObject();
			}
			// A missing list is replaced by an empty array so Applications is always built from an
			// array; this adds the key to the caller's JSON object.
			if (json["applications"] == null)
			{
				json["applications"] = new JSONArray();
			}
			Name = json["name"];
			Slug = json["slug"];
			IconURL = json["icon_url"];
			Applications = json["applications"].AsArray.ConvertIntoList<Application>();
		}

		public override JSONObject ToJSON()
		{
			JSONObject json = new JSONObject
			{
				{"name", Name},
				{"slug", Slug},
				{"icon_url", IconURL},
				{"applications", Applications.ConvertIntoJSONArray()}
			};
			return json;
		}

		public override string GetPageIndex(string pageIndexKey="")
		{
			return Slug;
		}
	}
}
