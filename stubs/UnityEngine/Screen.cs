// Stand-in for the engine: the screen size in pixels, set by the player.
namespace UnityEngine
{
    public static class Screen
    {
        public static int width { get; set; } = 1440;
        public static int height { get; set; } = 900;
    }
}
