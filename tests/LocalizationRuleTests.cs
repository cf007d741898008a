/*
 * Checks the plug-in's text tables through ClimbLocalization after the game language is set.
 * Languages without their own table fall back to English, Simplified Chinese has its own strings,
 * and every ClimbText key must resolve to non-blank text in both supported languages.
 */
using System;
using Xunit;

namespace ClimbInfoTracker.Tests;

public class LocalizationRuleTests
{
    [Theory]
    [InlineData(LocalizedText.Language.English)]
    [InlineData(LocalizedText.Language.French)]
    [InlineData(LocalizedText.Language.Japanese)]
    public void ALanguageWithoutATableShowsEnglish(LocalizedText.Language language)
    {
        using var session = new Session();
        GameHost.SetLanguage(language);

        Assert.Equal("CLIMB RECORDS", ClimbLocalization.Get(ClimbText.Button));
        // Format fills the summary with 1 shown, 2 in total and 3 summits.
        Assert.Equal("Showing 1 / 2 records | 3 summits", ClimbLocalization.Format(ClimbText.Summary, 1, 2, 3));
    }

    [Fact]
    public void SimplifiedChineseShowsItsOwnText()
    {
        using var session = new Session();
        GameHost.SetLanguage(LocalizedText.Language.SimplifiedChinese);

        Assert.Equal("攀爬记录", ClimbLocalization.Get(ClimbText.Button));
        Assert.Equal("显示 1 / 2 条 | 登顶 3 条", ClimbLocalization.Format(ClimbText.Summary, 1, 2, 3));
    }

    [Theory]
    [InlineData(LocalizedText.Language.English)]
    [InlineData(LocalizedText.Language.SimplifiedChinese)]
    public void EveryTextHasAnEntry(LocalizedText.Language language)
    {
        using var session = new Session();
        GameHost.SetLanguage(language);

        foreach (ClimbText key in Enum.GetValues<ClimbText>())
        {
            // The key name is used as the failure message, so a missing entry names itself.
            Assert.False(string.IsNullOrWhiteSpace(ClimbLocalization.Get(key)), key.ToString());
        }
    }
}
