/*
 * Checks PlayerIdentityCollector's identity rules through theory rows: TryNormalizeIdentity trims
 * platform and id, fixes the platform's casing, maps Steam to Windows and strips leading zeros
 * from a decimal id. It rejects anything that is not a plain positive decimal number fitting in 64
 * bits, or that has an unknown platform. TryGetSteamId accepts only the rows marked true, and
 * GetValidDisplayName blanks "[unknown]" or blank names only for Steam identities.
 */
using Xunit;

namespace ClimbInfoTracker.Tests;

public class IdentityRuleTests
{
    /// <summary>
    /// Also used with a leading zero or surrounding spaces, to show that normalization yields the
    /// same id.
    /// </summary>
    private const string SteamId = "76561198000000001";

    [Theory]
    [InlineData(" Windows ", " 0042 ", "Windows", "42")]
    [InlineData("xbox", "7", "Xbox", "7")]
    [InlineData("PLAYSTATION", "00000000000000000000123", "PlayStation", "123")]
    [InlineData("Steam", SteamId, "Windows", SteamId)]
    [InlineData(" steam ", "0" + SteamId, "Windows", SteamId)]
    public void TryNormalizeIdentityAcceptsKnownPlatformsWithDecimalIds(string platform, string userId,
        string expectedPlatform, string expectedUserId)
    {
        using var session = new Session();

        Assert.True(PlayerIdentityCollector.TryNormalizeIdentity(platform, userId, out string normalizedPlatform,
            out string normalizedUserId));

        Assert.Equal((expectedPlatform, expectedUserId), (normalizedPlatform, normalizedUserId));
    }

    [Theory]
    [InlineData("Windows", "0")]
    [InlineData("Windows", "000")]
    [InlineData("Windows", "-5")]
    [InlineData("Windows", "+5")]
    [InlineData("Windows", "4.2")]
    [InlineData("Windows", "1 000")]
    [InlineData("Windows", "0x1F")]
    [InlineData("Windows", "18446744073709551616")]
    [InlineData("Windows", null)]
    [InlineData(" ", "5")]
    [InlineData(null, "5")]
    [InlineData("UNKNOWN", "5")]
    [InlineData("Nintendo", "5")]
    [InlineData("0", "5")]
    [InlineData("9", "5")]
    [InlineData("Steam", "5")]
    [InlineData("Steam", "103582791429521409")]
    public void TryNormalizeIdentityRejectsInvalidIdentities(string platform, string userId)
    {
        using var session = new Session();

        Assert.False(PlayerIdentityCollector.TryNormalizeIdentity(platform, userId, out _, out _));
    }

    [Theory]
    [InlineData("Windows", SteamId, true)]
    [InlineData(" steam ", " " + SteamId, true)]
    [InlineData("Windows", "76561197960265728", false)]
    [InlineData("Windows", "103582791429521409", false)]
    [InlineData("Windows", "148618791998193665", false)]
    [InlineData("Windows", "85568392920039429", false)]
    [InlineData("Windows", "42", false)]
    [InlineData("Xbox", SteamId, false)]
    public void TryGetSteamIdAcceptsOnlyPublicIndividualAccounts(string platform, string userId, bool expected)
    {
        using var session = new Session();

        Assert.Equal(expected, PlayerIdentityCollector.TryGetSteamId(platform, userId, out _));
    }

    [Theory]
    [InlineData("Windows", SteamId, "[unknown]", "")]
    [InlineData("Steam", SteamId, "[UNKNOWN]", "")]
    [InlineData("Windows", SteamId, "  ", "")]
    [InlineData("Windows", SteamId, "Alice", "Alice")]
    [InlineData("Windows", "5", "[unknown]", "[unknown]")]
    [InlineData("Xbox", "5", "[unknown]", "[unknown]")]
    public void GetValidDisplayNameBlanksUnknownSteamNames(string platform, string userId, string name,
        string expected)
    {
        using var session = new Session();
        var player = new ClimbPlayerInfo { Platform = platform, PlatformUserId = userId, DisplayName = name };

        Assert.Equal(expected, PlayerIdentityCollector.GetValidDisplayName(player));
    }
}
