// Stand-in for the game's VoidBiome: the optional void segment and whether it is in play.

namespace Peak
{
    public class VoidBiome : UnityEngine.MonoBehaviour
    {
        public static VoidBiome instance { get; private set; }

        public MapHandler.MapSegment segment;

        public bool isActive;

        private void Awake()
        {
            instance = this;
        }
    }
}
