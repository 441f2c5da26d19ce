// Stand-in for UnityEditor.PlayerSettings (Unity editor, not available here).
namespace UnityEditor
{
    /// <summary>
    /// These values are only held in memory here; Unity stores them in the project's player
    /// settings.
    /// </summary>
    public static class PlayerSettings
    {
        public static string productName { get; set; }
        public static string applicationIdentifier { get; set; }
        public static string bundleVersion { get; set; }

        public static class Android
        {
            public static int bundleVersionCode { get; set; }
        }
    }
}
