/*
 * Tests for the discovery window that a middle click on the gear opens. The window lists every
 * live button with its row, class and visibility, its name and its tooltip. Refresh rescans so new
 * buttons appear, while Escape and a second middle click close the window. Hidden buttons are
 * reported as hidden.
 */
using System.Linq;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using SexyCalendar.Example;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.Tests
{
    public class DiscoveryWindowTests
    {
        private const string Title = "Adaptive Calendar Buttons - Discovery";

        [Fact]
        public void MiddleClickOnTheGearListsTheLiveButtonsAndRefreshRescans()
        {
            var host = new GameHost();
            host.RegisterMod("Weather Mod", typeof(DiscoveryWindowTests).Assembly);
            host.Load();
            host.Frames(5);
            VisualElement gear = Player.Gear(host);

            // Pointer button 2 is the middle button.
            Player.PointerUp(gear, 2);
            VisualElement window = Player.Window(host, Title);
            Assert.NotNull(window);
            var texts = Player.Texts(window).ToList();
            Assert.Contains("Button 1: row 1 | ButtonIconGlow | visible", texts);
            Assert.Contains("Name: Toggle pause", texts);
            Assert.Contains("Tooltip: Pause / resume (Space)", texts);
            Assert.Contains("Name: Adaptive Calendar Buttons", texts);
            // Six entries: the five native buttons plus the gear.
            Assert.Equal(6, texts.Count(t => t.StartsWith("Button ")));

            // A button another mod adds shows after Refresh, before the periodic rescan.
            int calls = 0;
            // The counter is asserted to be 0 at the end, so listing and rescanning never call a
            // button's click handler.
            host.SpeedRow.Add(new ButtonIconGlow("Assets/Weather.png", () => calls++).Tooltip("Forecast".AsLoc()));
            // The window does not pick up the new button by itself before Refresh.
            Assert.DoesNotContain("Name: Weather Mod", Player.Texts(Player.Window(host, Title)));
            Player.Click(Player.Text(Player.Window(host, Title), "Refresh"));
            texts = Player.Texts(Player.Window(host, Title)).ToList();
            Assert.Contains("Name: Weather Mod", texts);
            Assert.Contains("Tooltip: Forecast", texts);
            Assert.Equal(7, texts.Count(t => t.StartsWith("Button ")));

            // Escape in the frame it opened is declined; a second middle click closes it.
            Assert.False(host.PressEscape());
            Assert.NotNull(Player.Window(host, Title));
            Player.PointerUp(gear, 2);
            Assert.Null(Player.Window(host, Title));

            // Reopened, Escape a frame later closes it.
            Player.PointerUp(gear, 2);
            host.Frames(1);
            // After one frame, Escape is accepted and the window closes.
            Assert.True(host.PressEscape());
            Assert.Null(Player.Window(host, Title));
            Assert.Equal(0, calls);
            host.Unload();
        }

        [Fact]
        public void HiddenButtonsAreListedAsHidden()
        {
            GameHost host = Player.LoadedHost();
            // Hiding the first snapshot button must show as "hidden" in the listing, while the
            // second stays "visible".
            CalendarDiscovery.SetShown(CalendarDiscovery.Snapshot().Buttons[0], false);
            Player.PointerUp(Player.Gear(host), 2);
            var texts = Player.Texts(Player.Window(host, Title)).ToList();
            Assert.Contains("Button 1: row 1 | ButtonIconGlow | hidden", texts);
            Assert.Contains("Button 2: row 1 | ButtonIconGlow | visible", texts);
            host.Unload();
        }
    }
}
