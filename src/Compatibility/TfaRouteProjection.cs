using System.Collections.Generic;

namespace ClimbInfoTracker.Compatibility;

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
