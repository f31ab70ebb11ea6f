/*
 * Turns stored colour strings into colours and canonical hex, and offers a fixed palette, using
 * only UnityEngine's ColorUtility.
 */
using UnityEngine;

namespace SexyCalendar;

/// <summary>Pure icon-colour choices. They can be tested without UI Toolkit.</summary>
internal static class CalendarIconColors
{
    /// <summary>
    /// Same colour as the first palette entry; NormalizeHex falls back to it.
    /// </summary>
    internal const string DefaultRevealedColorHex = "#F1C240";

    /// <summary>The curated swatch palette.</summary>
    internal static readonly Color[] Palette =
    {
        new Color32(241, 194, 64, 255),  // Original gold.
        new Color32(255, 255, 255, 255), // Clean white.
        new Color32(95, 207, 133, 255),  // Green.
        new Color32(232, 160, 95, 255),  // Orange.
        new Color32(95, 159, 207, 255),  // Cool blue.
        new Color32(207, 95, 159, 255),  // Pink.
        new Color32(207, 199, 95, 255),  // Chartreuse.
        new Color32(160, 130, 210, 255), // Lavender.
        new Color32(75, 200, 185, 255),  // Teal.
        new Color32(210, 90, 90, 255),   // Red.
        new Color32(90, 200, 220, 255),  // Cyan.
        new Color32(165, 210, 85, 255),  // Lime.
        new Color32(235, 110, 85, 255),  // Coral.
        new Color32(95, 95, 215, 255),   // Indigo.
        new Color32(105, 215, 165, 255), // Mint.
        new Color32(115, 175, 235, 255), // Sky blue.
        new Color32(185, 155, 225, 255), // Lilac.
        new Color32(215, 95, 125, 255)   // Rose.
    };

    /// <summary>
    /// NormalizeHex always yields parseable text, so the literal gold is only a last-resort
    /// fallback.
    /// </summary>
    internal static Color ParseOrDefault(string? hex)
    {
        return ColorUtility.TryParseHtmlString(NormalizeHex(hex), out var color)
            ? color
            : new Color32(241, 194, 64, 255);
    }

    /// <summary>
    /// Parses any form ColorUtility accepts and re-emits it as uppercase #RRGGBB with alpha
    /// dropped; for example #abc becomes #AABBCC. Null, blank or unparseable input gives the
    /// default gold.
    /// </summary>
    internal static string NormalizeHex(string? hex)
    {
        return !string.IsNullOrWhiteSpace(hex)
            && ColorUtility.TryParseHtmlString(hex, out var color)
                ? ToHex(color)
                : DefaultRevealedColorHex;
    }

    /// <summary>
    /// Like NormalizeHex, but bad input gives null, meaning the icon has no colour of its own.
    /// </summary>
    internal static string? NormalizeOptionalHex(string? hex)
    {
        return !string.IsNullOrWhiteSpace(hex)
            && ColorUtility.TryParseHtmlString(hex, out var color)
                ? ToHex(color)
                : null;
    }

    internal static string ToHex(Color color) => "#" + ColorUtility.ToHtmlStringRGB(color);

    /// <summary>
    /// Compares 8-bit RGB channels after conversion to Color32 and ignores alpha, so floats that
    /// round to the same byte count as equal.
    /// </summary>
    internal static bool SameRgb(Color left, Color right)
    {
        Color32 a = left;
        Color32 b = right;
        return a.r == b.r && a.g == b.g && a.b == b.b;
    }
}
