/*
 * Parses the workspace JSON into the environment, the build team, and a map from environment to
 * server URL, and exposes them through static getters. Every getter goes through Current, which
 * parses the file once for each StreamingAssets path and caches the result.
 */
using System;
using System.Collections.Generic;
using System.IO;
using AlreNor.Libs.JSON;
using RSG;

namespace AlreNor.Services.GamingCloud
{
	/// <summary>
	/// The workspace's settings, read at once from StreamingAssets/workspace_settings.json:
	/// the environment, the build team and the server URL of each environment.
	/// </summary>
	public class WorkspaceSettings : JSONBasedClass
	{
		public enum ENVIRONMENT
		{
			LOCAL,
			STAGE,
			PRODUCTION
		}

		private const string FILE_PATH = "workspace_settings.json";

		private static WorkspaceSettings _current;
		private static string _loadedFrom;

		public ENVIRONMENT Environment { get; private set; }
		public string BuildTeamName { get; private set; }
		private readonly Dictionary<ENVIRONMENT, string> _serverURLs = new Dictionary<ENVIRONMENT, string>();

		public override void Init(JSONObject json)
		{
			ENVIRONMENT environment;
			// An absent or unrecognised environment falls back to PRODUCTION. For example, "STAGE"
			// parses to STAGE, while "staging" gives PRODUCTION.
			Environment = Enum.TryParse(json["environment"].AsString, out environment) ? environment : ENVIRONMENT.PRODUCTION;
			BuildTeamName = json["buildTeam"];
			_serverURLs.Clear();
			// Server keys that are not environment names are skipped.
			foreach (string key in json["servers"].AsObject.Keys)
			{
				if (Enum.TryParse(key, out environment))
				{
					_serverURLs[environment] = json["servers"][key];
				}
			}
		}

		public static ENVIRONMENT GetEnvironment()
		{
			return Current().Environment;
		}

		public static IPromise<WorkspaceSettings> Get()
		{
			// Resolves at once, because no asynchronous load is involved.
			return Promise<WorkspaceSettings>.Resolved(Current());
		}

		public static string GetServerURL(ENVIRONMENT environment)
		{
			string url;
			// Returns null when the file has no server for that environment; RequestHandler then
			// rejects the request.
			return Current()._serverURLs.TryGetValue(environment, out url) ? url : null;
		}

		/// <summary>
		/// Read again when the StreamingAssets folder changes; a missing file means production
		/// with no server.
		/// </summary>
		private static WorkspaceSettings Current()
		{
			string path = UnityEngine.Application.streamingAssetsPath + "/" + FILE_PATH;
			if (_current == null || _loadedFrom != path)
			{
				WorkspaceSettings settings = new WorkspaceSettings();
				JSONNode json = File.Exists(path) ? JSON.Parse(File.ReadAllText(path)) : null;
				// A root array uses its first element. A missing or unparsable file gives an empty
				// object, so the defaults apply.
				settings.Init(json == null ? new JSONObject() : json.IsArray ? json[0].AsObject : json.AsObject);
				_current = settings;
				_loadedFrom = path;
			}
			return _current;
		}
	}
}
