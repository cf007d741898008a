using System.IO;
using Xunit;

namespace ClimbInfoTracker.Tests;

public class RecordingJobTests
{
    [Fact]
    public void StartingARunOutsideTheAirportOpensAnInProgressRecord()
    {
        using var session = new Session();
        Session.StartClimb(null, Session.Segment(Biome.BiomeType.Mesa, "TumblerHell", tombOpen: true));

        var record = Session.Record;
        Assert.Equal("InProgress", (string)record["Outcome"]);
        Assert.Equal("Level_1", (string)record["Level"]);
        Assert.Equal("Offline", (string)record["NetworkMode"]);
        Assert.False((bool)record["RunIdConfirmed"]);
        Assert.Equal("TumblerHell", (string)record["MapBiomes"][0]["Variant"]);
        Assert.True((bool)record["MapBiomes"][0]["OpenTomb"]);
    }
}
