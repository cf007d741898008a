/*
 * Records which biome and variant each map segment of a scene uses. Capture walks the MapHandler's
 * segments and groups segments sharing one occurrence root (the segment parent's parent) into a
 * single MapBiomeInfo. It returns a per-segment index list into those entries, with -1 for
 * segments it could not resolve. On normal maps the variant and Mesa tomb state come from child
 * objects whose own activeSelf flag is set. On generated maps (pllMap), only segments active in
 * the hierarchy are read, and TryCaptureCurrentDetails can fill in the current segment's entry
 * later, reporting whether the capture was complete.
 */
using System;
using System.Collections.Generic;
using Peak;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ClimbInfoTracker
{
    /// <summary>
    /// Output of Capture: each slot of SegmentBiomeIndices is either -1 or an index into MapBiomes.
    /// </summary>
    internal sealed class MapBiomeCapture
    {
        internal MapBiomeCapture(int segmentCount)
        {
            // Pre-filled with -1 so skipped segments read as unresolved; five segments start as
            // [-1,-1,-1,-1,-1].
            SegmentBiomeIndices = new List<int>(segmentCount);

            for (int i = 0; i < segmentCount; i++)
            {
                SegmentBiomeIndices.Add(-1);
            }
        }

        internal List<int> SegmentBiomeIndices { get; }
        /// <summary>
        /// One entry per distinct occurrence root, in the order those roots are first met.
        /// </summary>
        internal List<MapBiomeInfo> MapBiomes { get; } = new List<MapBiomeInfo>();
    }

    internal static class MapBiomeCollector
    {
        /// <summary>
        /// Mesa names that FindGeneratedVariant prefers over "Default"; they are compared after
        /// CleanMesaVariant.
        /// </summary>
        private static readonly HashSet<string> MesaKnownVariants = new HashSet<string>
        {
            "ScorpionsHell",
            "CactusHell",
            "CactusForest",
            "DynamiteHell",
            "TornadoHell",
            "TumblerHell",
        };
        /// <summary>
        /// Roots names preferred the same way; they are compared after CleanRootsVariant has
        /// title-cased and joined the words.
        /// </summary>
        private static readonly HashSet<string> RootsKnownVariants = new HashSet<string>
        {
            "CaveMania",
            "DeepWater",
            "BombBeetle",
            "DeepWoods",
            "Clearcut",
        };
        /// <summary>
        /// Words dropped from multi-word Roots object names by CleanRootsVariant after
        /// title-casing.
        /// </summary>
        private static readonly HashSet<string> RootsIgnoreInVariant = new HashSet<string>
        {
            "Redwoods",
            "Redwood",
            "Variant",
        };
        /// <summary>
        /// Hierarchy path from a Mesa segment root to the object whose children are the tomb
        /// layouts; TryCheckOpenTomb also tries it under "Desert_Segment/" on the occurrence root.
        /// </summary>
        private const string MesaTombPath = "Platteau/Rocks/Timple/Enterences/2";

        internal static MapBiomeCapture Capture(Scene scene, bool pllMap)
        {
            if (!TryGetMapHandler(scene, out MapHandler mapHandler))
            {
                // Without a usable handler for this scene the capture has zero segments and no
                // biomes.
                return new MapBiomeCapture(0);
            }

            MapBiomeCapture capture = new MapBiomeCapture(mapHandler.segments.Length);
            VoidBiome voidBiome = VoidBiome.instance;
            // Keyed by the occurrence root's instance id, so segments whose parents share one
            // parent collapse into one MapBiomeInfo.
            Dictionary<int, int> biomeIndexByRoot = new Dictionary<int, int>();

            for (int i = 0; i < mapHandler.segments.Length; i++)
            {
                MapHandler.MapSegment segment = mapHandler.segments[i];
                if (!TryGetOccurrence(scene, segment, voidBiome, out Transform segmentRoot, out Transform occurrenceRoot))
                {
                    // An unresolved segment keeps -1 and adds no entry.
                    continue;
                }

                int rootInstanceId = occurrenceRoot.GetInstanceID();

                // Reuse case: if segments 0 and 1 share root A and segment 2 has root B, the
                // indices become [0,0,1] and MapBiomes holds two entries.
                if (biomeIndexByRoot.TryGetValue(rootInstanceId, out int existingMapBiomeIndex))
                {
                    capture.SegmentBiomeIndices[i] = existingMapBiomeIndex;
                    continue;
                }

                // The new entry's index equals the current count because it is appended at the end
                // of this iteration.
                int mapBiomeIndex = capture.MapBiomes.Count;
                biomeIndexByRoot.Add(rootInstanceId, mapBiomeIndex);
                capture.SegmentBiomeIndices[i] = mapBiomeIndex;

                // The biome type comes from the segment that first met this root; later segments
                // sharing the root do not change it.
                Biome.BiomeType biomeType = segment.biome;
                MapBiomeInfo details = new MapBiomeInfo
                {
                    BiomeType = biomeType,
                };

                // On generated maps an inactive segment gets only its BiomeType here; its variant
                // and tomb state are left for TryCaptureCurrentDetails.
                if (pllMap)
                {
                    if (segmentRoot.gameObject.activeInHierarchy)
                    {
                        CaptureGeneratedDetails(biomeType, segmentRoot, occurrenceRoot, details);
                    }
                }
                else
                {
                    // Normal maps use activeSelf lookups, so a variant can be read even while its
                    // segment is inactive in the hierarchy.
                    Component selection = FindVariantActiveSelf(biomeType, segmentRoot, occurrenceRoot);
                    // No matching component gives an empty variant rather than null.
                    details.Variant = CleanVariant(selection?.name ?? "", biomeType);
                    // OpenTomb is null for non-Mesa biomes, and false for Mesa when the tomb
                    // hierarchy is missing.
                    details.OpenTomb = CheckOpenTomb(biomeType, segmentRoot, occurrenceRoot);
                }

                capture.MapBiomes.Add(details);
            }

            return capture;
        }

        /// <summary>
        /// Looks up MapHandler.CurrentMapSegment among the handler's segments and returns its entry
        /// index from an earlier Capture. It returns false if the segment is not found, lies beyond
        /// the list, or was unresolved (-1).
        /// </summary>
        internal static bool TryGetCurrentMapBiomeIndex(
            Scene scene,
            IReadOnlyList<int> segmentBiomeIndices,
            out int mapBiomeIndex
        )
        {
            mapBiomeIndex = -1;
            if (!TryGetMapHandler(scene, out MapHandler mapHandler))
            {
                return false;
            }

            MapHandler.MapSegment currentSegment = MapHandler.CurrentMapSegment;
            int segmentIndex = Array.IndexOf(mapHandler.segments, currentSegment);
            if (
                segmentIndex < 0
                || segmentIndex >= segmentBiomeIndices.Count
            )
            {
                return false;
            }

            mapBiomeIndex = segmentBiomeIndices[segmentIndex];
            return mapBiomeIndex >= 0;
        }

        /// <summary>
        /// Re-reads generated details for the current segment, but only while it still maps to
        /// mapBiomeIndex and its root is active in the hierarchy. A true result means details were
        /// read. complete is true only if a needed variant was found and, for Mesa, the tomb
        /// hierarchy existed.
        /// </summary>
        internal static bool TryCaptureCurrentDetails(
            Scene scene,
            IReadOnlyList<int> segmentBiomeIndices,
            int mapBiomeIndex,
            out MapBiomeInfo details,
            out bool complete
        )
        {
            details = new MapBiomeInfo();
            complete = false;
            if (!TryGetMapHandler(scene, out MapHandler mapHandler))
            {
                return false;
            }

            VoidBiome voidBiome = VoidBiome.instance;
            MapHandler.MapSegment currentSegment = MapHandler.CurrentMapSegment;
            int segmentIndex = Array.IndexOf(mapHandler.segments, currentSegment);
            // Guards against a current segment that belongs to a different entry than the one the
            // caller asked to fill.
            if (
                segmentIndex < 0
                || segmentIndex >= segmentBiomeIndices.Count
                || segmentBiomeIndices[segmentIndex] != mapBiomeIndex
            )
            {
                return false;
            }

            if (!TryGetOccurrence(
                    scene,
                    currentSegment,
                    voidBiome,
                    out Transform segmentRoot,
                    out Transform occurrenceRoot
                )
                || !segmentRoot.gameObject.activeInHierarchy)
            {
                return false;
            }

            details.BiomeType = currentSegment.biome;
            complete = CaptureGeneratedDetails(
                currentSegment.biome,
                segmentRoot,
                occurrenceRoot,
                details
            );
            return true;
        }

        /// <summary>
        /// Reads details straight from one terrain transform, with relativeActivation so that
        /// inactive ancestors above the terrain do not hide variants. The returned bool only says
        /// whether the terrain exists; completeness is not reported. A missing or destroyed terrain
        /// returns false with just BiomeType set.
        /// </summary>
        internal static bool TryCaptureTfaTerrainDetails(
            Biome.BiomeType biomeType,
            Transform terrain,
            out MapBiomeInfo details
        )
        {
            details = new MapBiomeInfo
            {
                BiomeType = biomeType,
            };
            if (!terrain)
            {
                return false;
            }

            CaptureGeneratedDetails(biomeType, terrain, terrain, details, relativeActivation: true);
            return true;
        }

        private static bool TryGetMapHandler(Scene scene, out MapHandler mapHandler)
        {
            mapHandler = null;
            if (!MapHandler.ExistsAndInitialized)
            {
                return false;
            }

            mapHandler = MapHandler.Instance;
            // Also requires the handler to live in the given scene and to have a segments array.
            return mapHandler
                && mapHandler.gameObject.scene == scene
                && mapHandler.segments != null;
        }

        private static bool TryGetOccurrence(
            Scene scene,
            MapHandler.MapSegment segment,
            VoidBiome voidBiome,
            out Transform segmentRoot,
            out Transform occurrenceRoot
        )
        {
            segmentRoot = null;
            occurrenceRoot = null;
            if (segment == null)
            {
                return false;
            }

            // The void biome's segment is skipped while the void biome is inactive.
            if (
                voidBiome != null
                && segment == voidBiome.segment
                && !voidBiome.isActive
            )
            {
                return false;
            }

            GameObject segmentParent = segment.segmentParent;
            // Segment parents that are missing, destroyed, or in another scene are rejected.
            if (
                !segmentParent
                || segmentParent.scene != scene
            )
            {
                return false;
            }

            segmentRoot = segmentParent.transform;
            // The occurrence root is the segment parent's parent, or the segment parent itself
            // when it has no parent.
            occurrenceRoot = segmentRoot.parent ?? segmentRoot;
            return true;
        }

        /// <summary>
        /// Returns true unless a required variant came out blank or a Mesa tomb hierarchy was
        /// missing. OpenTomb is left untouched when the tomb hierarchy is missing. Biomes outside
        /// HasVariant other than Mesa always return true.
        /// </summary>
        private static bool CaptureGeneratedDetails(
            Biome.BiomeType biomeType,
            Transform segmentRoot,
            Transform occurrenceRoot,
            MapBiomeInfo details,
            bool relativeActivation = false
        )
        {
            bool captured = true;
            if (HasVariant(biomeType))
            {
                details.Variant = FindGeneratedVariant(
                    biomeType,
                    segmentRoot,
                    occurrenceRoot,
                    relativeActivation
                );
                captured = !string.IsNullOrWhiteSpace(details.Variant);
            }

            bool hierarchyLoaded = true;
            if (biomeType == Biome.BiomeType.Mesa)
            {
                hierarchyLoaded = TryCheckOpenTomb(
                    segmentRoot,
                    occurrenceRoot,
                    out bool openTomb
                );
                if (hierarchyLoaded)
                {
                    details.OpenTomb = openTomb;
                }
            }

            return captured && hierarchyLoaded;
        }

        /// <summary>
        /// The five biome types for which a variant is expected during generated capture.
        /// </summary>
        internal static bool HasVariant(Biome.BiomeType biomeType)
        {
            return biomeType is Biome.BiomeType.Jungle
                or Biome.BiomeType.Airport
                or Biome.BiomeType.Tropics
                or Biome.BiomeType.Mesa
                or Biome.BiomeType.Roots;
        }

        private static string FindGeneratedVariant(
            Biome.BiomeType biomeType,
            Transform segmentRoot,
            Transform occurrenceRoot,
            bool relativeActivation
        )
        {
            // Mesa and Roots read VariantObject components; the other variant biomes read
            // BiomeVariant and take the first active one found.
            if (biomeType is Biome.BiomeType.Mesa or Biome.BiomeType.Roots)
            {
                // Prefer a known specific variant; Default is used only as a fallback.
                List<string> activeVariants = CollectActiveVariants<VariantObject>(
                    biomeType,
                    segmentRoot,
                    occurrenceRoot,
                    relativeActivation
                );
                HashSet<string> knownVariants = biomeType == Biome.BiomeType.Mesa
                    ? MesaKnownVariants
                    : RootsKnownVariants;
                // Examples: ["Default","CactusHell"] returns "CactusHell", ["Default","Foo"]
                // returns "Default", ["Foo"] returns "Foo", and an empty list returns "".
                foreach (string variant in activeVariants)
                {
                    if (knownVariants.Contains(variant))
                    {
                        return variant;
                    }
                }

                foreach (string variant in activeVariants)
                {
                    if (variant.Equals("Default", StringComparison.Ordinal))
                    {
                        return variant;
                    }
                }

                return activeVariants.Count > 0 ? activeVariants[0] : "";
            }

            List<string> variants = CollectActiveVariants<BiomeVariant>(
                biomeType,
                segmentRoot,
                occurrenceRoot,
                relativeActivation
            );
            return variants.Count > 0 ? variants[0] : "";
        }

        private static List<string> CollectActiveVariants<T>(
            Biome.BiomeType biomeType,
            Transform segmentRoot,
            Transform occurrenceRoot,
            bool relativeActivation
        ) where T : Component
        {
            List<string> variants = new List<string>();
            AddActiveVariants<T>(biomeType, segmentRoot, variants, relativeActivation);

            // The occurrence root is searched only when the segment root yields nothing and is a
            // different transform; since it contains the segment root, that search covers its
            // siblings too.
            if (variants.Count == 0 && occurrenceRoot != segmentRoot)
            {
                AddActiveVariants<T>(biomeType, occurrenceRoot, variants, relativeActivation);
            }

            return variants;
        }

        private static void AddActiveVariants<T>(
            Biome.BiomeType biomeType,
            Transform root,
            List<string> variants,
            bool relativeActivation
        ) where T : Component
        {
            // Includes inactive objects, so activity can be judged by the rule chosen below.
            foreach (T component in root.GetComponentsInChildren<T>(true))
            {
                // relativeActivation checks activeSelf on each object up to but not including
                // root; otherwise activeInHierarchy also counts ancestors above root.
                bool active = relativeActivation
                    ? IsActiveWithinTerrain(component.transform, root)
                    : component.gameObject.activeInHierarchy;
                if (!active)
                {
                    continue;
                }

                string variant = CleanVariant(component.name, biomeType);
                // Blank cleaned names and duplicates are skipped, so the first-seen order is kept.
                if (!string.IsNullOrWhiteSpace(variant) && !variants.Contains(variant))
                {
                    variants.Add(variant);
                }
            }
        }

        private static bool IsActiveWithinTerrain(Transform candidate, Transform terrain)
        {
            // Walks up the parents until it reaches terrain, so the terrain and its ancestors are
            // not checked; reaching the top of the hierarchy without meeting terrain returns
            // false.
            for (
                Transform transform = candidate;
                transform != terrain;
                transform = transform.parent
            )
            {
                if (!transform || !transform.gameObject.activeSelf)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Used on normal maps: Shrine, Volcano and Caldera have no variant, and other unlisted
        /// biome types try VariantObject first, then BiomeVariant.
        /// </summary>
        private static Component FindVariantActiveSelf(
            Biome.BiomeType biomeType,
            Transform segmentRoot,
            Transform occurrenceRoot
        )
        {
            switch (biomeType)
            {
                case Biome.BiomeType.Mesa:
                case Biome.BiomeType.Roots:
                    return FindSelectedComponentActiveSelf<VariantObject>(
                        segmentRoot,
                        occurrenceRoot
                    );
                case Biome.BiomeType.Jungle:
                case Biome.BiomeType.Airport:
                case Biome.BiomeType.Tropics:
                    return FindSelectedComponentActiveSelf<BiomeVariant>(
                        segmentRoot,
                        occurrenceRoot
                    );
                case Biome.BiomeType.Shrine:
                case Biome.BiomeType.Volcano:
                case Biome.BiomeType.Caldera:
                    return null;
                default:
                    // Broad lookup for unknown/custom biomes.
                    return FindVariantObjectOrBiomeVariantActiveSelf(
                        segmentRoot,
                        occurrenceRoot
                    );
            }
        }

        private static Component FindVariantObjectOrBiomeVariantActiveSelf(
            Transform segmentRoot,
            Transform occurrenceRoot
        )
        {
            Component variantObject = FindSelectedComponentActiveSelf<VariantObject>(
                segmentRoot,
                occurrenceRoot
            );
            return variantObject
                ?? FindSelectedComponentActiveSelf<BiomeVariant>(segmentRoot, occurrenceRoot);
        }

        private static T FindSelectedComponentActiveSelf<T>(
            Transform segmentRoot,
            Transform occurrenceRoot
        ) where T : Component
        {
            // A component on the segment root itself wins over any child, even if that object is
            // inactive.
            if (segmentRoot.TryGetComponent(out T selectedVariant))
            {
                return selectedVariant;
            }

            T segmentVariant = FindActiveSelfInChildren<T>(segmentRoot);
            if (segmentVariant != null)
            {
                return segmentVariant;
            }

            // The occurrence root is searched only if it is a distinct transform.
            return occurrenceRoot == segmentRoot
                ? null
                : FindActiveSelfInChildren<T>(occurrenceRoot);
        }

        private static T FindActiveSelfInChildren<T>(Transform root) where T : Component
        {
            // Returns the first component, in GetComponentsInChildren order, whose own object is
            // activeSelf, whatever the state of its ancestors.
            foreach (T component in root.GetComponentsInChildren<T>(true))
            {
                if (component.gameObject.activeSelf)
                {
                    return component;
                }
            }

            return null;
        }

        private static bool? CheckOpenTomb(
            Biome.BiomeType biomeType,
            Transform segmentRoot,
            Transform occurrenceRoot
        )
        {
            if (biomeType != Biome.BiomeType.Mesa)
            {
                return null;
            }

            // A missing tomb hierarchy is reported as closed (false) rather than unknown.
            return TryCheckOpenTomb(segmentRoot, occurrenceRoot, out bool openTomb)
                ? openTomb
                : false;
        }

        private static bool TryCheckOpenTomb(
            Transform segmentRoot,
            Transform occurrenceRoot,
            out bool openTomb
        )
        {
            openTomb = false;
            // Transform.Find follows the slash-separated path one child name at a time.
            Transform tombOptions = segmentRoot.Find(MesaTombPath);
            if (tombOptions == null && occurrenceRoot != segmentRoot)
            {
                tombOptions = occurrenceRoot.Find(
                    $"Desert_Segment/{MesaTombPath}"
                );
            }

            if (tombOptions == null || tombOptions.childCount == 0)
            {
                return false;
            }

            // Only the first layout child is inspected; exactly two children count as an open
            // tomb, and any other count as closed.
            Transform selectedLayout = tombOptions.GetChild(0);
            openTomb = selectedLayout.childCount == 2;
            return true;
        }

        private static string CleanVariant(string variant, Biome.BiomeType biome)
        {
            // Only Mesa and Roots names are rewritten; other biomes keep the raw object name.
            return biome switch
            {
                Biome.BiomeType.Mesa => CleanMesaVariant(variant),
                Biome.BiomeType.Roots => CleanRootsVariant(variant),
                _ => variant,
            };
        }

        private static string CleanMesaVariant(string variant)
        {
            // "NoVariant" becomes "Default", which FindGeneratedVariant treats as the fallback.
            if (variant.Equals("NoVariant", StringComparison.Ordinal))
            {
                return "Default";
            }

            // This spelling is rewritten so it matches the CactusHell entry in MesaKnownVariants.
            if (variant.Equals("CacusHell", StringComparison.Ordinal))
            {
                return "CactusHell";
            }

            return variant;
        }

        private static string CleanRootsVariant(string variant)
        {
            string[] words = variant.Split(new[] { ' ', '-' });
            // A single-word name is returned unchanged and not re-cased, so "clearcut" stays
            // "clearcut".
            if (words.Length <= 1)
            {
                return variant;
            }

            for (int i = 0; i < words.Length; i++)
            {
                string word = words[i];
                if (word.Length > 0)
                {
                    // Example: "Redwoods Deep-water" splits into ["Redwoods","Deep","water"],
                    // becomes ["", "Deep", "Water"] after title-casing and dropping ignored words,
                    // and joins to "DeepWater". Empty parts from doubled separators stay empty.
                    word = char.ToUpperInvariant(word[0]) + word.Substring(1).ToLowerInvariant();
                }

                if (RootsIgnoreInVariant.Contains(word))
                {
                    word = "";
                }

                words[i] = word;
            }

            return string.Join("", words);
        }
    }
}
