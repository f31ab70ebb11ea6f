using System;
using SexyCalendar.Example;
using SexyCalendar.Tests;
using TweaksPP;
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

namespace SexyCalendar.IsolatedTests
{
    /// <summary>Job 11: the calendar inside Tweaks++'s draggable holder.</summary>
    public sealed class TweaksPlusPlusTests : IDisposable
    {
        private readonly GameHost m_host = new GameHost();

        /// <summary>
        /// SpeedXX.dll sits beside these tests, so the mod's own Speed++ check (which falls back to
        /// Type.GetType("SpeedXX.SpeedXXMod, SpeedXX")) loads it on first use: Speed++ counts as
        /// installed in this process. Loading it up front keeps even the first check the same.
        /// </summary>
        public TweaksPlusPlusTests()
        {
            Assert.Equal("SpeedXX", typeof(SpeedXX.SpeedXXManager).Assembly.GetName().Name);
        }

        private VisualElement Calendar => m_host.Calendar.RootElement;

        public void Dispose()
        {
            m_host.Unload();
            TweaksPPManager.Instance?.Dispose();
        }

        [Fact]
        public void ExpandingKeepsTheChosenEdgeAndADragMovesThatEdge()
        {
            TweaksPPManager.Start(m_host.Hud);
            LoadAndApplyTwoViews();
            Assert.Contains("Expand left", Player.Texts(m_host.UiRoot.RootElement));
            Assert.Contains("Expand right", Player.Texts(m_host.UiRoot.RootElement));
            CloseSettings();

            // Expand left (the default). A player's drag follows the pointer from where the
            // calendar is and is kept when it ends; revealing pause and the speeds then keeps the
            // right edge the drag left.
            Rect start = Calendar.worldBound;
            var pointer = new Vector2(start.x + 10f, start.y + 10f);
            Calendar.SendEvent(new PointerDownEvent { button = 0, pointerId = 1, position = pointer });
            m_host.Frames(1);
            Calendar.SendEvent(new PointerMoveEvent { pointerId = 1, position = new Vector2(pointer.x + 75f, pointer.y) });
            m_host.Frames(1);
            Assert.InRange(Calendar.worldBound.xMax, start.xMax + 74f, start.xMax + 76f);
            Calendar.SendEvent(new PointerMoveEvent { pointerId = 1, position = new Vector2(pointer.x + 150f, pointer.y) });
            m_host.Frames(1);
            Calendar.SendEvent(new PointerUpEvent { pointerId = 1, position = new Vector2(pointer.x + 150f, pointer.y) });
            m_host.Frames(10);
            Assert.InRange(Calendar.worldBound.xMax, start.xMax + 149f, start.xMax + 151f);
            SwitchView();
            Assert.True(Calendar.worldBound.width > start.width + 30f);
            Assert.InRange(Calendar.worldBound.xMax, start.xMax + 149f, start.xMax + 151f);

            // Expand right: the left edge stays.
            Rect before = Calendar.worldBound;
            ChooseDirection("Expand right");
            SwitchView();
            Assert.True(Calendar.worldBound.width < before.width - 30f);
            Assert.InRange(Calendar.worldBound.xMin, before.xMin - 1f, before.xMin + 1f);
        }

        [Fact]
        public void DirectionIsOfferedOnceTweaksHoldsTheCalendarEvenIfItStartsLater()
        {
            LoadAndApplyTwoViews();
            Assert.DoesNotContain("Expand left", Player.Texts(m_host.UiRoot.RootElement));
            CloseSettings();

            // Tweaks++ starting after the mod is still found.
            TweaksPPManager.Start(m_host.Hud);
            WaitForTweaks();
            Player.PointerUp(Player.Gear(m_host), 1);
            Assert.Contains("Expand left", Player.Texts(m_host.UiRoot.RootElement));
        }

        [Fact]
        public void BackToExpandLeftHoldsTheRightEdgeWhereExpandingRightLeftIt()
        {
            TweaksPPManager.Start(m_host.Hud);
            LoadAndApplyTwoViews();
            CloseSettings();
            ChooseDirection("Expand right");
            SwitchView();
            Rect widened = Calendar.worldBound;

            ChooseDirection("Expand left");
            Assert.InRange(Calendar.worldBound.xMax, widened.xMax - 1f, widened.xMax + 1f);
            SwitchView();
            Assert.True(Calendar.worldBound.width < widened.width - 30f);
            Assert.InRange(Calendar.worldBound.xMax, widened.xMax - 1f, widened.xMax + 1f);
        }

        /// <summary>
        /// Loads the mod, opens the settings with the gear and applies the Speed / Mod layout:
        /// revealable views on (On Click), View 1 = pause and speeds, View 2 = the rest (the gear).
        /// The settings window stays open.
        /// </summary>
        private void LoadAndApplyTwoViews()
        {
            m_host.Load();
            WaitForTweaks();
            Player.Click(Player.Gear(m_host));
            Player.Click(Player.Text(m_host.UiRoot.RootElement, "Apply Speed / Mod layout"));
            Player.Click(Player.Text(m_host.UiRoot.RootElement, "Confirm"));
        }

        /// <summary>
        /// The mod looks for Tweaks++ at most every ten frames, and that throttle outlives a fresh
        /// engine whose frame count restarts at 0, so the wait here is bounded by the frames earlier
        /// tests ran rather than by ten. Without Tweaks++ it just runs 5 frames.
        /// </summary>
        private void WaitForTweaks()
        {
            for (int i = 0; i < 5000 && TweaksPPManager.Instance != null && !CalendarExpansionAnchor.CanChooseDirection; i++)
            {
                m_host.Frames(1);
            }
            m_host.Frames(5);
        }

        private void CloseSettings()
        {
            m_host.Frames(1);
            Assert.True(m_host.PressEscape());
            m_host.Frames(2);
        }

        /// <summary>Opens the settings (right-click on the gear), ticks the direction's box, closes.</summary>
        private void ChooseDirection(string direction)
        {
            Player.PointerUp(Player.Gear(m_host), 1);
            VisualElement row = Player.Text(m_host.UiRoot.RootElement, direction).parent;
            Player.Click(direction == "Expand left" ? row[0] : row[1]);
            CloseSettings();
        }

        /// <summary>On Click mode: a left click on the gear switches between View 1 and View 2.</summary>
        private void SwitchView()
        {
            Player.Click(Player.Gear(m_host));
            m_host.Frames(2);
        }
    }
}
