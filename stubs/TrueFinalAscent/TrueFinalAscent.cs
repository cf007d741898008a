// Stand-in for the True Final Ascent (TFA) mod, holding only what the plug-in reads: the mod's
// plug-in with its apocalypse setting, and the route it generates for a level scene (seed, stages
// in order, and the stage the player is in).
using System.Collections.Generic;
using UnityEngine;

namespace TrueFinalAscent
{
    public class TrueFinalAscentPlugin
    {
        public static TrueFinalAscentPlugin Instance { get; set; }

        public bool apocalypse;
    }

    /// <summary>
    /// The route of the level scene it lives in; stages stay empty until the mod has generated it.
    /// </summary>
    public class TfaRoute : MonoBehaviour
    {
        public static TfaRoute Current { get; private set; }

        public int seed;

        public List<TfaStage> stages = new List<TfaStage>();

        public int currentStage = -1;

        private void Awake()
        {
            Current = this;
        }
    }

    [System.Serializable]
    public class TfaStage
    {
        public Biome.BiomeType biome;
        public string titleKey = "";
        public int segmentIndex;
        public int chainIndex;
        public Transform terrain;
    }
}
