/*
 * Defines a fixed set of build teams, each with Apple account identifiers and a splash screen, and
 * writes fastlane configuration for the selected application under the chosen team. A team is
 * looked up by exact name. LoadApplication takes the currently selected application from
 * ApplicationController and writes the Fastfile, an iOS beta lane, and the Appfile, which holds
 * the bundle and Apple team ids. GetDictionary exposes the team names as both keys and values.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;
using AlreNor.Tools.Extensions;
using RSG;
using UnityEngine;

namespace AlreNor.Services.GamingCloud
{
public class BuildTeam
{
    #region Static Properties
    private static readonly BuildTeam IxsaVio = new BuildTeam(
        "Jane Roe",
		"jane",
		"jane.roe@mail.example",
		"YOUR_ITC_TEAM_ID",
		"YOUR_TEAM_ID",
        SplashScreenTeam.IxsaVio
    );

    private static readonly BuildTeam SolvoTra = new BuildTeam(
        "John Poe",
		"john",
		"john.poe@mail.example",
		"YOUR_ITC_TEAM_ID",
		"YOUR_TEAM_ID",
		SplashScreenTeam.SolvoTra
    );

    private static readonly BuildTeam PeldeLix = new BuildTeam(
        "PeldeLix",
        "build@peldelix.example",
        "YOUR_ITC_TEAM_ID",
        "YOUR_TEAM_ID",
        SplashScreenTeam.PeldeLix
    );

    private static readonly BuildTeam AlreNor = new BuildTeam(
        "ALRENOR",
        "build@madboxgames.example",
        "YOUR_ITC_TEAM_ID",
        "YOUR_TEAM_ID",
        SplashScreenTeam.AlreNor
    );

    /// <summary>
    /// Must stay below the four team fields, because static initialisers run in source order and
    /// moving it above them would fill the list with nulls. The list order is the iteration order
    /// for lookup and GetDictionary.
    /// </summary>
    public static readonly List<BuildTeam> orderedList = new List<BuildTeam>()
    {
        IxsaVio,
		SolvoTra,
		PeldeLix,
		AlreNor
    };
    #endregion

    #region Members

    /// <summary>
    /// Relative paths, resolved against the process's working directory.
    /// </summary>
    private static string AppFilePath = "fastlane/Appfile";
    private static string FastFilePath = "fastlane/Fastfile";
    private static string FastFileDir = "fastlane";

    #endregion

    /// <summary>
    /// Derives BuildCompany from the name by lowercasing it and dropping spaces, so "ALRENOR"
    /// becomes "alrenor"; the first two teams pass it explicitly.
    /// </summary>
    private BuildTeam(string name, string appleId, string itcTeamId, string teamId, SplashScreenTeam splashScreen) : this(name, string.Join(string.Empty, name.ToLower().Split(' ')), appleId, itcTeamId, teamId, splashScreen)
    {
    }

    private BuildTeam(string name, string buildCompany, string appleId, string itcTeamId, string teamId, SplashScreenTeam splashScreen)
    {
        this.AppleId		= appleId;
        this.ItcTeamId		= itcTeamId;
        this.TeamId			= teamId;
        this.Name			= name;
        this.BuildCompany	= buildCompany;
        this.SplashScreen 	= splashScreen;
    }


    #region Getters and Setters
    public string AppleId { get; private set; }
    public string ItcTeamId { get; private set; }
    public string TeamId { get; private set; }
    public string Name { get; private set; }
    public string BuildCompany { get; private set; }
    public SplashScreenTeam SplashScreen { get; private set; }
    #endregion

    #region Public Static Methods
    public static BuildTeam FindBuildTeam(string name)
    {
        foreach (BuildTeam buildTeam in orderedList)
        {
            // Case-sensitive ordinal match; a null or unknown name returns null.
            if (String.Equals(name, buildTeam.Name))
            {
                return buildTeam;
            }
        }
        return null;
    }

    public static Dictionary<string, string> GetDictionary()
    {
        Dictionary<string, string> res = new Dictionary<string, string>();
        foreach (BuildTeam buildTeam in orderedList)
        {
            // Dictionary.Add throws on a duplicate key, so team names must stay distinct.
            res.Add(buildTeam.Name, buildTeam.Name);
        }
        return res;

    }
    #endregion

    /// <summary>
    /// Resolves true once both files are written and false on any failure, including a missing
    /// selection or an I/O error during the write.
    /// </summary>
    public IPromise<bool> LoadApplication()
    {
        return ApplicationController.GetSelectedApplication().Then(application =>
        {
            CreateFastLaneFiles(application);
            return true;
        }).Catch(err =>
        {
            return false;
        });
    }

    #region Private Methods
    private void CreateFastLaneFiles(Application application)
    {
        // File.WriteAllText does not create folders, so the fastlane directory has to exist before
        // either file is written.
        if (!Directory.Exists(FastFileDir))
        {
            Directory.CreateDirectory(FastFileDir);
        }
        CreateFastFile(application.Name);
        CreateAppFile(application.AndroidAppId);
    }

    private void CreateFastFile(string appName)
    {
        StringBuilder res = new StringBuilder();
        // The lane creates the app record by name and turns on automatic signing for the exported
        // Xcode project under Builds/iOS. It then fetches certificates and a provisioning profile,
        // builds the Unity-iPhone scheme and uploads to TestFlight without waiting for processing.
        res
            .AppendLine("default_platform(:ios)")
            .AppendLine(string.Empty)
            .AppendLine("platform :ios do")
            .AppendLine("\tlane :beta do")
            .AppendLine("\t\tproduce(")
            .AppendFormat("\t\t\tapp_name: \"{0}\"\n", appName)
            .AppendLine("\t\t)")
            .AppendLine("\t\tenable_automatic_code_signing(")
            .AppendLine("\t\t\tpath: \"./Builds/iOS/Unity-iPhone.xcodeproj\"")
            .AppendLine("\t\t)")
            .AppendLine("\t\tget_certificates")
            .AppendLine("\t\tget_provisioning_profile")
            .AppendLine("\t\tbuild_app(")
            .AppendLine("\t\t\tscheme: \"Unity-iPhone\",")
            .AppendLine("\t\t\tproject: \"./Builds/iOS/Unity-iPhone.xcodeproj\",")
            .AppendLine("\t\t\txcargs: \"-allowProvisioningUpdates\"")
            .AppendLine("\t\t)")
            .AppendLine("\t\tupload_to_testflight(")
            .AppendLine("\t\t\tskip_waiting_for_build_processing: true")
            .AppendLine("\t\t)")
        .AppendLine("\tend")
        .AppendLine("end");

        File.WriteAllText(FastFilePath, res.ToString());
    }

    private void CreateAppFile(string appId)
    {
        StringBuilder res = new StringBuilder();

        // The application's AndroidAppId is used as the app identifier here too, matching the
        // Unity applicationIdentifier set by Application.UpdateUnitySetting; the other three
        // values come from this team.
        res
            .AppendFormat("app_identifier(\"{0}\")\n", appId)
            .AppendFormat("apple_id(\"{0}\")\n", AppleId)
            .AppendFormat("itc_team_id(\"{0}\")\n", ItcTeamId)
            .AppendFormat("team_id(\"{0}\")\n", TeamId);
        File.WriteAllText(AppFilePath, res.ToString());
    }
    #endregion
}
}
