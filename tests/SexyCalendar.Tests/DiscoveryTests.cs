/*
 * Tests for the calendar's button discovery, through the settings list and the rows of the game's
 * HUD. Each test builds its own GameHost, loads it, runs a few frames so the mod can scan,
 * asserts, and then unloads. The tests check that other mods' buttons are gathered into the speed
 * row and the rows they leave empty are hidden. They also check that buttons are named by their
 * code, that Refresh finds late buttons, that stable ids repeat across loads, and that the order
 * holds over many frames.
 */
using System.Collections.Generic;
using System.Linq;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using SexyCalendar.Example;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.Tests
{
    public class DiscoveryTests
    {
        private const string OtherMod = "Other Mod";
        private const string Mori = "Mori++ Overlord Menu";
        /// <summary>
        /// The gear's entry is listed under the mod's own display name, so the expected lists name
        /// it this way.
        /// </summary>
        private const string Gear = GameHost.ModDisplayName;

        /// <summary>
        /// Display names of the five native speed buttons, in the order the settings window lists
        /// them.
        /// </summary>
        private static readonly string[] Natives =
            { "Toggle pause", "Game speed 1", "Game speed 2", "Game speed 3", "Game speed 4–20" };

        /// <summary>
        /// Icon short names of the same five buttons in the same order, so index i in both arrays
        /// is the same button.
        /// </summary>
        private static readonly string[] NativeIcons =
            { "Pause128", "Play128", "FastForward128", "FastFastForward128", "FastFastFastForward128" };

        [Fact]
        public void SettingsWindowListsTheCalendarsButtonsGathersOtherModsIntoTheSpeedRowAndRefreshFindsNewOnes()
        {
            var host = new GameHost();
            // Registering this test assembly as a mod is what lets the tests below expect buttons
            // built here to be named "Other Mod".
            host.RegisterMod(OtherMod, typeof(DiscoveryTests).Assembly);
            host.Load();
            // Kept so the test can check that this row is hidden once its only button has moved to
            // the speed row.
            Row otherRow = Player.AddOwnRow(host, new ButtonIconGlow("Assets/Other/Thing.png", () => { }));
            Player.AddOwnRow(host, MoriButton());
            host.Frames(5);

            Player.Click(Player.Gear(host));
            // The expected order is natives, then the other mod, then Mori (named from its
            // tooltip, see MoriButton), and the gear last.
            Assert.Equal(Natives.Concat(new[] { OtherMod, Mori, Gear }), ListedNames(host));
            Assert.Equal(NativeIcons.Concat(new[] { "Thing", "Hub", "Calendar_Time" }), Player.ShownRow(host));
            // The row was emptied by the move, so it is expected to be hidden (display None).
            Assert.Equal(DisplayStyle.None, otherRow.RootElement.resolvedStyle.display);
            // The game's menu button is not listed and stays shown in the date row.
            Assert.Equal("Menu128", Player.ShortName(Player.IconOf(host.DateRow.RootElement[1])));
            Assert.Equal(DisplayStyle.Flex, host.DateRow.RootElement[1].resolvedStyle.display);

            // Added after the scan, so Assert.Single shows it is not listed until Refresh, after
            // which "Other Mod" appears twice.
            Player.AddOwnRow(host, new ButtonIconGlow("Assets/Other/Late.png", () => { }));
            Assert.Single(ListedNames(host), OtherMod);
            Player.Click(Player.Text(Player.SettingsWindow(host), "Refresh"));
            Assert.Equal(2, ListedNames(host).Count(name => name == OtherMod));
            Assert.Contains("Late", Player.ShownRow(host));
            host.Unload();
        }

        [Fact]
        public void SpeedSlotsAreNamedForNativeCodeOnlyAndOtherButtonsByTheirModsName()
        {
            var host = new GameHost();
            host.RegisterMod(OtherMod, typeof(DiscoveryTests).Assembly);
            host.Load();
            // The game's pause button with another icon is still known by its handler.
            ((Icon)host.SpeedRow[0][0]).RootElement.style.backgroundImage =
                new StyleBackground(Background.FromTexture2D(new UnityEngine.Texture2D { name = "Assets/Themed/Stop.png" }));
            // Another mod's button with a speed icon is that mod's; so is a button class of its own
            // (named by the class's assembly, as it has no click action).
            host.SpeedRow.Add(new ButtonIconGlow("Assets/Unity/UserInterface/General/Play128.png", () => { }));
            // ButtonOwn passes a null click action, so this button's name can only come from its
            // class's assembly.
            Player.AddOwnRow(host, new ButtonOwn());
            host.Frames(5);

            List<string> names = CalendarDiscovery.Snapshot().Buttons.Select(button => button.Name).ToList();
            // The re-iconed pause button is still "Toggle pause", while the Play128 button built
            // here belongs to "Other Mod".
            Assert.Equal(Natives.Concat(new[] { OtherMod, OtherMod, Gear }), names);
            host.Unload();
        }

        [Fact]
        public void MenuButtonGoesBackToItsRowAndOnlyRowsLeftEmptyAreHidden()
        {
            var host = Player.LoadedHost();
            VisualElement menu = host.DateRow.RootElement[1];
            // The game's menu button is pushed into the speed row, and the test expects it back at
            // index 1 of the date row.
            host.SpeedRow.Add(host.DateRow[1]);
            // This row also holds a label, so it is not empty after its button moves and must stay
            // shown.
            Row mixed = Player.AddOwnRow(host, new ButtonIconGlow("Assets/Other/Thing.png", () => { }));
            mixed.Add(new Mafi.Unity.UiToolkit.Library.Label("Caption".AsLoc()));
            // Thirty-one frames, so the later passes run and not only the first scan.
            host.Frames(31);

            Assert.Same(menu, host.DateRow.RootElement[1]);
            Assert.Equal(DisplayStyle.Flex, menu.resolvedStyle.display);
            Assert.Equal(NativeIcons.Concat(new[] { "Thing", "Calendar_Time" }), Player.ShownRow(host));
            Assert.Equal(DisplayStyle.Flex, mixed.RootElement.resolvedStyle.display);
            host.Unload();
        }

        [Fact]
        public void IdsAreTheSameOnEveryLoadAndTellLookalikesApart()
        {
            // Each call builds, scans and unloads a fresh host, so comparing two calls compares
            // ids across separate loads.
            string[] Ids()
            {
                var host = new GameHost();
                host.Load();
                for (int i = 0; i < 3; i++)
                {
                    // Integer division gives slot 0 for i = 0 and 1 and slot 1 for i = 2, so the
                    // first two buttons are identical and the third differs only in the value its
                    // lambda captures.
                    int slot = i / 2;
                    Player.AddOwnRow(host, new ButtonIconGlow("Assets/Other/Thing.png", () => slot.ToString()));
                }
                host.Frames(5);
                string[] ids = CalendarDiscovery.Snapshot().Buttons.Select(button => button.StableId).ToArray();
                host.Unload();
                return ids;
            }

            string[] first = Ids();
            // Same ids in the same order on a second load, and no two alike within one load.
            Assert.Equal(first, Ids());
            Assert.Equal(first.Length, first.Distinct().Count());
            // Two buttons alike in every way share a base id and take one slot each.
            Assert.Equal(2, first.Count(id => id.Contains("|group:2|slot:")));
        }

        [Fact]
        public void SpeedRowOrderHoldsThroughPeriodicRefreshes()
        {
            var host = new GameHost();
            host.RegisterMod(OtherMod, typeof(DiscoveryTests).Assembly);
            host.Load();
            // One frame so the gear is already in the row before the other buttons are added.
            host.Frames(1);
            // Added once the gear is in: one mod's button in a row of its own, Mori's after the gear.
            Player.AddOwnRow(host, new ButtonIconGlow("Assets/Other/Thing.png", () => { }));
            // Added straight into the speed row after the gear, yet the settled order expects it
            // before Thing and both before the gear.
            host.SpeedRow.Add(MoriButton());
            host.Frames(31);
            List<string> settled = Player.ShownRow(host);
            Assert.Equal(NativeIcons.Concat(new[] { "Hub", "Thing", "Calendar_Time" }), settled);
            // A hundred single frames, each compared with the settled order, so any later pass
            // that reorders the row fails the test.
            for (int frame = 0; frame < 100; frame++)
            {
                host.Frames(1);
                Assert.Equal(settled, Player.ShownRow(host));
            }
            host.Unload();
        }

        /// <summary>A Button* class of another mod's own.</summary>
        private sealed class ButtonOwn : ButtonIconGlow
        {
            public ButtonOwn() : base("Assets/Other/Own.png", null)
            {
            }
        }

        /// <summary>
        /// The tooltip is what the tests expect the Mori name to be taken from.
        /// </summary>
        private static ButtonIconGlow MoriButton() =>
            new ButtonIconGlow("Assets/Mori/Hub.png", () => { }).Tooltip("Mori++ Suite: Overlord (Alt + W)".AsLoc());

        /// <summary>The window's texts that name calendar buttons (or the menu), in list order.</summary>
        private static List<string> ListedNames(GameHost host)
        {
            // "Escape menu" is in the filter so a listed menu button would show up here and break
            // the exact list equality at 257.
            var names = new HashSet<string>(Natives) { OtherMod, Mori, Gear, "Escape menu" };
            // Filtering keeps window order and duplicates, which the Refresh count depends on.
            return Player.Texts(Player.SettingsWindow(host)).Where(names.Contains).ToList();
        }
    }
}
