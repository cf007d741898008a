// Stand-in for the game's platform library: the platform families a player can play on.
namespace Portningsbolaget.Platforms
{
    public static class PlatformUtility
    {
        public enum PlatformFamily
        {
            UNKNOWN,
            Windows,
            PlayStation,
            Xbox,
            Switch
        }
    }
}
