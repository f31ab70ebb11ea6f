/*
 * Drives the mod's example host through simulated clicks, pointer events and frame steps to check
 * the two revealable views. It checks how the calendar speed row switches between them.
 * WithTwoViews builds the shared setup: it loads a host, turns revealable buttons on and sets the
 * view columns. Each test then compares the shown row against View1 or View2. Under On Click, a
 * gear click flips views and the gear tint shows which one is up. Under On Hover, pointer enter
 * reveals View2 and leave restores View1 after a delay. Every test ends with Unload.
 */
using SexyCalendar.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.Tests
{
    /// <summary>Job 5: the two views, switched by a gear click (On Click) or by hovering the row (On Hover).</summary>
    public class RevealableViewTests
    {
        /// <summary>
        /// Icon names expected in the shown row for the at-rest view, in display order.
        /// </summary>
        private static readonly string[] View1 = { "Pause128", "Play128", "Calendar_Time" };
        /// <summary>
        /// Icon names for the revealed view; Calendar_Time is in both views, so it is always
        /// visible.
        /// </summary>
        private static readonly string[] View2 = { "Play128", "FastForward128", "FastFastForward128", "FastFastFastForward128", "Calendar_Time" };

        /// <summary>Opens the settings, enables revealable buttons and checks pause and speed 1 only for View 1, all but pause for View 2.</summary>
        private static GameHost WithTwoViews()
        {
            // The toggles are clicked rather than set, so the resulting state depends on the
            // host's defaults; the row assertions in the tests confirm it.
            GameHost host = Player.LoadedHost();
            Player.Click(Player.Gear(host));
            // The click goes to the first child of the label's parent, the control next to the
            // text, because clicking the label itself would not toggle it.
            Player.Click(Player.Text(Player.SettingsWindow(host), "Enable revealable calendar buttons").parent[0]);
            foreach (string name in new[] { "Game speed 2", "Game speed 3", "Game speed 4\u201320" })
            {
                Player.Click(Player.Toggle(host, name, 1));
            }
            Player.Click(Player.Toggle(host, "Toggle pause", 2));
            return host;
        }

        /// <summary>
        /// ToHtmlStringRGB drops alpha, so an untinted gear reads as "FFFFFF".
        /// </summary>
        private static string GearTint(GameHost host) =>
            ColorUtility.ToHtmlStringRGB(Player.Gear(host)[0].resolvedStyle.unityBackgroundImageTintColor);

        /// <summary>
        /// The cast to EventBase gives both branches of the conditional one type, because
        /// PointerEnterEvent and PointerLeaveEvent share no closer base.
        /// </summary>
        private static void Hover(GameHost host, bool enter) =>
            host.SpeedRow.RootElement.SendEvent(enter ? new PointerEnterEvent() : (EventBase)new PointerLeaveEvent());

        [Fact]
        public void GearClickSwitchesViewsAndHoverRevealsWithTheGearTintedWhileRevealed()
        {
            GameHost host = WithTwoViews();
            string chosen = ColorUtility.ToHtmlStringRGB(CalendarPreferences.RevealedIconColor);
            Assert.Equal(View2, Player.ShownRow(host));
            Assert.Equal(chosen, GearTint(host));
            Player.Click(Player.Gear(host));
            Assert.Equal(View1, Player.ShownRow(host));
            Assert.Equal("FFFFFF", GearTint(host));
            Player.Click(Player.Gear(host));
            Assert.Equal(View2, Player.ShownRow(host));

            Player.Click(Player.Text(Player.SettingsWindow(host), "On Hover"));
            Assert.Equal(View1, Player.ShownRow(host));
            Assert.Equal("FFFFFF", GearTint(host));
            Hover(host, true);
            Assert.Equal(View2, Player.ShownRow(host));
            Assert.Equal(chosen, GearTint(host));
            Hover(host, false);
            // Eleven frames are enough to pass the leave delay; the next test shows ten are not.
            host.Frames(11);
            Assert.Equal(View1, Player.ShownRow(host));
            Assert.Equal("FFFFFF", GearTint(host));
            host.Unload();
        }

        [Fact]
        public void LeavingRestoresAtRestOnlyAfter180MsAndReenteringCancelsIt()
        {
            GameHost host = WithTwoViews();
            Player.Click(Player.Text(Player.SettingsWindow(host), "On Hover"));
            Hover(host, true);
            Hover(host, false);
            // Ten frames still fall short of the 180 ms delay, so the revealed view is still up.
            host.Frames(10);
            Assert.Equal(View2, Player.ShownRow(host));
            host.Frames(1);
            Assert.Equal(View1, Player.ShownRow(host));

            Hover(host, true);
            Hover(host, false);
            // Re-entering partway through the delay must cancel the pending restore; thirty more
            // frames then prove it never fires.
            host.Frames(5);
            Hover(host, true);
            host.Frames(30);
            Assert.Equal(View2, Player.ShownRow(host));

            Hover(host, false);
            // A single 0.2 s frame restores the view, so the delay is measured in elapsed time,
            // not in a frame count.
            host.Frames(1, 0.2f);
            Assert.Equal(View1, Player.ShownRow(host));
            host.Unload();
        }

        [Fact]
        public void HoverIsIgnoredOnClickAndViewsApplyOnlyWhileRevealableIsOnUnderTheEnabledColumn()
        {
            GameHost host = WithTwoViews();
            // The default mode is On Click, so hover does nothing: twenty frames later View2 is
            // still shown.
            Hover(host, true);
            Hover(host, false);
            host.Frames(20);
            Assert.Equal(View2, Player.ShownRow(host));

            // Column 0 is the enabled column; clearing speed 3 there hides its icon even while it
            // is ticked for the revealed view.
            Player.Click(Player.Toggle(host, "Game speed 3", 0));
            Assert.DoesNotContain("FastFastForward128", Player.ShownRow(host));
            Player.Click(Player.Toggle(host, "Game speed 3", 0));
            Player.Click(Player.BulkToggle(host, 1));
            Player.Click(Player.BulkToggle(host, 1));
            Player.Click(Player.Gear(host));
            // After the bulk clicks and a gear click, only Calendar_Time is left in the shown row.
            Assert.Equal(new[] { "Calendar_Time" }, Player.ShownRow(host));

            Player.Click(Player.Text(Player.SettingsWindow(host), "Enable revealable calendar buttons").parent[0]);
            // With revealable off, the row shows every enabled button: the six distinct icons
            // across both views.
            Assert.Equal(6, Player.ShownRow(host).Count);
            Player.Click(Player.Toggle(host, "Game speed 1", 1));
            // View columns ignore clicks while revealable is off, so the checkbox stays unticked.
            Assert.False(Player.IsChecked(Player.Toggle(host, "Game speed 1", 1)));
            host.Unload();
        }
    }
}
