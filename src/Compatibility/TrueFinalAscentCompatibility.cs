using System.Collections.Generic;
using System.Runtime.CompilerServices;
using BepInEx.Bootstrap;
using TrueFinalAscent;
using UnityEngine.SceneManagement;

namespace ClimbInfoTracker.Compatibility;

/// <summary>
/// Reads the TFA mod's route as a soft dependency: the mod's types are only touched in the
/// NoInlining methods, after Loaded is true. The projection's stage list is kept for the scene and
/// refilled on every read, so holders of the projection see the latest route.
/// </summary>
internal sealed class TrueFinalAscentCompatibility
{
	private const string PluginId = "com.CptPICHU.peak.truefinalascent";
	private const string AirportScene = "Airport";
	private readonly List<TfaRouteStage> _stages = new List<TfaRouteStage>();
	private TfaRouteProjection _projection;

	internal static bool Loaded => Chainloader.PluginInfos.ContainsKey(PluginId);

	internal void Reset()
	{
		_stages.Clear();
		_projection = null;
	}

	/// <summary>
	/// The stage index is -1 once the peak is reached, or when the player is in no stage.
	/// </summary>
	internal TfaRouteStatus ReadRoute(Scene scene, MapHandler mapHandler, bool reachedPeak,
		out TfaRouteProjection projection, out int currentStageIndex)
	{
		projection = null;
		currentStageIndex = -1;
		if (!Loaded || mapHandler == null || scene.name == AirportScene)
		{
			return TfaRouteStatus.NotApplicable;
		}

		return ReadRouteNoInlining(scene, reachedPeak, out projection, out currentStageIndex);
	}

	internal bool TryGetMapSeed(out int seed)
	{
		seed = 0;
		return Loaded && TryGetMapSeedNoInlining(out seed);
	}

	internal bool TryGetApocalypseEnabled(out bool enabled)
	{
		enabled = false;
		return Loaded && TryGetApocalypseEnabledNoInlining(out enabled);
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private TfaRouteStatus ReadRouteNoInlining(Scene scene, bool reachedPeak,
		out TfaRouteProjection projection, out int currentStageIndex)
	{
		projection = null;
		currentStageIndex = -1;
		TfaRoute route = TfaRoute.Current;
		if (route == null || route.gameObject.scene != scene)
		{
			return TfaRouteStatus.NotApplicable;
		}

		if (route.stages == null || route.stages.Count == 0)
		{
			return TfaRouteStatus.Unknown;
		}

		_stages.Clear();
		foreach (TfaStage stage in route.stages)
		{
			_stages.Add(new TfaRouteStage
			{
				BiomeType = stage.biome,
				TitleKey = stage.titleKey ?? "",
				SegmentIndex = stage.segmentIndex,
				ChainIndex = stage.chainIndex,
				Terrain = stage.terrain
			});
		}

		_projection ??= new TfaRouteProjection(_stages);
		projection = _projection;
		if (!reachedPeak && route.currentStage >= 0 && route.currentStage < _stages.Count)
		{
			currentStageIndex = route.currentStage;
		}

		return TfaRouteStatus.Ready;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool TryGetMapSeedNoInlining(out int seed)
	{
		seed = 0;
		TfaRoute route = TfaRoute.Current;
		if (route == null || route.stages == null || route.stages.Count == 0)
		{
			return false;
		}

		seed = route.seed;
		return true;
	}

	[MethodImpl(MethodImplOptions.NoInlining)]
	private static bool TryGetApocalypseEnabledNoInlining(out bool enabled)
	{
		TrueFinalAscentPlugin plugin = TrueFinalAscentPlugin.Instance;
		enabled = plugin != null && plugin.apocalypse;
		return plugin != null;
	}
}
