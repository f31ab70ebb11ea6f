/*
 * Tests the settings window's two preset actions, "Reset to defaults" and "Apply Speed / Mod
 * layout", each taking effect only after its inline Confirm. The host also carries one registered
 * third-party button in the date row. Each test first changes order, visibility or colour with the
 * same clicks a player makes. It then checks the live speed row, the list order, each row's three
 * check marks and CalendarPreferences. Cancel must leave every one of these as it was.
 */
using System.Collections.Generic;
using System.Linq;
using Mafi.Unity.UiToolkit.Library;
using SexyCalendar.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;
using static SexyCalendar.Tests.Player;

namespace SexyCalendar.Tests
{
    /// <summary>Job 8: "Reset to defaults" and "Apply Speed / Mod layout", each behind its inline confirmation.</summary>
    public class PresetTests
    {
        /// <summary>
        /// Native gives the icons in row order, and Discovered gives the names the list shows for
        /// the same buttons, index for index.
        /// </summary>
        private static readonly string[] Native = { "Pause128", "Play128", "FastForward128", "FastFastForward128", "FastFastFastForward128" };
        private static readonly string[] Discovered = { "Toggle pause", "Game speed 1", "Game speed 2", "Game speed 3", "Game speed 4–20" };

        /// <summary>Loaded with a third-party mod's button in the date row and the settings open.</summary>
        private static GameHost WithModButton(string savedSettings = null)
        {
            var host = new GameHost();
            // Seeded before Load under the key the persistence tests use, so the load starts from
            // these settings.
            if (savedSettings != null) PlayerPrefs.SetString("ralsaVik.AdaptiveCalendarUi.GlobalSettings.v1", savedSettings);
            // The list shows the date-row button under this registered name, "Widget Mod".
            host.RegisterMod("Widget Mod", typeof(PresetTests).Assembly);
            host.DateRow.Add(new ButtonIconGlow("Assets/Mods/Widget.png", () => { }));
            host.Load();
            host.Frames(5);
            Click(Gear(host));
            return host;
        }

        /// <summary>Clicks the footer button, then its inline "Confirm" or "Cancel".</summary>
        private static void Answer(GameHost host, string button, string answer)
        {
            Click(Text(SettingsWindow(host), button));
            // The answer is looked up after the first click, because Confirm and Cancel exist only
            // while the confirmation is showing.
            Click(Text(SettingsWindow(host), answer));
        }

        /// <summary>The check marks of a list row: Enabled, View 1, View 2.</summary>
        private static string Marks(GameHost host, string name)
        {
            VisualElement row = ListRow(SettingsWindow(host), name);
            // For example, "xx-" means Enabled and View 1 are checked and View 2 is not.
            return string.Concat(Enumerable.Range(0, 3).Select(i => Texts(row[i]).FirstOrDefault() == "✓" ? "x" : "-"));
        }

        private static void MoveUp(GameHost host, string name)
        {
            PointerUp(ListRow(SettingsWindow(host), name), 0);
            // The up arrow's image sits inside the clickable element, so its parent gets the
            // click.
            Click(Walk(SettingsWindow(host)).First(e => ShortName(e.resolvedStyle.backgroundImage.texture?.name) == "UpArrow128").parent);
        }

        [Fact]
        public void ResetForgetsEveryChoiceAndShowsTheDiscoveredRow()
        {
            // The seed turns on collapse and hover reveal, expands right and sets a revealed
            // colour, so the reset has something to undo in each.
            var host = WithModButton("{\"Version\":3,\"CollapseFeatureEnabled\":true,\"HoverRevealEnabled\":true,\"ExpandLeft\":false,\"RevealedIconColorHex\":\"#D25A5A\"}");
            MoveUp(host, "Widget Mod");
            Click(ListRow(SettingsWindow(host), "Game speed 2")[0][0]);
            VisualElement window = SettingsWindow(host);
            PickColour(window, ListRow(window, "Game speed 3")[3][0], "#5F9FCF");
            // Before the reset, FastForward128 is hidden (Game speed 2 is off), Game speed 3 is
            // tinted, and the widget sits one place earlier than its default spot.
            Assert.Equal(new[] { "Pause128", "Play128", "FastFastForward128", "Widget", "FastFastFastForward128", "Calendar_Time" }, ShownRow(host));

            Answer(host, "Reset to defaults", "Confirm");
            // After the reset the widget follows the native icons, the gear is last and every
            // native tint is white.
            Assert.Equal(Native.Append("Widget").Append("Calendar_Time"), ShownRow(host));
            Assert.All(Native, icon => Assert.Equal("#FFFFFF", CalendarIconColors.ToHex(LiveIcon(host, icon).resolvedStyle.unityBackgroundImageTintColor)));
            Assert.Equal(Discovered.Append("Widget Mod").Append("Adaptive Calendar Buttons"), ListNames(SettingsWindow(host)));
            Assert.Equal("xxx", Marks(host, "Game speed 2"));
            // The "On Click" text is absent here but appears after the Speed / Mod layout, which
            // turns collapsing on.
            Assert.Null(Text(SettingsWindow(host), "On Click"));
            Assert.False(CalendarPreferences.CollapseFeatureEnabled || CalendarPreferences.HoverRevealEnabled);
            Assert.True(CalendarPreferences.ExpandLeft);
            Assert.Equal("#F1C240", CalendarPreferences.RevealedIconColorHex);
            Assert.All(CalendarPreferences.EntryIds, id =>
            {
                CalendarPreferences.TryGet(id, out CalendarPreferenceRecord saved);
                // Every remaining entry is shown in all views and has no colour of its own.
                Assert.True(saved.Shown && saved.ShowWhenCollapsed && saved.ShowWhenExpanded == true && saved.IconColorHex == null);
            });
            host.Unload();
        }

