using System.Collections.Generic;
using UnityEngine;

namespace ClimbInfoTracker.Compatibility;

/// <summary>
/// NotApplicable: the TFA mod is absent or its route is not for this scene. Unknown: the mod is
/// active but its route is not read yet. Ready: the route was read.
/// </summary>
internal enum TfaRouteStatus
{
	NotApplicable,
	Unknown,
	Ready
}

/// <summary>
/// One stage of the TFA route, in route order; Terrain is the stage's generated terrain root.
/// </summary>
internal sealed class TfaRouteStage
{
	internal Biome.BiomeType BiomeType { get; init; }
	internal string TitleKey { get; init; } = "";
	internal int SegmentIndex { get; init; }
	internal int ChainIndex { get; init; }
	internal Transform Terrain { get; init; }
}

/// <summary>
/// Stores the caller's list itself, so later changes to that list show through Stages.
/// </summary>
internal sealed class TfaRouteProjection
{
	internal IReadOnlyList<TfaRouteStage> Stages { get; }

	internal TfaRouteProjection(List<TfaRouteStage> stages)
	{
		Stages = stages;
	}
}
