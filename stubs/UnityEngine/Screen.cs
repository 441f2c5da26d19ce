// Stand-in for UnityEngine.Screen (Unity engine, not available here): a phone-sized screen.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1080;
        public static int height { get; set; } = 1920;
    }
}