        [Fact]
        public void SpeedModLayoutPutsSpeedsInViewOneAndEveryOtherButtonInViewTwo()
        {
            var host = WithModButton();
            MoveUp(host, "Widget Mod");
            // Game speed 1 is switched off first, so the "xx-" marks below show that the layout
            // turns it back on.
            Click(ListRow(SettingsWindow(host), "Game speed 1")[0][0]);

            Answer(host, "Apply Speed / Mod layout", "Confirm");
            Assert.Equal(Discovered.Append("Widget Mod").Append("Adaptive Calendar Buttons"), ListNames(SettingsWindow(host)));
            Assert.NotNull(Text(SettingsWindow(host), "On Click"));
            Assert.All(Discovered, name => Assert.Equal("xx-", Marks(host, name)));
            Assert.Equal("x-x", Marks(host, "Widget Mod"));
            // Collapsed, the row shows View 2: the widget and the gear. Clicking the gear switches
            // it to the speeds in View 1.
            Assert.Equal(new[] { "Widget", "Calendar_Time" }, ShownRow(host));
            Click(Gear(host));
            Assert.Equal(Native.Append("Calendar_Time"), ShownRow(host));
            host.Unload();
        }

        [Fact]
        public void InOnHoverModeTheLayoutRestsOnTheSpeedsAndRevealsEverything()
        {
            // Hover reveal is on here, so the layout puts the speeds in all three columns and View
            // 2 still holds the widget.
            var host = WithModButton("{\"Version\":3,\"CollapseFeatureEnabled\":true,\"HoverRevealEnabled\":true,\"ExpandLeft\":true}");
            Answer(host, "Apply Speed / Mod layout", "Confirm");
            Assert.All(Discovered, name => Assert.Equal("xxx", Marks(host, name)));
            Assert.Equal("x-x", Marks(host, "Widget Mod"));
            Assert.Equal(Native.Append("Calendar_Time"), ShownRow(host));
            // Hovering the row adds the widget, which sits between the speeds and the gear.
            host.SpeedRow.RootElement.SendEvent(new PointerEnterEvent());
            Assert.Equal(Native.Append("Widget").Append("Calendar_Time"), ShownRow(host));
            host.Unload();
        }

        [Fact]
        public void CancelChangesNothing()
        {
            var host = WithModButton();
            MoveUp(host, "Widget Mod");
            Click(ListRow(SettingsWindow(host), "Game speed 1")[0][0]);
            List<string> row = ShownRow(host), list = ListNames(SettingsWindow(host));
            // A copied array, so the comparison is against the ids as they were before either
            // Cancel.
            string[] saved = CalendarPreferences.EntryIds.ToArray();

            foreach (string button in new[] { "Reset to defaults", "Apply Speed / Mod layout" })
            {
                Answer(host, button, "Cancel");
                Assert.Null(Text(SettingsWindow(host), "Confirm"));
                Assert.Equal(row, ShownRow(host));
                Assert.Equal(list, ListNames(SettingsWindow(host)));
                // Game speed 1 stays off after each Cancel.
                Assert.Equal("-xx", Marks(host, "Game speed 1"));
                Assert.Equal(saved, CalendarPreferences.EntryIds);
                Assert.False(CalendarPreferences.CollapseFeatureEnabled);
            }
            host.Unload();
        }
    }
}
