/*
 * Tests for the colour swatch in each list row's fourth cell. A left click on it opens a palette
 * popup, and a pick tints the live icon and shows on the swatch. "Original icon color" puts back
 * the icon's own tint. A bulk swatch tints every button but the gear and can be undone. The reveal
 * swatch appears only while revealable buttons are on and tints the revealed gear. Palette entries
 * are found by their tooltip, which is their hex.
 */
using System.Linq;
using SexyCalendar.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static SexyCalendar.Tests.Player;

namespace SexyCalendar.Tests
{
    /// <summary>Job 7: the colour swatches and their palette popup tint the live icons.</summary>
    public class IconColorTests
    {
        /// <summary>
        /// Palette entries whose tooltips are looked up to pick a colour.
        /// </summary>
        private const string Red = "#D25A5A";
        private const string Blue = "#5F9FCF";

        /// <summary>
        /// Reads the resolved tint, not the inline style, so inherited or default tints compare
        /// too.
        /// </summary>
        private static string Tint(VisualElement icon) => CalendarIconColors.ToHex(icon.resolvedStyle.unityBackgroundImageTintColor);

        /// <summary>A list row's colour swatch: the only child of its fourth cell (enabled, view 1, view 2, colour, name).</summary>
        private static VisualElement Swatch(VisualElement window, string name) => ListRow(window, name)[3][0];

        [Fact]
        public void PaletteColourTintsTheLiveIconAndOriginalPutsItsOwnTintBack()
        {
            var host = OpenedSettings();
            VisualElement window = SettingsWindow(host);
            // The row's stripe colour is recorded to check that opening the popup leaves it
            // unchanged.
            string stripe = CalendarIconColors.ToHex(ListRow(window, "Game speed 1").style.backgroundColor.value);

            PointerUp(Swatch(window, "Game speed 1"), 0);
            Assert.Contains("Choose button icon color", Texts(window));
            Assert.Equal(stripe, CalendarIconColors.ToHex(ListRow(window, "Game speed 1").style.backgroundColor.value));
            // Picking a colour closes the popup, which is checked by the missing "Close" text.
            Click(Walk(Text(window, "Close").parent).First(e => e.tooltip == Red));
            Assert.Null(Text(window, "Close"));
            Assert.Equal(Red, Tint(LiveIcon(host, "Play128")));
            // Other buttons keep the white tint.
            Assert.Equal("#FFFFFF", Tint(LiveIcon(host, "Pause128")));
            window = SettingsWindow(host);
            Assert.Equal(Red, CalendarIconColors.ToHex(Swatch(window, "Game speed 1").style.backgroundColor.value));

            PointerUp(Swatch(window, "Game speed 1"), 0);
            Click(Text(window, "Original icon color"));
            Assert.Null(Text(window, "Close"));
            // Original clears the inline tint (keyword Null) rather than setting a colour.
            Assert.Equal(StyleKeyword.Null, LiveIcon(host, "Play128").style.unityBackgroundImageTintColor.keyword);
            host.Unload();
        }

        [Fact]
        public void PopupClosesOnCloseOrAnUnchangedPickAndOriginalRestoresTheIconsOwnTint()
        {
            var host = OpenedSettings();
            VisualElement window = SettingsWindow(host);
            var own = new Color(0.5f, 0.6f, 0.7f, 1f);
            // The icon gets a tint of its own before any pick, so the test can see that Original
            // restores it rather than clearing it.
            LiveIcon(host, "Play128").style.unityBackgroundImageTintColor = own;

            // A right click (button 1) does not open the popup.
            PointerUp(Swatch(window, "Game speed 1"), 1);
            Assert.Null(Text(window, "Close"));
            PointerUp(Swatch(window, "Game speed 1"), 0);
            Click(Text(window, "Close"));
            Assert.Null(Text(window, "Close"));
            Assert.Equal(CalendarIconColors.ToHex(own), Tint(LiveIcon(host, "Play128")));

            PickColour(window, Swatch(window, "Game speed 1"), Red);
            PickColour(window, Swatch(SettingsWindow(host), "Game speed 1"), Blue);
            Assert.Equal(Blue, Tint(LiveIcon(host, "Play128")));
            window = SettingsWindow(host);
            // Blue is already the colour, so the popup closes without a change.
            PickColour(window, Swatch(window, "Game speed 1"), Blue);
            Assert.Null(Text(window, "Close"));
            PointerUp(Swatch(window, "Game speed 1"), 0);
            Click(Text(window, "Original icon color"));
            // Original returns the icon's own tint from before the first pick, not white.
            Assert.Equal(CalendarIconColors.ToHex(own), Tint(LiveIcon(host, "Play128")));
            host.Unload();
        }

