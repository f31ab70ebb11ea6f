/*
 * Checks the colour text rules. NormalizeHex gives upper-case #RRGGBB, drops alpha, accepts colour
 * names and falls back to the default revealed colour. NormalizeOptionalHex gives null for missing
 * or bad input. SameRgb compares colours without alpha.
 */
using SexyCalendar;
using UnityEngine;
using Xunit;

namespace SexyCalendar.Tests
{
    public class IconColorRuleTests
    {
        [Fact]
        public void ValidColoursNormaliseToUpperCaseRgbAndInvalidOnesFallBack()
        {
            Assert.Equal("#A1B2C3", CalendarIconColors.NormalizeHex("#a1b2c3"));
            // An 8-digit value keeps only its RGB part.
            Assert.Equal("#A1B2C3", CalendarIconColors.NormalizeHex("#a1b2c380"));
            Assert.Equal("#FF0000", CalendarIconColors.NormalizeHex("red"));
            Assert.Equal(CalendarIconColors.DefaultRevealedColorHex, CalendarIconColors.NormalizeHex("  "));
            // A 5-digit value is neither 3, 6 nor 8 digits, so it falls back.
            Assert.Equal(CalendarIconColors.DefaultRevealedColorHex, CalendarIconColors.NormalizeHex("#12345"));
            // The 3-digit short form expands each digit, so 0f0 becomes 00FF00.
            Assert.Equal("#00FF00", CalendarIconColors.NormalizeOptionalHex("#0f0"));
            Assert.Null(CalendarIconColors.NormalizeOptionalHex(null));
            Assert.Null(CalendarIconColors.NormalizeOptionalHex("not a colour"));
            // ParseOrDefault also falls back on bad input, to the colour with this hex.
            Assert.Equal("#F1C240", CalendarIconColors.ToHex(CalendarIconColors.ParseOrDefault("bogus")));
        }

        [Fact]
        public void SameRgbIgnoresAlpha()
        {
            // Only alpha differs (1 against 0.2), so the colours count as the same.
            Assert.True(CalendarIconColors.SameRgb(new Color(1f, 0.5f, 0f, 1f), new Color(1f, 0.5f, 0f, 0.2f)));
            // A green difference of 0.02 already counts as different.
            Assert.False(CalendarIconColors.SameRgb(new Color(1f, 0.5f, 0f), new Color(1f, 0.52f, 0f)));
        }
    }
}
