/*
 * Checks the admin-side flow against a live backend: selecting and caching an application,
 * creating and updating one, and opening member sessions per environment. Scene.Relaunch shows
 * that whatever went to the cache, application.json or player settings outlives a restart. Get
 * reads an application back from one environment's admin route, so a test can compare server state
 * with local state.
 */
using AlreNor.Libs.JSON;
using AlreNor.Services.DevTools.Cache;
using AlreNor.Services.DevTools.Request;
using AlreNor.Services.GamingCloud;
using UnityEditor;
using Xunit;
using App = AlreNor.Services.GamingCloud.Application;
using Application = UnityEngine.Application;
using ENV = AlreNor.Services.GamingCloud.WorkspaceSettings.ENVIRONMENT;

public class AdminTests
{
    /// <summary>
    /// Once application.json is deleted, the relaunched lookup still succeeds from the cache.
    /// DeselectApplication clears both memory and cache, so the next lookup rejects with the
    /// message below, while Init still completes.
    /// </summary>
    [Fact]
    public void InitAndGetSelectedApplicationLoadTheCacheElseApplicationJsonAndDeselectForgetsIt() => Scene.Run(() =>
    {
        Init();
        Assert.Equal("com.example.sling", ApplicationController.Application.AndroidAppId);
        File.Delete(Path.Combine(Application.streamingAssetsPath, "application.json"));
        Scene.Relaunch();
        Assert.Equal("sling", Scene.Wait(ApplicationController.GetSelectedApplication()).Slug); // from the cache
        ApplicationController.DeselectApplication();
        Assert.Null(ApplicationController.Application);
        Scene.Relaunch();
        Assert.Equal("No application was selected", Assert.ThrowsAny<Exception>(() => Scene.Wait(ApplicationController.GetSelectedApplication())).Message);
        Init(); // goes on without one
        Assert.Null(ApplicationController.Application);
    }, online: true);

    /// <summary>
    /// Create writes the Fastfile and Appfile through relative paths. The current directory is
    /// therefore moved to a scratch workspace beside persistentDataPath and restored in finally, so
    /// later tests resolve paths as before.
    /// </summary>
    [Fact]
    public void CreateMakesTheApplicationOnStageAndProductionSelectsItAndWritesFastlaneFiles() => Scene.Run(() =>
    {
        // A fresh hex GUID keeps the organisation, name and slug from clashing with applications
        // made by earlier runs on the same server.
        string cwd = Directory.GetCurrentDirectory(), id = Guid.NewGuid().ToString("N");
        Directory.SetCurrentDirectory(Directory.CreateDirectory(Path.Combine(Application.persistentDataPath, "..", "workspace")).FullName);
        try
        {
            ApplicationController.DeselectApplication(); // no cache nor application.json: the slug is fetched
            Scene.Wait(ApplicationController.Create("org-" + id, "Game " + id, "game-" + id));
            Assert.Equal("game-" + id, ApplicationController.Application.Slug);
            Assert.Contains("app_name: \"Game " + id + "\"", File.ReadAllText("fastlane/Fastfile"));
            Assert.Contains("app_identifier(\"com.org-" + id + ".game-" + id + "\")\napple_id(\"build@madboxgames.example\")", File.ReadAllText("fastlane/Appfile"));
            Assert.Null(BuildTeam.FindBuildTeam("Nobody"));
            Assert.Equal("Game " + id, Get("game-" + id, ENV.STAGE)["name"].AsString);
            // GetApplications groups applications by organisation slug, and the new organisation
            // holds exactly this one.
            Assert.Equal("game-" + id, Assert.Single(Scene.Wait(MemberController.GetApplications())["org-" + id].Applications).Slug);
        }
        finally { Directory.SetCurrentDirectory(cwd); }
    }, online: true);

