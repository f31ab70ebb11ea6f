using System;
using System.Linq;
using SexyCalendar.Example;
using SexyCalendar.Tests;
using SpeedXX;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.IsolatedTests
{
    /// <summary>Job 10. Speed++'s assembly is in this process from here on, so it counts as loaded.</summary>
    public sealed class SpeedPlusPlusTests : IDisposable
    {
        private readonly GameHost m_host = new GameHost();

        public void Dispose()
        {
            m_host.Unload();
            SpeedXXManager.Instance?.Dispose();
        }

        [Fact]
        public void SpeedLabelBecomesAnOrderableHideableTintableCalendarEntry()
        {
            SpeedXXManager speed = SpeedXXManager.Start(m_host.Hud);
            m_host.Load();
            m_host.Frames(5);

            // Moved from the date row into a wrapper in the speed row; the five native speed
            // buttons start hidden while Speed++ is loaded.
            TextElement label = Player.Text(m_host.SpeedRow.RootElement, "x1");
            Assert.Same(m_host.SpeedRow.RootElement, label.parent.parent);
            Assert.Null(Player.Text(m_host.DateRow.RootElement, "x1"));
            Assert.Equal(new[] { "x1", "Calendar_Time" }, Player.ShownRow(m_host));
            string ownColor = ColorUtility.ToHtmlStringRGB(label.resolvedStyle.color);

            // Listed in the settings window; its preview follows the live text.
            Player.Click(Player.Gear(m_host));
            speed.SetMultiplier(7);
            m_host.Frames(7);
            Assert.Equal("x7", Player.Texts(Entry()[4]).First());

            // Hidden and shown again with its Enabled box, then selected and moved down past the gear.
            Player.Click(Entry()[0][0]);
            Assert.Equal(new[] { "Calendar_Time" }, Player.ShownRow(m_host));
            Player.Click(Entry()[0][0]);
            Player.PointerUp(Entry(), 0);
            Player.Click(Player.Walk(m_host.UiRoot.RootElement)
                .First(e => e.resolvedStyle.backgroundImage.texture?.name.EndsWith("DownArrow128.png") == true).parent);
            Assert.Equal(new[] { "Calendar_Time", "x7" }, Player.ShownRow(m_host));

            // A palette colour tints its text; "Original" gives Speed++'s own colour back.
            string green = CalendarIconColors.ToHex(CalendarIconColors.Palette[2]);
            Player.PointerUp(Entry()[3][0], 0);
            Player.Click(Player.Walk(m_host.UiRoot.RootElement).First(e => e.tooltip == green));
            Assert.Equal(green, "#" + ColorUtility.ToHtmlStringRGB(label.resolvedStyle.color));
            Player.PointerUp(Entry()[3][0], 0);
            Player.Click(Player.Text(m_host.UiRoot.RootElement, "Original icon color"));
            Assert.Equal(ownColor, ColorUtility.ToHtmlStringRGB(label.resolvedStyle.color));
        }

        /// <summary>The settings row of the speed display: enabled, view 1, view 2, colour, icon and name.</summary>
        private VisualElement Entry() =>
            Player.Text(m_host.UiRoot.RootElement, "Current speed display").parent.parent;
    }
}