        [Fact]
        public void BulkSwatchTintsEveryButtonButTheGearAndCanBeUndone()
        {
            var host = OpenedSettings();
            VisualElement window = SettingsWindow(host);
            PickColour(window, Swatch(window, "Game speed 1"), Red);
            window = SettingsWindow(host);

            // The bulk swatch is found by its tooltip ending.
            PickColour(window, Walk(window).First(e => e.tooltip?.EndsWith("to every calendar button") == true), Blue);
            string[] icons = { "Pause128", "Play128", "FastForward128", "FastFastForward128", "FastFastFastForward128" };
            Assert.All(icons, icon => Assert.Equal(Blue, Tint(LiveIcon(host, icon))));
            // The gear's innermost element is expected to stay white.
            Assert.Equal("#FFFFFF", Tint(Walk(Gear(host)).Last()));
            window = SettingsWindow(host);
            Assert.Equal(Blue, CalendarIconColors.ToHex(Swatch(window, "Toggle pause").style.backgroundColor.value));

            PointerUp(Text(window, "Undo last bulk change"), 0);
            // Undo returns each button to its own tint before the bulk pick: Play128 to Red and
            // the rest to white.
            Assert.Equal(Red, Tint(LiveIcon(host, "Play128")));
            Assert.All(icons.Where(icon => icon != "Play128"), icon => Assert.Equal("#FFFFFF", Tint(LiveIcon(host, icon))));
            window = SettingsWindow(host);
            // A swatch with no colour chosen shows "Original icon color" as its tooltip.
            Assert.Equal("Original icon color", Swatch(window, "Toggle pause").tooltip);
            Assert.Contains("Applies to all calendar buttons", Texts(window));
            host.Unload();
        }

        [Fact]
        public void RevealSwatchShowsOnlyWithRevealableButtonsAndTintsTheRevealedGear()
        {
            var host = OpenedSettings();
            // The reveal swatch is absent while revealable buttons are off.
            Assert.Null(Text(SettingsWindow(host), "Icon color on reveal"));
            // The enabling checkbox is the first child of its label's parent.
            Click(Text(SettingsWindow(host), "Enable revealable calendar buttons").parent[0]);
            VisualElement window = SettingsWindow(host);
            VisualElement gearIcon = Walk(Gear(host)).Last();
            // Once revealable buttons are on, the gear takes the default revealed colour.
            Assert.Equal(CalendarIconColors.DefaultRevealedColorHex, Tint(gearIcon));

            PointerUp(Text(window, "Icon color on reveal").parent[0], 0);
            // The reveal popup offers no "Original icon color" entry.
            Assert.Null(Text(window, "Original icon color"));
            Click(Walk(Text(window, "Close").parent).First(e => e.tooltip == Red));
            Assert.Equal(Red, Tint(gearIcon));
            Assert.Equal(Red, CalendarIconColors.ToHex(Text(SettingsWindow(host), "Icon color on reveal").parent[0].style.backgroundColor.value));
            // After a gear click the gear's tint is white again.
            Click(Gear(host));
            Assert.Equal("#FFFFFF", Tint(gearIcon));
            host.Unload();
        }
    }
}
