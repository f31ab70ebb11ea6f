/*
 * Exercises the settings window, partly through the full example host and partly through a bare
 * VerticalWindowResizer on a runtime panel. It checks which gear clicks open and close the window
 * under each reveal mode. It checks that Escape closes the window only from the frame after it
 * opens. Saved heights are checked for the 572 floor and for the 0.68 screen-ratio cap, which on a
 * 1080-high screen is 734.4. The stored height must also return on the next load. Grip and Drag
 * locate the grip by element name and replay a pointer down, move and up sequence using one
 * pointer id.
 */
using System.Linq;
using SexyCalendar.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.Tests
{
    /// <summary>Job 3: the settings window, its Escape handling and its resize grip.</summary>
    public class SettingsWindowTests
    {
        /// <summary>
        /// The PlayerPrefs key that holds the settings JSON; the saved-height test writes it
        /// directly before loading.
        /// </summary>
        private const string SettingsKey = "ralsaVik.AdaptiveCalendarUi.GlobalSettings.v1";

        /// <summary>
        /// First throws if no element has this name, so a renamed grip fails the test loudly
        /// instead of skipping the drag.
        /// </summary>
        private static VisualElement Grip(VisualElement window) =>
            Player.Walk(window).First(e => e.name == "AdaptiveCalendarUi_VerticalResizeGrip");

        /// <summary>
        /// All three events carry the same pointer id, because the resizer follows only the pointer
        /// that pressed, as the last test shows.
        /// </summary>
        private static void Drag(VisualElement grip, float dy, int pointerId = 7)
        {
            float y = grip.worldBound.y;
            grip.SendEvent(new PointerDownEvent { pointerId = pointerId, position = new Vector2(0f, y) });
            grip.SendEvent(new PointerMoveEvent { pointerId = pointerId, position = new Vector2(0f, y + dy) });
            grip.SendEvent(new PointerUpEvent { pointerId = pointerId, position = new Vector2(0f, y + dy) });
        }

        [Fact]
        public void GearOpensAndClosesTheWindowEscapeClosesItAndTheGripResizesAndSavesIt()
        {
            GameHost host = Player.LoadedHost();
            VisualElement gear = Player.Gear(host);
            Player.Click(gear);
            VisualElement window = Player.SettingsWindow(host);
            Assert.NotNull(window);
            // 572 is the default height and also the minimum.
            Assert.Equal(572f, window.resolvedStyle.height);
            Player.Click(gear);
            Assert.Null(Player.SettingsWindow(host));

            Player.Click(gear);
            // One frame lets layout run, so worldBound gives the grip a real position before
            // dragging.
            host.Frames(1);
            Drag(Grip(window), 100f);
            // Worked through: 572 + 100 = 672, and the new height is both applied and saved to
            // preferences.
            Assert.Equal(672f, window.resolvedStyle.height);
            Assert.Equal(672f, CalendarPreferences.SettingsWindowHeight);
            Drag(Grip(window), 1000f);
            // Dragging 1000 px further is capped at 0.68 of the 1080 screen height, which is
            // 734.4.
            Assert.Equal(1080f * 0.68f, window.resolvedStyle.height, 3);
            Assert.Equal(1080f * 0.68f, CalendarPreferences.SettingsWindowHeight, 3);

            // PressEscape returns true when the key was consumed by closing the window.
            Assert.True(host.PressEscape());
            Assert.Null(Player.SettingsWindow(host));
            host.Unload();
        }

        [Fact]
        public void WhichClickTogglesTheWindowDependsOnTheRevealMode()
        {
            GameHost host = Player.LoadedHost();
            VisualElement gear = Player.Gear(host);
            // With revealable off, button 1 on the gear does nothing; only the primary click opens
            // the window.
            Player.PointerUp(gear, 1);
            Assert.Null(Player.SettingsWindow(host));

            Player.Click(gear);
            Player.Click(Player.Text(Player.SettingsWindow(host), "Enable revealable calendar buttons").parent[0]);
            // Once revealable is on in On Click mode, the primary click switches views instead, so
            // the window stays open.
            Player.Click(gear);
            Assert.NotNull(Player.SettingsWindow(host));
            // Button 1 now opens and closes the window instead.
            Player.PointerUp(gear, 1);
            Assert.Null(Player.SettingsWindow(host));
            Player.PointerUp(gear, 1);
            Assert.NotNull(Player.SettingsWindow(host));

            Player.Click(Player.Text(Player.SettingsWindow(host), "On Hover"));
            // Under On Hover, hover handles the views, so the primary click toggles the window
            // again while button 1 still works too.
            Player.Click(gear);
            Assert.Null(Player.SettingsWindow(host));
            Player.Click(gear);
            Assert.NotNull(Player.SettingsWindow(host));
            Player.PointerUp(gear, 1);
            Assert.Null(Player.SettingsWindow(host));
            host.Unload();
        }

        [Fact]
        public void EscapeIsIgnoredInTheOpeningFrameAndClosesTheWindowAFrameLater()
        {
            GameHost host = Player.LoadedHost();
            Player.Click(Player.Gear(host));
            // The Escape press in the frame that opened the window is not consumed, so the window
            // is not closed by that same press.
            Assert.False(host.PressEscape());
            Assert.NotNull(Player.SettingsWindow(host));
            host.Frames(1);
            Assert.True(host.PressEscape());
            Assert.Null(Player.SettingsWindow(host));
            // With no window open, Escape is not consumed.
            Assert.False(host.PressEscape());
            host.Unload();
        }

        [Fact]
        public void SavedHeightIsNeverBelow572IsClampedToTheScreenAndComesBackOnTheNextLoad()
        {
            float OpenedHeight(GameHost host, string saved)
            {
                // Writes a versioned settings JSON holding only the height, then loads so the host
                // reads it.
                PlayerPrefs.SetString(SettingsKey, "{\"Version\":4,\"SettingsWindowHeight\":" + saved + "}");
                host.Load();
                host.Frames(5);
                Player.Click(Player.Gear(host));
                return Player.SettingsWindow(host).resolvedStyle.height;
            }

            var first = new GameHost();
            // A saved 400 is raised to the 572 floor.
            Assert.Equal(572f, OpenedHeight(first, "400"));
            first.Unload();

            var second = new GameHost();
            Assert.Equal(1000f, OpenedHeight(second, "1000"));
            second.Frames(1);
            // The first open keeps the saved 1000; one frame later it is clamped to 1080 × 0.68 =
            // 734.4.
            Assert.Equal(734.4f, Player.SettingsWindow(second).resolvedStyle.height, 3);
            second.Unload();

            // freshEngine: false and no new PlayerPrefs write, so this load reads what the second
            // host stored: the clamped height was saved back.
            var third = new GameHost(freshEngine: false);
            third.Load();
            third.Frames(5);
            Player.Click(Player.Gear(third));
            Assert.Equal(734.4f, Player.SettingsWindow(third).resolvedStyle.height, 3);
            third.Unload();
        }

        [Fact]
        public void GripDragStaysBetween572AndThePanelRatioAndTheRoomUnderTheGrip()
        {
            var panel = new RuntimePanel(1920f, 1080f);
            var window = new VisualElement();
            window.style.position = Position.Absolute;
            panel.visualTree.Add(window);
            float committed = 0f;
            // The two callbacks separate applying a height during a drag from committing it;
            // committed records the last commit.
            var resizer = new VerticalWindowResizer(window, h => window.style.height = h, h => committed = h, 600f);
            window.Add(resizer.Grip);

            // An upward drag of 500 px asks for far less than 572, so the height is held at the
            // floor and that value is committed.
            Drag(resizer.Grip, -500f);
            Assert.Equal(572f, window.resolvedStyle.height);
            Assert.Equal(572f, committed);

            // The grip's bottom at 924 leaves 1080 - 12 - 924 = 144 to grow.
            window.style.top = 900f;
            Drag(resizer.Grip, 900f);
            // Worked through: 572 + 144 = 716, the room below the grip, well short of the 734.4
            // ratio cap.
            Assert.Equal(716f, window.resolvedStyle.height);

            window.style.top = 0f;
            Drag(resizer.Grip, 900f);
            // With the window at the top there is room for more, so the ratio cap 1920×1080 → 1080
            // × 0.68 = 734.4 is the limit.
            Assert.Equal(734.4f, window.resolvedStyle.height, 3);
            Assert.Equal(734.4f, committed, 3);

            // Moves of another pointer do not drag.
            float y = resizer.Grip.worldBound.y;
            // Pointer 1 presses and pointer 2 moves; the height must stay put.
            resizer.Grip.SendEvent(new PointerDownEvent { pointerId = 1, position = new Vector2(0f, y) });
            resizer.Grip.SendEvent(new PointerMoveEvent { pointerId = 2, position = new Vector2(0f, y - 100f) });
            Assert.Equal(734.4f, window.resolvedStyle.height, 3);
        }
    }
}
