/*
 * Tests how the mod saves its settings to PlayerPrefs under one key, reads them back on a later
 * load, accepts document versions 1 to 4, rejects anything else with a warning and drops entries
 * for buttons that stay gone. The helpers build JSON documents by hand from stable ids that
 * NativeIds collects from a throwaway loaded host. LoadWith stores a document before Load and
 * captures what is logged, so warnings can be checked. Reading back uses a GameHost built with
 * freshEngine: false, whose load sees what the unloaded host saved, while a new default host
 * starts with nothing saved.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.RegularExpressions;
using Mafi.Unity.UiToolkit.Component;
using SexyCalendar.Example;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.Tests
{
    public class PersistenceTests
    {
        /// <summary>
        /// PresetTests writes the same literal key when it seeds settings.
        /// </summary>
        private const string Key = "ralsaVik.AdaptiveCalendarUi.GlobalSettings.v1";

        /// <summary>
        /// Null means the mod has not written anything yet, which is how the quiet-frame test tells
        /// "pending" from "saved".
        /// </summary>
        private static string Saved() => PlayerPrefs.GetString(Key, null);

        /// <summary>Each window row as "name, Enabled mark, colour swatch tooltip", top to bottom.</summary>
        private static List<string> WindowRows(GameHost host)
        {
            // Finds the list as the parent of the "Toggle pause" row, so the settings window must
            // be open. In each row, the last text is the name, cell 0 holds the Enabled mark and
            // cell 3's first child carries the swatch tooltip. An unchecked box shows an empty
            // text, so "Game speed 1  Original icon color" has two spaces.
            VisualElement rows = Player.ListRow(host.UiRoot.RootElement, "Toggle pause").parent;
            return Enumerable.Range(0, rows.childCount).Select(i => rows[i])
                .Select(r => string.Join(" ", Player.Texts(r).Last(), r[0].childCount > 0 ? Player.Texts(r[0]).First() : "-",
                    r[3].childCount > 0 ? r[3][0].tooltip : "-"))
                .ToList();
        }

        /// <summary>
        /// childCount == 0 picks the leaf image, because the button wrapper also resolves to
        /// Pause128 through IconOf.
        /// </summary>
        private static Color PauseTint(GameHost host) =>
            Player.Walk(host.SpeedRow.RootElement).First(e => Player.ShortName(Player.IconOf(e)) == "Pause128" && e.childCount == 0)
                .resolvedStyle.unityBackgroundImageTintColor;

        [Fact]
        public void WindowChangesAreSavedAfterThirtyQuietFramesAndComeBackOnTheNextStart()
        {
            // Forty frames pass before the first change, so that change is at frame 40 and the
            // last one follows 20 frames later.
            GameHost host = Player.LoadedHost(40);
            Player.Click(Player.Gear(host));
            Player.Click(Player.ListRow(host.UiRoot.RootElement, "Game speed 1")[0][0]); // Enabled off
            // The gap between changes shows that each change restarts the countdown: the first
            // change is 49 frames old when nothing has been saved yet.
            host.Frames(20);
            Player.PointerUp(Player.ListRow(host.UiRoot.RootElement, "Toggle pause")[3][0], 0); // colour swatch, then Red
            Player.Click(Player.Walk(host.UiRoot.RootElement).First(e => e.tooltip == "#D25A5A"));
            // A left pointer-up selects the row. childCount > 0 then picks the arrow button rather
            // than its bare icon leaf.
            Player.PointerUp(Player.ListRow(host.UiRoot.RootElement, "Game speed 4–20"), 0); // select, then move up
            Player.Click(Player.Walk(host.UiRoot.RootElement).First(e => Player.ShortName(Player.IconOf(e)) == "UpArrow128" && e.childCount > 0));
            host.Frames(29);
            Assert.Null(Saved()); // 49 frames after the first change, 29 after the last
            // The thirtieth quiet frame after the last change writes the document.
            host.Frames(1);
            Assert.NotNull(Saved());

            List<string> row = Player.ShownRow(host);
            List<string> window = WindowRows(host);
            Color tint = PauseTint(host);
            // Play128 is hidden because Enabled is off, and FastFastFastForward128 now comes
            // before FastFastForward128 because of the move up.
            Assert.Equal(new[] { "Pause128", "FastForward128", "FastFastFastForward128", "FastFastForward128", "Calendar_Time" }, row);
            Assert.Equal(new[] { "Toggle pause ✓ #D25A5A", "Game speed 1  Original icon color" }, window.Take(2));
            Assert.Equal("D25A5A", ColorUtility.ToHtmlStringRGB(tint));
            host.Unload();

            // Two frames are enough for the reloaded mod to apply the saved order, tint and window
            // state.
            var next = new GameHost(freshEngine: false);
            next.Load();
            next.Frames(2);
            Assert.Equal(row, Player.ShownRow(next));
            Assert.Equal(tint, PauseTint(next));
            Player.Click(Player.Gear(next));
            Assert.Equal(window, WindowRows(next));

            string saved = Saved();
            Player.Click(Player.ListRow(next.UiRoot.RootElement, "Game speed 2")[0][0]);
            // The new change is pending, so the stored text has not changed yet.
            Assert.Equal(saved, Saved());
            next.Unload(); // quitting within the 30 frames still writes the change
            Assert.Equal(2, Regex.Matches(Saved(), "\"Shown\":false").Count); // Game speed 1 and now 2
        }

        /// <summary>The stable ids the mod gives the native buttons, by their names in the window.</summary>
        private static Dictionary<string, string> NativeIds()
        {
            GameHost host = Player.LoadedHost();
            // The snapshot is read while the host is loaded, before Unload.
            var ids = CalendarDiscovery.Snapshot().Buttons.ToDictionary(b => b.Name, b => b.StableId);
            host.Unload();
            return ids;
        }

        /// <summary>
        /// The head goes in verbatim as the leading members. For example, Document("\"Version\":3",
        /// ("a", true)) yields
        /// {"Version":3,"Entries":[{"StableId":"a","Shown":true,"ShowWhenCollapsed":true}]}.
        /// </summary>
        private static string Document(string head, params (string Id, bool Shown)[] entries) =>
            "{" + head + ",\"Entries\":[" + string.Join(",", entries.Select(e =>
                $"{{\"StableId\":\"{e.Id}\",\"Shown\":{(e.Shown ? "true" : "false")},\"ShowWhenCollapsed\":true}}")) + "]}";

        /// <summary>A fresh start whose PlayerPrefs hold this document; returns what the mod logged while loading.</summary>
        private static GameHost LoadWith(string document, out string log)
        {
            var host = new GameHost();
            // The document is stored after the fresh host exists and before Load, so the load
            // reads it.
            PlayerPrefs.SetString(Key, document);
            TextWriter console = Console.Out;
            var captured = new StringWriter();
            Console.SetOut(captured);
            // The log covers the load and five frames, enough for the attach and any warning.
            host.Load();
            host.Frames(5);
            Console.SetOut(console);
            log = captured.ToString();
            return host;
        }

        [Fact]
        public void DocumentsOfVersionsOneToFourLoad()
        {
            string play = NativeIds()["Game speed 1"];
            // Odd versions store height 400, which reads back as 572; even versions store 700,
            // which is kept.
            for (int version = 1; version <= 4; version++)
            {
                // Version 1 has no ExpandLeft member; the others store Expand right. Heights under
                // 572 read as 572. The record has no ShowWhenExpanded.
                float height = version % 2 == 1 ? 400f : 700f;
                string head = $"\"Version\":{version},\"CollapseFeatureEnabled\":true,\"SettingsWindowHeight\":{height}"
                    + (version == 1 ? "" : ",\"ExpandLeft\":false");
                GameHost host = LoadWith(Document(head, (play, false)), out string log);

                Assert.DoesNotContain("[Warning]", log);
                Assert.True(CalendarPreferences.CollapseFeatureEnabled);
                // Only version 1 lacks ExpandLeft, and a missing member reads as true, the same
                // value the default takes.
                Assert.Equal(version == 1, CalendarPreferences.ExpandLeft);
                Assert.Equal(version % 2 == 1 ? 572f : 700f, CalendarPreferences.SettingsWindowHeight);
                Assert.DoesNotContain("Play128", Player.ShownRow(host));
                // A record without ShowWhenExpanded comes back as shown in the expanded view.
                Assert.True(CalendarDiscovery.Snapshot().Buttons.Single(b => b.StableId == play).ShowWhenExpanded);
                host.Unload();
            }
        }

        [Fact]
        public void OtherVersionsAndInvalidTextAreIgnoredWithAWarning()
        {
            string play = NativeIds()["Game speed 1"];
            string valid = Document("\"Version\":2,\"CollapseFeatureEnabled\":true,\"ExpandLeft\":false", (play, false));
            // The four bad inputs are version 0, version 5, the valid text with its closing "}]}"
            // cut off, and plain text.
            foreach (string document in new[] { valid.Replace("\"Version\":2", "\"Version\":0"),
                valid.Replace("\"Version\":2", "\"Version\":5"), valid.Substring(0, valid.Length - 3), "not a document" })
            {
                GameHost host = LoadWith(document, out string log);

                Assert.Contains("[Warning] Sexy Calendar ignored", log);
                // Each bad input leaves every setting at its default: collapse off, expand left,
                // no entries and the full native row.
                Assert.False(CalendarPreferences.CollapseFeatureEnabled);
                Assert.True(CalendarPreferences.ExpandLeft);
                Assert.Empty(CalendarPreferences.EntryIds);
                Assert.Equal(new[] { "Pause128", "Play128", "FastForward128", "FastFastForward128", "FastFastFastForward128", "Calendar_Time" },
                    Player.ShownRow(host));
                host.Unload();
            }
        }

        /// <summary>Steps the simulated clock by whole seconds, one discovery refresh (31 frames) a second.</summary>
        private static void Seconds(GameHost host, int seconds) => host.Frames(31 * seconds, 1f / 31);

        /// <summary>
        /// Returns the component itself so the test can take it out of the row and put it back.
        /// </summary>
        private static UiComponent SpeedButton(GameHost host, string icon) =>
            host.SpeedRow.AllChildren.First(c => Player.ShortName(Player.IconOf(c.RootElement)) == icon);

        [Fact]
        public void EntriesOfGoneButtonsArePrunedOnlyAfterTheGracePeriods()
        {
            Dictionary<string, string> ids = NativeIds();
            string play = ids["Game speed 1"], fastForward = ids["Game speed 2"];
            // The menu's id is never among the live ones; "sexy-calendar:retired" stands for any of the mod's own ids gone.
            string[] kept = { "native:escape-menu", "sexy-calendar:settings", "sexy-calendar:retired" };
            // A version 3 document with nothing but entries, all shown, including ids that match
            // no live button.
            GameHost host = LoadWith(Document("\"Version\":3", kept.Append(play).Append(fastForward).Select(id => (id, true)).ToArray()), out _);
            UiComponent playButton = SpeedButton(host, "Play128"), fastForwardButton = SpeedButton(host, "FastForward128");

            playButton.RemoveFromHierarchy(); // gone for good from t = 0
            Seconds(host, 55);
            fastForwardButton.RemoveFromHierarchy(); // the set changes at t = 55: stable from 55, armed at 70
            Seconds(host, 45);
            host.SpeedRow.Add(fastForwardButton); // back at t = 100, 30 s after its absence began to count
            Seconds(host, 11);
            Assert.Contains(play, CalendarPreferences.EntryIds); // t = 111: 60 + 45 has passed, but not 70 + 45
            Seconds(host, 9);
            Assert.DoesNotContain(play, CalendarPreferences.EntryIds); // t = 120
            fastForwardButton.RemoveFromHierarchy(); // gone again: its absence counts from now
            Seconds(host, 40);
            // Play's entry is the only one pruned. The other ids, including the gone
            // "sexy-calendar:retired", keep their places, and fast-forward's renewed absence is
            // still within its grace.
            Assert.Equal(kept.Append(fastForward), CalendarPreferences.EntryIds);
            host.Unload();
        }
    }
}
