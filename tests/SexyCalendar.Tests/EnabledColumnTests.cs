/*
 * Tests for column 0 of the settings list, which shows or hides single buttons, and for the bulk
 * toggle that flips them all. They also check that the bulk change can be undone until another
 * edit or a close and reopen drops the undo link. The gear has no toggles, and a hidden button
 * that the game sets visible is hidden again.
 */
using SexyCalendar.Example;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.Tests
{
    /// <summary>Job 4: the settings window's Enabled column, its bulk toggle and the bulk undo.</summary>
    public class EnabledColumnTests
    {
        private const string Footer = "Applies to all calendar buttons";
        private const string Undo = "Undo last bulk change";

        [Fact]
        public void EnabledTogglesHideAndShowButtonsOneOrAllAndUndoRestoresTheBulkChange()
        {
            GameHost host = Player.OpenedSettings();
            Player.Click(Player.Toggle(host, "Game speed 1", 0));
            // Play128 is gone and the gear's Calendar_Time icon stays.
            Assert.Equal(new[] { "Pause128", "FastForward128", "FastFastForward128", "FastFastFastForward128", "Calendar_Time" }, Player.ShownRow(host));
            Assert.False(Player.IsChecked(Player.Toggle(host, "Game speed 1", 0)));
            Player.Click(Player.Toggle(host, "Game speed 1", 0));
            // Six icons: five natives plus the gear.
            Assert.Equal(6, Player.ShownRow(host).Count);

            Player.Click(Player.BulkToggle(host, 0));
            // Bulk off hides every button but the gear.
            Assert.Equal(new[] { "Calendar_Time" }, Player.ShownRow(host));
            Player.PointerUp(Player.Text(Player.SettingsWindow(host), Undo), 0);
            Assert.Equal(6, Player.ShownRow(host).Count);
            Assert.NotNull(Player.Text(Player.SettingsWindow(host), Footer));
            host.Unload();
        }

        [Fact]
        public void UndoRestoresThePriorStateAndIsDroppedByAnEditOrByClosing()
        {
            GameHost host = Player.OpenedSettings();
            // With speed 1 hidden the state is mixed, and the bulk toggle then shows all six.
            Player.Click(Player.Toggle(host, "Game speed 1", 0));
            Player.Click(Player.BulkToggle(host, 0));
            Assert.Equal(6, Player.ShownRow(host).Count);
            // Undo brings back the state before the bulk change, with speed 1 hidden again.
            Player.PointerUp(Player.Text(Player.SettingsWindow(host), Undo), 0);
            Assert.DoesNotContain("Play128", Player.ShownRow(host));

            // From the mixed state the first bulk toggle shows all and the second hides all.
            // Showing pause alone afterwards then drops the undo link and leaves only Pause128 and
            // the gear.
            Player.Click(Player.BulkToggle(host, 0));
            Player.Click(Player.BulkToggle(host, 0));
            Player.Click(Player.Toggle(host, "Toggle pause", 0));
            Assert.Null(Player.Text(Player.SettingsWindow(host), Undo));
            Assert.Equal(new[] { "Pause128", "Calendar_Time" }, Player.ShownRow(host));

            Player.Click(Player.BulkToggle(host, 0));
            // Closing and reopening with the gear also drops the undo link.
            Player.Click(Player.Gear(host));
            Player.Click(Player.Gear(host));
            Assert.Null(Player.Text(Player.SettingsWindow(host), Undo));
            host.Unload();
        }

        [Fact]
        public void GearRowHasNoTogglesAndAHiddenButtonTheGameShowsIsHiddenAgain()
        {
            GameHost host = Player.OpenedSettings();
            // Columns 0 to 2 (enabled, view 1, view 2) have no toggle on the gear's row.
            for (int column = 0; column < 3; column++)
            {
                Assert.Null(Player.Toggle(host, "Adaptive Calendar Buttons", column));
            }

            Player.Click(Player.Toggle(host, "Game speed 1", 0));
            // Stands in for the game showing the hidden button again. One frame later it must be
            // hidden.
            host.SpeedRow.RootElement[1].style.display = DisplayStyle.Flex;
            host.Frames(1);
            Assert.DoesNotContain("Play128", Player.ShownRow(host));
            host.Unload();
        }
    }
}
