using System.Globalization;
using Taltenor.Core.CallKitCore;
using Taltenor.Core.Windows;
using Xunit;

namespace Taltenor.Tests.CoreUi;

public class WindowsTextTests
{
    /// <summary>
    /// Decimal units: 1,500 bytes rounds to a whole 2 KB, and 26,214,400 bytes reads 26.2 MB. Unit
    /// names and the decimal separator follow the culture.
    /// </summary>
    [Theory]
    [InlineData(0L, "en", "0 bytes")]
    [InlineData(999L, "en", "999 bytes")]
    [InlineData(1_500L, "en", "2 KB")]
    [InlineData(26_214_400L, "en", "26.2 MB")]
    [InlineData(26_214_400L, "fr", "26,2 Mo")]
    [InlineData(26_214_400L, "ru", "26,2 МБ")]
    [InlineData(2_500_000_000L, "de", "2,5 GB")]
    public void File_sizes_read_in_decimal_units_with_the_languages_separator(long bytes, string language, string expected)
    {
        Assert.Equal(expected, FileSizeText.String(bytes, CultureInfo.GetCultureInfo(language)));
    }

    [Theory]
    [InlineData("en", "Monday, 5 January", "Monday, 5 January 2026")]
    [InlineData("de", "Montag, 5. Januar", "Montag, 5. Januar 2026")]
    [InlineData("ru", "понедельник, 5 января", "понедельник, 5 января 2026\u202Fг.")]
    public void Meeting_dates_are_worded_in_the_locales_order(string language, string card, string field)
    {
        var date = new DateTimeOffset(2026, 1, 5, 14, 30, 0, TimeSpan.Zero);
        var culture = CultureInfo.GetCultureInfo(language);

        Assert.Equal(card + ", 14:30", MeetingTime.Card(date, culture, TimeZoneInfo.Utc));
        Assert.Equal(field, MeetingTime.DateField(date, culture, TimeZoneInfo.Utc));
        // The tile uses an upper-case month and a two-digit day.
        Assert.Equal(("JAN", "05"), MeetingTime.Tile(date, CultureInfo.GetCultureInfo("en"), TimeZoneInfo.Utc));
    }

    [Fact]
    public void A_failed_save_keeps_the_shot_in_review_and_says_so()
    {
        var shot = new BubbleShot("data:image/png;base64,AA==");
        // Countdown(1) plus Captured moves to review with the shot.
        var review = BubbleShotRules.Reduce(new BubbleShotState.Countdown(1), new BubbleShotEvent.Captured(shot));
        // A failed save stays in review, flagged, and stays active until dismissed.
        var failed = BubbleShotRules.Reduce(review, new BubbleShotEvent.SaveFailed());

        Assert.Equal(new BubbleShotState.Review(shot, IsSaving: false, HasFailed: true), failed);
        Assert.True(failed.IsActive);
        Assert.False(BubbleShotRules.Reduce(failed, new BubbleShotEvent.Dismiss()).IsActive);
    }
}
