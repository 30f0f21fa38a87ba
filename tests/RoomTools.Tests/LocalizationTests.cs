/*
 * Checks UiLanguage.Resolve, which takes a preference and the game's locale. An explicit zh or en
 * wins over the locale, and Auto follows the locale whatever its case or region. Any other locale,
 * a null locale, or an unknown preference such as fr falls back to English.
 */
using RoomTools.Localization;
using Xunit;

namespace RoomTools.Tests;

public class LocalizationTests
{
    [Fact]
    public void ResolvesAPreferenceFollowsTheGameLocaleUnderAutoAndFallsBackToEnglish()
    {
        Assert.Same(UiLanguage.Chinese, UiLanguage.Resolve("zh", "en-US"));
        Assert.Same(UiLanguage.English, UiLanguage.Resolve("en", "zh-CN"));

        Assert.Same(UiLanguage.Chinese, UiLanguage.Resolve(UiLanguage.Auto, "zh-cn"));
        Assert.Same(UiLanguage.Chinese, UiLanguage.Resolve(UiLanguage.Auto, "zh"));
        Assert.Same(UiLanguage.English, UiLanguage.Resolve(UiLanguage.Auto, "en-US"));

        Assert.Same(UiLanguage.English, UiLanguage.Resolve(UiLanguage.Auto, "fr-FR"));
        Assert.Same(UiLanguage.English, UiLanguage.Resolve(UiLanguage.Auto, null));
        Assert.Same(UiLanguage.English, UiLanguage.Resolve("fr", "zh-CN"));
    }
}
