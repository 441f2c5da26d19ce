/*
 * Keeps the currently selected application in a static property and loads, selects, updates,
 * creates and clears it through the admin or public API. GetSelectedApplication is the shared
 * entry point: it looks in the data cache, then in the application.json streaming asset, then
 * refreshes from the server by slug. It memoises the pending promise so concurrent callers share
 * one load. UpdateApplication writes its result back to both the cache and the file that
 * GetSelectedApplication reads, and DeselectApplication clears all of them.
 */
using System;
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.DevTools.Request;
using AlreNor.Services.MetaGame.Shop;
using AlreNor.Tools.Extensions;
using AlreNor.Tools.Unity;
using RSG;
using UnityEngine;

namespace AlreNor.Services.GamingCloud
{
	public static class ApplicationController
	{
		// PUBLIC MEMBERS
		public static Application Application { get; private set; }

		// PRIVATE MEMBERS
		private static string FILE_PATH = "application.json";
		private static string CACHE_KEY = "APPLICATION";
		
		private static IPromise<Application> _initPromise;
		
		// PUBLIC METHODS
		public static IPromise Init(bool isAdmin = true)
		{
			if (Application != null)
			{
				return Promise.Resolved();
			}

			// Errors are swallowed, so Init always resolves; callers must check Application for
			// null to know whether an application is loaded.
			return GetSelectedApplication(isAdmin)
					.Then(app => Promise.Resolved())
					.Catch((error) => Promise.Resolved())
					
				;
		}
		
		public static IPromise<Application> GetOne(string appSlug, bool isAdmin = true)
		{
			JSONObject request = new JSONObject()
			{
				{"appSlug", appSlug}
			};
			// Picks the admin or public endpoint by isAdmin and hands the shared cache key and
			// file path to DataLoader.
			return DataLoader.GetOne<Application>((!isAdmin) ? "/application/get" : "/admin/application/get", "application", request, CACHE_KEY, false, FILE_PATH, isAdmin);
		}

		public static IPromise<Application> GetSelectedApplication(bool isAdmin = true)
		{
			if (_initPromise != null)
			{
				return _initPromise;
			}
			// Get cache 
			Application = DataCache.GetOne<Application>(CACHE_KEY);

			// Check if app has been loaded
			if (Application != null)
			{
				_initPromise = Promise<Application>.Resolved(Application);
				return _initPromise;
			}

			// The file copy only supplies the slug. Application is set from it at once, then the
			// app is fetched from the server, and that fetched copy is what the promise resolves
			// with. A failure in either step is reported as "No application was selected".
			_initPromise = StreamingAssets.GetObject(FILE_PATH)
				.Then(json => 
				{
					Application = new Application(json);
					return GetOne(Application.Slug, isAdmin);
				})
				.Catch((error) => Promise<Application>.Rejected(new Exception("No application was selected")));
			// Kept in a local because an already-rejected RSG chain runs the handler below
			// immediately, which would clear the field before this method returns.
			IPromise<Application> promise = _initPromise;
			
			_initPromise.Catch(error =>
			{
				// Clearing the memo lets the next call retry instead of replaying the failure.
				_initPromise = null;
				return Promise<Application>.Rejected(error);
			});
			
			return promise;
		}

		public static IPromise<Application> SelectApplication(string appSlug)
		{
			return GetOne(appSlug).Then(application =>
			{
				Application = application;
				// After switching, the fastlane files of the build team named in workspace
				// settings are regenerated; that write runs on its own promise, which this chain
				// does not wait for.
				return WorkspaceSettings.Get().Then(workspaceSettings =>
				{
					BuildTeam buildTeam = BuildTeam.FindBuildTeam(workspaceSettings.BuildTeamName);
					if (buildTeam != null)
					{
						 buildTeam.LoadApplication();
					}
					return application;
				});
			});
		}

		public static IPromise<Application> UpdateApplication(JSONObject data, FormFile file)
		{
			return ApplicationController.GetSelectedApplication().Then(app =>
			{ 				
				// The change is applied locally and to Unity's player settings before the full
				// object is sent, so the request carries every field, not just the edited ones.
				Application.Init(data);
				Application.UpdateUnitySetting();
				return DataLoader.GetOne<Application>("/admin/application/update", "application", Application.ToJSON(), file: file);
			})
				.Then(app =>
			{	
				// Re-applied from the server's answer, then saved to the cache and to
				// application.json so later loads see the stored version.
				Application.Init(app.ToJSON());
				Application.UpdateUnitySetting();
				DataCache.CacheOne(CACHE_KEY, Application);
				StreamingAssets.SaveObject(FILE_PATH, Application.ToJSON());
				return Application;
			});
		}

		public static void DeselectApplication()
		{
			Application = null;
			_initPromise = null;
			DataCache.RemoveOne(CACHE_KEY);
			StreamingAssets.RemoveFile(FILE_PATH);
			ShopSDK.Reset();
		}
		
		public static IPromise<Application> Create(string orgSlug, string appName, string appSlug = null)
		{
			JSONObject request = new JSONObject()
			{
				{"orgSlug", orgSlug},
				{"name", appName}
			};
			if (appSlug != null)
			{
				request["appSlug"] = appSlug;
			}

			return RequestHandler.PostAsAdminForStageProd(
				"/admin/application/create",
				request
			).Then(responses => 
			{
				// The membership list cache is dropped so it reloads with the new app. The create
				// request returns one response per environment, and the slug is read from the
				// current environment's response.
				DataCache.RemoveOne("MEMBER_APPLICATIONS");
				var createdSlug = responses[WorkspaceSettings.GetEnvironment()].Data["appSlug"].AsString;
				return SelectApplication(createdSlug);
			});
		}
	}
}