    /// <summary>
    /// One UpdateApplication call is expected to reach player settings, the production server,
    /// application.json and the cache. Editing application.json first makes the new application the
    /// selected one.
    /// </summary>
    [Fact]
    public void UpdateApplicationSendsTheChangesAndPushesThemToPlayerSettingsCacheAndApplicationJson() => Scene.Run(() =>
    {
        string slug = "update-" + Guid.NewGuid().ToString("N"), file = Path.Combine(Application.streamingAssetsPath, "application.json");
        Scene.Wait(RequestHandler.PostAsAdmin("/admin/application/create", new JSONObject { { "orgSlug", "org" }, { "name", "Old" }, { "appSlug", slug } }, false, false, null));
        // Only the quoted slug is swapped. The Android id in the file stays, which is why
        // applicationIdentifier below is still com.example.sling.
        File.WriteAllText(file, File.ReadAllText(file).Replace("\"sling\"", "\"" + slug + "\""));
        // Building the changes from the full current JSON keeps every untouched field in the
        // update.
        JSONObject changes = Scene.Wait(ApplicationController.GetSelectedApplication()).ToJSON();
        changes["name"] = "New";
        changes["versionNumber"] = "1.2.3";
        changes["buildNumber"] = 4;
        Scene.Wait(ApplicationController.UpdateApplication(changes, null));
        // 1020304 is the Android version code expected for version 1.2.3 with build number 4.
        Assert.Equal(("New", "com.example.sling", "1.2.3", 1020304),
            (PlayerSettings.productName, PlayerSettings.applicationIdentifier, PlayerSettings.bundleVersion, PlayerSettings.Android.bundleVersionCode));
        Assert.Equal("1.2.3", Get(slug, ENV.PRODUCTION)["versionNumber"].AsString);
        // A version with only two parts cannot give a code and throws.
        Assert.Throws<SystemException>(() => new App(new JSONObject { { "versionNumber", "1.2" } }).GetAndroidVersionCode());
        Assert.Contains("\"New\"", File.ReadAllText(file));
        File.Delete(file);
        Scene.Relaunch();
        Assert.Equal("New", Scene.Wait(ApplicationController.GetSelectedApplication()).Name); // from the cache
    }, online: true);

    /// <summary>
    /// Creating a member opens production and stage together. LogOut closes both and also drops
    /// cached values such as PROBE, and a later Login reopens both.
    /// </summary>
    [Fact]
    public void MemberCreateLoginAndLogOutOpenAndCloseTheSessionOfEachEnvironment() => Scene.Run(() =>
    {
        string mail = Guid.NewGuid().ToString("N") + "@mail.example";
        APIResponse created = Scene.Wait(MemberController.Create(mail, "secret", "Ann", "Lee"));
        Assert.Equal(created.Data["token"].AsString, MemberController.SESSIONS[ENV.PRODUCTION].Token);
        Assert.True(MemberController.IsSessionOpen() && MemberController.IsSessionOpen(ENV.STAGE));
        Assert.Null(Scene.Wait(MemberController.Login(mail, "secret"))); // already open
        DataCache.CacheValue("PROBE", 1);
        MemberController.LogOut();
        Assert.False(MemberController.IsSessionOpen() || MemberController.IsSessionOpen(ENV.STAGE));
        Assert.Null(DataCache.GetValue("PROBE"));
        Assert.NotNull(Scene.Wait(MemberController.Login(mail, "secret")));
        Assert.True(MemberController.IsSessionOpen() && MemberController.IsSessionOpen(ENV.STAGE));
    }, online: true);

    /// <summary>
    /// Tokens are stored per environment. A MemberSession built after a relaunch reads back only
    /// its own environment's token, and LOCAL, never logged into, stays closed.
    /// </summary>
    [Fact]
    public void AMemberSessionSurvivesARestartInItsOwnEnvironment() => Scene.Run(() =>
    {
        Scene.Wait(MemberController.Create(Guid.NewGuid().ToString("N") + "@mail.example", "secret", "Ann", "Lee"));
        string stage = MemberController.SESSIONS[ENV.STAGE].Token, production = MemberController.SESSIONS[ENV.PRODUCTION].Token;
        Scene.Relaunch();
        Assert.Equal(stage, new MemberSession(ENV.STAGE).Token);
        Assert.Equal(production, new MemberSession(ENV.PRODUCTION).Token);
        Assert.NotEqual(stage, production);
        Assert.False(new MemberSession(ENV.LOCAL).IsOpen);
    }, online: true);

    static JSONNode Get(string slug, ENV environment) =>
        Scene.Wait(RequestHandler.PostAsAdmin("/admin/application/get", new JSONObject { { "appSlug", slug } }, false, false, null, environment)).Data["application"];

    /// <summary>
    /// Init's promise carries no value, so a flag set in Then marks completion and Scene.Until
    /// keeps running frames until it is set.
    /// </summary>
    static void Init()
    {
        bool done = false;
        ApplicationController.Init().Then(() => done = true);
        Scene.Until(() => done);
    }
}
