/*
 * Fixed set of splash-screen settings, one per build team, each with portrait and landscape image
 * paths and a background colour.
 */
using UnityEngine;

namespace AlreNor.Services.GamingCloud
{
public class SplashScreenTeam {

    public static SplashScreenTeam PeldeLix = new SplashScreenTeam("PeldeLix.png", "PeldeLix.png", Color.white);


	public static SplashScreenTeam SolvoTra = new SplashScreenTeam("SolvoTra.png", "SolvoTra.png", Color.black);

	public static SplashScreenTeam IxsaVio = 
		new SplashScreenTeam("IxsaVio.png", "IxsaVio.png", Color.black);
	public static SplashScreenTeam AlreNor = new SplashScreenTeam("AlreNor.png", "AlreNor.png", Color.black);

    /// <summary>
    /// Private, so only the four static instances exist; both file names are prefixed with the
    /// shared splash-screen asset folder, and every team uses the same image for both orientations.
    /// </summary>
    private SplashScreenTeam(string portraitPath, string landscapePath, Color backgroundColor)
	{
        this.PortraitPath = "Assets/Shell/Sources/SplashScreens/" + portraitPath;
        this.LandscapePath = "Assets/Shell/Sources/SplashScreens/" + landscapePath;
        this.BackgroundColor = backgroundColor;
    }
    public string PortraitPath { get; private set; }
    public string LandscapePath { get; private set;}
    public Color BackgroundColor { get; private set;}
}
}
