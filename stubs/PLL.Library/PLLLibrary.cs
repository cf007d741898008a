// Stand-in for the PLL library mod's PLLLibrary: the id of the PLL map segment being played, null
// while no PLL map is active. The host sets it (and lists the mod in Chainloader.PluginInfos as
// "af.pll.library" when it is installed).
namespace PLL.Library
{
    public static class PLLLibrary
    {
        public static int? CurrentSegmentId { get; set; }
    }
}
