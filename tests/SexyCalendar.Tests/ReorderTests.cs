/*
 * Tests moving a selected settings-list row with the header arrows: selecting by left pointer-up,
 * the selected row's colour, the move's effect on the live speed row, the list and the saved entry
 * order, and when each arrow is enabled. Arrows are found by their arrow image, and its parent is
 * clicked. Colours are compared as hex strings of the row's inline background.
 */
using System.Linq;
using UnityEngine.UIElements;
using Xunit;
using static SexyCalendar.Tests.Player;

namespace SexyCalendar.Tests
{
    /// <summary>Job 6: select a row of the settings list, move it with the header arrows; the live row follows.</summary>
    public class ReorderTests
    {
        /// <summary>
        /// The selected row's background. Other rows keep alternating stripe colours.
        /// </summary>
        private const string Selected = "#4E7049";

        private static VisualElement Arrow(VisualElement window, string image) =>
            Walk(window).First(e => ShortName(e.resolvedStyle.backgroundImage.texture?.name) == image).parent;

        private static string Colour(VisualElement row) => CalendarIconColors.ToHex(row.style.backgroundColor.value);

        [Fact]
        public void SelectedRowMovesOnePlaceLaterInTheRowTheListAndTheSavedOrder()
        {
            var host = OpenedSettings();
            VisualElement window = SettingsWindow(host);
            // Game speed 1's unselected stripe. After the selection, Game speed 3, two rows away,
            // still shows it.
            string stripe = Colour(ListRow(window, "Game speed 1"));

            PointerUp(ListRow(window, "Game speed 1"), 0);
            Assert.Equal(Selected, Colour(ListRow(window, "Game speed 1")));
            Assert.Equal(stripe, Colour(ListRow(window, "Game speed 3")));
            Assert.NotEqual(Selected, Colour(ListRow(window, "Game speed 2")));
            Click(Arrow(window, "DownArrow128"));

            var visual = new[] { "Pause128", "FastForward128", "Play128", "FastFastForward128", "FastFastFastForward128", "Calendar_Time" };
            Assert.Equal(visual, ShownRow(host));
            window = SettingsWindow(host);
            Assert.Equal(new[] { "Toggle pause", "Game speed 2", "Game speed 1", "Game speed 3", "Game speed 4–20", "Adaptive Calendar Buttons" },
                ListNames(window));
            Assert.Equal(Selected, Colour(ListRow(window, "Game speed 1")));
            // Expanding left, the saved order is the visual order reversed (what the next load reads back).
            var names = CalendarDiscovery.Snapshot().Buttons.ToDictionary(b => b.StableId, b => b.Name);
            // With the default of expanding left, the names of the stored ids read as the list
            // order reversed.
            Assert.Equal(ListNames(window).AsEnumerable().Reverse(), CalendarPreferences.EntryIds.Select(id => names[id]));
            host.Unload();
        }

        [Fact]
        public void ArrowsAreDisabledWhereAMoveWouldDoNothing()
        {
            var host = OpenedSettings();
            VisualElement window = SettingsWindow(host);
            bool Up() => Arrow(SettingsWindow(host), "UpArrow128").enabledSelf;
            bool Down() => Arrow(SettingsWindow(host), "DownArrow128").enabledSelf;
            // With nothing selected, both arrows are disabled.
            Assert.False(Up() || Down());

            // Button 1 (not a left release) does not select the row.
            PointerUp(ListRow(window, "Toggle pause"), 1);
            Assert.NotEqual(Selected, Colour(ListRow(window, "Toggle pause")));
            PointerUp(ListRow(window, "Toggle pause"), 0);
            Assert.False(Up());
            Assert.True(Down());
            // Selecting a middle row moves the selection away from "Toggle pause" and enables both
            // arrows.
            PointerUp(ListRow(window, "Game speed 2"), 0);
            Assert.True(Up() && Down());
            Assert.NotEqual(Selected, Colour(ListRow(window, "Toggle pause")));

            PointerUp(ListRow(window, "Game speed 4–20"), 0);
            // Moving the last speed down takes it past the gear, so it ends the shown row and Down
            // becomes disabled.
            Click(Arrow(window, "DownArrow128"));
            Assert.Equal("FastFastFastForward128", ShownRow(host).Last());
            Assert.True(Up());
            Assert.False(Down());
            Click(Arrow(SettingsWindow(host), "DownArrow128"));
            // A second click on the disabled Down changes nothing.
            Assert.Equal("FastFastFastForward128", ShownRow(host).Last());
            host.Unload();
        }
    }
}
