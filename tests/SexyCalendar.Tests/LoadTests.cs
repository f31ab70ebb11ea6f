using System;
using System.IO;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using SexyCalendar.Example;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.Tests
{
    public class LoadTests
    {
        private static readonly string[] NativeRow =
            { "Pause128", "Play128", "FastForward128", "FastFastForward128", "FastFastFastForward128" };

        [Fact]
        public void LoadLogsAndPutsTheGearLastWithItsHoverTooltipAndUnloadTakesItAwayAndStopsTicking()
        {
            var host = new GameHost();
            TextWriter console = Console.Out;
            var log = new StringWriter();
            Console.SetOut(log);
            try
            {
                host.Load();
                host.Frames(5);
            }
            finally
            {
                Console.SetOut(console);
            }

            Assert.Contains("[Info] Sexy Calendar discovery foundation initialized.", log.ToString());
            Assert.Contains("[Info] Sexy Calendar attached to the native Calendar 1 speed row", log.ToString());
            Assert.Equal(new[] { NativeRow[0], NativeRow[1], NativeRow[2], NativeRow[3], NativeRow[4], "Calendar_Time" },
                Player.ShownRow(host));
            VisualElement row = host.SpeedRow.RootElement;
            VisualElement gear = Player.Gear(host);
            Assert.Same(gear, row[row.childCount - 1]);

            // Hovering shows the floating tooltip with the mouse action; leaving takes it away.
            VisualElement screen = host.UiRoot.RootElement;
            gear.SendEvent(new PointerEnterEvent());
            Assert.Contains("Open settings", Player.Texts(screen));
            Assert.Contains("Mouse0", Player.Texts(screen));
            gear.SendEvent(new PointerLeaveEvent());
            Assert.DoesNotContain("Open settings", Player.Texts(screen));

            host.Unload();
            Assert.Null(gear.parent);
            Assert.Equal(NativeRow, Player.ShownRow(host));

            // Nothing runs any more: a row another mod adds now is left alone (a live mod gathers
            // it at its next refresh, one every 31 frames, and hides the emptied row).
            Row other = Player.AddOwnRow(host, new ButtonIconGlow("Assets/Other/Late.png", () => { }));
            host.Frames(40);
            Assert.Equal(1, other.RootElement.childCount);
            Assert.Equal(DisplayStyle.Flex, other.RootElement.resolvedStyle.display);
            Assert.Equal(NativeRow, Player.ShownRow(host));

            // Loaded again in the same engine, it ticks once a frame: its second refresh comes at
            // frame 32, not sooner, as it would with the first ticker still running.
            var again = new GameHost(freshEngine: false);
            again.Load();
            again.Frames(1);
            other = Player.AddOwnRow(again, new ButtonIconGlow("Assets/Other/Late.png", () => { }));
            again.Frames(29);
            Assert.Equal(1, other.RootElement.childCount);
            again.Frames(2);
            Assert.Equal(0, other.RootElement.childCount);
            again.Unload();
        }
    }
}
