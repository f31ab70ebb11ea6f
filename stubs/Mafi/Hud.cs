// Stand-in for the game's Mafi assemblies, written for this project so the mod can build and run
// here without the game. It is not part of the mod. The root Escape handling, the key-binding
// label, the bottom panel and the HUD with the game's native calendar.
using System;
using System.Collections.Generic;
using Mafi.Core.Game;
using Mafi.Localization;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity
{
    public interface IRootEscapeHandler
    {
        /// <summary>True when the handler used the Escape key.</summary>
        bool OnEscape();
    }

    public interface IRootEscapeManager
    {
        void AddRootEscapeHandler(IRootEscapeHandler handler);

        void ClearRootEscapeHandler(IRootEscapeHandler handler);
    }

    /// <summary>Keeps the handlers in the order added; Escape goes to the last one still registered.</summary>
    public sealed class RootEscapeManager : IRootEscapeManager
    {
        private readonly List<IRootEscapeHandler> m_handlers = new List<IRootEscapeHandler>();

        public void AddRootEscapeHandler(IRootEscapeHandler handler)
        {
            m_handlers.Add(handler);
        }

        public void ClearRootEscapeHandler(IRootEscapeHandler handler)
        {
            m_handlers.RemoveAll(registered => registered == handler);
        }

        /// <summary>The Escape key: the last handler's answer, false when there is none.</summary>
        public bool HandleEscapeKey()
        {
            return m_handlers.Count > 0 && m_handlers[m_handlers.Count - 1].OnEscape();
        }
    }
}

namespace Mafi.Unity.InputControl
{
    /// <summary>Shows the name of a bound key; its RootElement is a UIElements Label.</summary>
    public class KeyBindUi : UiComponent
    {
        public KeyBindUi() : base(new UnityEngine.UIElements.Label())
        {
        }

        public KeyBindUi SetKeys(KeyCode key)
        {
            ((UnityEngine.UIElements.Label)RootElement).text = key.ToString();
            return this;
        }
    }
}

namespace Mafi.Unity.Ui.Library
{
    /// <summary>A HUD panel at the screen's edge whose Body is a Row.</summary>
    public class PanelBottom : UiComponent
    {
        public PanelBottom()
        {
            RootElement.style.backgroundColor = new UnityEngine.Color(0.1f, 0.11f, 0.13f, 0.9f);
            Body = new Row(2.px()).AlignItemsCenter().Padding(2.px());
            Add(Body);
        }

        public Row Body { get; }
    }
}

namespace Mafi.Unity.Ui.Hud
{
    /// <summary>The HUD; it builds the native calendar into the UiRoot's panel.</summary>
    public sealed class HudController
    {
        private readonly CalendarControlsHud m_calendarControls;

        public HudController(UiRoot uiRoot)
        {
            GameSpeed = new GameSpeedController();
            m_calendarControls = new CalendarControlsHud(GameSpeed, ToggleGameMenu);
            uiRoot.RootElement.Add(m_calendarControls.RootElement);
        }

        public GameSpeedController GameSpeed { get; }

        public bool IsGameMenuOpen { get; private set; }

        private void ToggleGameMenu()
        {
            IsGameMenuOpen = !IsGameMenuOpen;
        }
    }

    /// <summary>
    /// The native calendar: child 0 is the speed panel (pause and speeds 1 to 4), child 1 the date
    /// panel (the date and the game-menu button).
    /// </summary>
    public sealed class CalendarControlsHud : UiComponent
    {
        private const string IconFolder = "Assets/Unity/UserInterface/General/";

        public CalendarControlsHud(GameSpeedController speed, Action toggleGameMenu)
        {
            var speedPanel = new PanelBottom();
            speedPanel.Body.Add(
                new ButtonIconGlow(IconFolder + "Pause128.png", speed.RequestPause).Tooltip("Pause / resume (Space)".AsLoc()),
                new ButtonIconGlow(IconFolder + "Play128.png", () => speed.SetSpeed(1)).Tooltip("Speed 1 (1)".AsLoc()),
                new ButtonIconGlow(IconFolder + "FastForward128.png", () => speed.SetSpeed(2)).Tooltip("Speed 2 (2)".AsLoc()),
                new ButtonIconGlow(IconFolder + "FastFastForward128.png", () => speed.SetSpeed(3)).Tooltip("Speed 3 (3)".AsLoc()),
                new ButtonIconGlow(IconFolder + "FastFastFastForward128.png", () => speed.SetSpeed(4)).Tooltip("Speed 4 (4)".AsLoc()));

            var datePanel = new PanelBottom();
            datePanel.Body.Add(
                new Mafi.Unity.UiToolkit.Library.Label("Day 1, Year 1".AsLoc()),
                new ButtonIconGlow(IconFolder + "Menu128.png", toggleGameMenu).Tooltip("Game menu (Esc)".AsLoc()));

            Add(speedPanel, datePanel);
        }
    }
}
