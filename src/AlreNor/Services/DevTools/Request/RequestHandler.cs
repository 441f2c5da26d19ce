/*
 * Builds and posts API requests. The public entry points choose whether the app slug is sent,
 * whether to wait for SDK.InitServices, and which environment's server and member session to use;
 * all of them go through Send. Send copies the parameters into a new object, adds the identity
 * fields, posts with WebRequest, and turns the answer into an APIResponse or a rejected
 * AlreNorError. PostAsAdminForStageProd chains two admin posts and collects their answers by
 * environment.
 */
using System.Collections.Generic;
using AlreNor.Libs.JSON;
using AlreNor.Services.GamingCloud;
using AlreNor.Tools.NET;
using RSG;
using UnityEngine;

namespace AlreNor.Services.DevTools.Request
{
    /// <summary>
    /// Posts to the server that WorkspaceSettings names for the environment. Every request carries
    /// the device id, the selected application's slug when asked, and the member session for admin
    /// calls. A server answer is {"data": {...}} or {"error": {"message"}}.
    /// </summary>
    public static class RequestHandler
    {
        public static IPromise<APIResponse> Post(string route, JSONObject parameters, bool needSDKInitialized = true, FormFile file = null)
        {
            // Player requests always add the app slug and never carry a member session, because no
            // admin environment is passed.
            return Send(route, parameters, true, needSDKInitialized, false, file, null);
        }

        public static IPromise<APIResponse> PostAsAdmin(string route, JSONObject parameters, bool useAppSlug, bool isSecure, FormFile file, WorkspaceSettings.ENVIRONMENT? environment = null)
        {
            // Defaulting to the current environment still makes this an admin request, so Send
            // looks up that environment's member session.
            return Send(route, parameters, useAppSlug, false, isSecure, file, environment ?? WorkspaceSettings.GetEnvironment());
        }

        /// <summary>
        /// Posts to stage and production (to the local server alone when working locally).
        /// </summary>
        public static IPromise<Dictionary<WorkspaceSettings.ENVIRONMENT, APIResponse>> PostAsAdminForStageProd(string route, JSONObject parameters, bool isSecure = false)
        {
            Dictionary<WorkspaceSettings.ENVIRONMENT, APIResponse> responses = new Dictionary<WorkspaceSettings.ENVIRONMENT, APIResponse>();
            // When working locally only one post is made, and the dictionary holds only the LOCAL
            // entry.
            if (WorkspaceSettings.GetEnvironment() == WorkspaceSettings.ENVIRONMENT.LOCAL)
            {
                return PostAsAdmin(route, parameters, false, isSecure, null, WorkspaceSettings.ENVIRONMENT.LOCAL)
                    .Then(local => { responses[WorkspaceSettings.ENVIRONMENT.LOCAL] = local; return responses; });
            }
            // Production is posted only after stage resolves. A stage rejection skips production
            // and rejects the whole promise.
            return PostAsAdmin(route, parameters, false, isSecure, null, WorkspaceSettings.ENVIRONMENT.STAGE)
                .Then(stage =>
                {
                    responses[WorkspaceSettings.ENVIRONMENT.STAGE] = stage;
                    return PostAsAdmin(route, parameters, false, isSecure, null, WorkspaceSettings.ENVIRONMENT.PRODUCTION);
                })
                .Then(production => { responses[WorkspaceSettings.ENVIRONMENT.PRODUCTION] = production; return responses; });
        }

        /// <summary>
        /// An admin request names its environment, whose member session it carries.
        /// </summary>
        internal static IPromise<APIResponse> Send(string route, JSONObject parameters, bool useAppSlug, bool needSDKInitialized, bool isSecure, FormFile file, WorkspaceSettings.ENVIRONMENT? adminEnvironment)
        {
            if (needSDKInitialized)
            {
                // Waits for initialisation, then calls itself with needSDKInitialized set to false
                // so the wait happens only once. If initialisation rejects, the request is never
                // sent.
                return SDK.InitServices().Then(ok => Send(route, parameters, useAppSlug, false, isSecure, file, adminEnvironment));
            }
            // Admin calls use their own environment's server; all other calls use the workspace's
            // current environment.
            string serverURL = WorkspaceSettings.GetServerURL(adminEnvironment ?? WorkspaceSettings.GetEnvironment());
            if (string.IsNullOrEmpty(serverURL))
            {
                return Promise<APIResponse>.Rejected(new AlreNorError(ERROR_STATUS.UNKNOWN_ERROR, "No server for this environment"));
            }
            // Copying into a new object leaves the caller's parameters unchanged. Keys set below
            // override parameters with the same name; for example, a caller's deviceId is
            // replaced.
            JSONObject fields = new JSONObject();
            if (parameters != null)
            {
                foreach (string key in parameters.Keys)
                {
                    fields[key] = parameters[key];
                }
            }
            // Only admin requests look up a session, and it is sent only when it is open.
            MemberSession session = adminEnvironment == null ? null : MemberController.SESSIONS[adminEnvironment.Value];
            if (session != null && session.IsOpen)
            {
                fields["memberId"] = session.Id;
                fields["token"] = session.Token;
            }
            fields["deviceId"] = SystemInfo.deviceUniqueIdentifier;
            if (useAppSlug && ApplicationController.Application != null && ApplicationController.Application.Slug != null)
            {
                fields["appSlug"] = ApplicationController.Application.Slug;
            }
            // Secure requests log only the route, which keeps field values out of the log.
            Debug.Log("[REQUEST][-->][" + route + "]" + (isSecure ? string.Empty : " " + fields));
            return WebRequest.PostRequest(serverURL + route, fields, 5000, file).Then(json =>
            {
                // An answer that has an error, has no data, or is missing altogether is rejected.
                // For example, {"error":{"message":"x"}} rejects with the message x, while {}
                // rejects with "Invalid answer from" followed by the route.
                if (json == null || json["error"] != null || json["data"] == null)
                {
                    JSONNode error = json == null ? null : json["error"];
                    string message = error == null ? "Invalid answer from " + route : error["message"].AsString;
                    return Promise<APIResponse>.Rejected(new AlreNorError(ERROR_STATUS.UNKNOWN_ERROR, message));
                }
                // Only the data object is passed on; any other top-level keys are dropped.
                return Promise<APIResponse>.Resolved(new APIResponse(json["data"].AsObject));
            });
        }
    }
}
