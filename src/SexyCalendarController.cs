/*
 * Runs the mod's UI lifecycle. Initialize first resets earlier state through Shutdown, then
 * initializes preferences, discovery and the dock in that order. It also creates a ticker object
 * whose Update drives Tick and whose LateUpdate calls discovery's hidden-visibility enforcement
 * every frame. The discovery and settings windows are built on first toggle and then reused.
 * Toggling needs a UiRoot given through SetUiRoot; without one it only logs a warning. The refresh
 * helpers forward only to windows that already exist. Shutdown closes any open window, drops every
 * held reference and destroys the ticker.
 */
using Mafi;
using Mafi.Unity;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.Ui.Hud;
using UnityEngine;

namespace SexyCalendar
{
    /// <summary>
    /// Owns UI-only lifecycle. No save mutation, prototype mutation, or gameplay work.
    /// </summary>
    internal static class SexyCalendarController
    {
        private static HudController s_hud;
        private static UiRoot s_uiRoot;
        private static IRootEscapeManager s_escapeManager;
        private static SexyCalendarWindow s_discoveryWindow;
        private static SexyCalendarSettingsWindow s_settingsWindow;
        private static GameObject s_tickerObject;

        internal static void Initialize(HudController hud, IRootEscapeManager escapeManager)
        {
            // Shutdown runs first, so a repeated Initialize destroys the old ticker and windows
            // instead of leaving them bound to a previous HUD.
            Shutdown();
            CalendarPreferences.Initialize();
            CalendarDiscovery.Initialize();
            s_hud = hud;
            s_escapeManager = escapeManager;
            CalendarDock.Initialize(hud);

            s_tickerObject = new GameObject("SexyCalendar_Ticker");
            // The ticker survives Unity scene loads and is removed only by Shutdown's Destroy.
            UnityEngine.Object.DontDestroyOnLoad(s_tickerObject);
            s_tickerObject.AddComponent<SexyCalendarTicker>();
        }

        internal static void SetUiRoot(UiRoot root)
        {
            // A null root is ignored, so an earlier root is kept; only Shutdown clears it.
            if (root != null)
            {
                s_uiRoot = root;
            }
        }

        internal static void Tick()
        {
            // Skips all per-frame work while no HUD is attached.
            if (s_hud == null)
            {
                return;
            }

            CalendarDock.Tick();
            CalendarExpansionAnchor.Tick();
            CalendarDiscovery.Tick();
            CalendarPreferences.Tick();
        }

        internal static void ToggleSettingsWindow()
        {
            if (s_uiRoot == null)
            {
                Log.Warning("Sexy Calendar settings cannot open before the HUD is attached.");
                return;
            }

            if (s_settingsWindow == null)
            {
                // The window is built on first use and keeps the escape manager held at that
                // moment for all later toggles.
                s_settingsWindow = new SexyCalendarSettingsWindow(s_escapeManager);
            }

            if (s_settingsWindow.IsOpen)
            {
                s_settingsWindow.Close();
            }
            else
            {
                // The window is refreshed before opening, so it shows current state rather than
                // what it held when last closed.
                s_settingsWindow.Refresh();
                s_settingsWindow.Open(s_uiRoot);
            }
        }

        internal static void ToggleDiscoveryWindow()
        {
            if (s_uiRoot == null)
            {
                Log.Warning("Sexy Calendar discovery cannot open before the HUD is attached.");
                return;
            }

            if (s_discoveryWindow == null)
            {
                s_discoveryWindow = new SexyCalendarWindow(s_escapeManager);
            }

            if (s_discoveryWindow.IsOpen)
            {
                s_discoveryWindow.Close();
            }
            else
            {
                s_discoveryWindow.Refresh();
                s_discoveryWindow.Open(s_uiRoot);
            }
        }

        internal static void ToggleCollapsed()
        {
            // Flips the collapsed state, then updates the dock's merged control and refreshes
            // whichever windows exist so they match.
            CalendarDiscovery.ToggleCollapsed();
            CalendarDock.UpdateMergedControl();
            RefreshWindow();
        }

        internal static void RefreshWindow()
        {
            if (s_discoveryWindow != null)
            {
                s_discoveryWindow.Refresh();
            }
            if (s_settingsWindow != null)
            {
                s_settingsWindow.Refresh();
            }
        }

        internal static void RefreshSettingsSelection()
        {
            if (s_settingsWindow != null)
            {
                s_settingsWindow.RefreshSelection();
            }
        }

        internal static void RefreshSettingsWindow()
        {
            if (s_settingsWindow != null)
            {
                s_settingsWindow.Refresh();
            }
        }

        internal static void Shutdown()
        {
            CalendarPreferences.Shutdown();
            CalendarDiscovery.Clear();
            CalendarDock.Shutdown();
            if (s_discoveryWindow != null && s_discoveryWindow.IsOpen)
            {
                s_discoveryWindow.Close();
            }
            if (s_settingsWindow != null && s_settingsWindow.IsOpen)
            {
                s_settingsWindow.Close();
            }
            // After Shutdown, the next toggle builds fresh windows.
            s_discoveryWindow = null;
            s_settingsWindow = null;
            s_uiRoot = null;
            s_escapeManager = null;
            s_hud = null;
            if (s_tickerObject != null)
            {
                UnityEngine.Object.Destroy(s_tickerObject);
                s_tickerObject = null;
            }
        }
    }

    /// <summary>
    /// This Unity component lives on the ticker object. LateUpdate runs after every Update in the
    /// frame, which gives discovery a last pass to enforce hidden visibility.
    /// </summary>
    internal sealed class SexyCalendarTicker : MonoBehaviour
    {
        private void Update()
        {
            SexyCalendarController.Tick();
        }

        private void LateUpdate()
        {
            CalendarDiscovery.EnforceHiddenVisibilityLate();
        }
    }
}
