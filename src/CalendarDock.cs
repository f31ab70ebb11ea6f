/*
 * Adds an icon button to the HUD's calendar controls, which it reads from a private HudController
 * field by reflection, and keeps the button in place as that UI is rebuilt. Initialize stores the
 * HUD, and Tick is then called again and again. Tick reattaches when the calendar root changes,
 * when either native row leaves its panel, or when the button is removed or hidden while it should
 * show. Attach builds the button, its tooltip, hover reveal and click handlers. Detach clears all
 * the shared static fields and removes the button. Shutdown drops the HUD, so any later Tick only
 * detaches.
 */
using System;
using System.Reflection;
using Mafi;
using Mafi.Unity;
using Mafi.Unity.InputControl;
using Mafi.Unity.Ui;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.Ui.Library;
using Mafi.Unity.UiToolkit;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using Mafi.Unity.UiToolkit.Library.FloatingPanel;
using UnityEngine;
using UnityEngine.UIElements;
using Column = Mafi.Unity.UiToolkit.Library.Column;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace SexyCalendar
{
    internal static class CalendarDock
    {
        private const string SettingsIconPath = "Assets/Unity/UserInterface/General/Calendar_Time.svg";
        /// <summary>
        /// Null if the field can't be found; ResolveCalendarRoot then returns null through the
        /// null-conditional call, and Tick detaches.
        /// </summary>
        private static readonly FieldInfo s_calendarField = typeof(HudController).GetField("m_calendarControls", BindingFlags.Instance | BindingFlags.NonPublic);
        private static HudController s_hud;
        private static UiComponent s_calendarRoot;
        private static UiComponent s_calendar1Target;
        private static UiComponent s_calendar2Target;
        private static UiComponent s_attachTarget;
        private static UiComponent s_settingsButton;
        /// <summary>
        /// Reset only by Initialize, so reattaching within one session logs the attachment message
        /// once.
        /// </summary>
        private static bool s_loggedAttachment;

        /// <summary>
        /// Reads the reflected field fresh on each access rather than returning the cached
        /// s_calendarRoot.
        /// </summary>
        internal static UiComponent CalendarRoot => ResolveCalendarRoot();
        internal static UiComponent GearButton => s_settingsButton;
        internal static UiComponent AttachTarget => s_attachTarget;
        internal static UiComponent Calendar2Target => s_calendar2Target;

        internal static void Initialize(HudController hud)
        {
            // Detaching first removes a button left on a previous HUD before the new one is
            // stored.
            Detach();
            s_hud = hud;
            s_loggedAttachment = false;
        }

        internal static void Tick()
        {
            UiComponent calendar = ResolveCalendarRoot();
            if (calendar == null)
            {
                Detach();
                return;
            }

            // A row whose RootElement has no panel has left the visual tree, so the cached targets
            // are stale and must be resolved again.
            if (s_calendarRoot != calendar || s_attachTarget != s_calendar1Target || !(s_calendar1Target?.RootElement?.panel != null) || !(s_calendar2Target?.RootElement?.panel != null))
            {
                if (!TryResolveNativeTargets(calendar, out UiComponent calendar1, out UiComponent calendar2))
                {
                    Detach();
                    return;
                }

                // Removes the old button before attaching, so at most one button sits in the row.
                Detach();
                Attach(calendar, calendar1, calendar2);
                return;
            }

            // Detach nulls s_calendarRoot, so the recursive Tick always takes the reattach branch
            // above and returns, and recursion goes one level deep.
            if (s_settingsButton?.HasParent != true || s_settingsButton.RootElement?.panel == null ||
                (CalendarDiscovery.GearShouldBeDisplayed && !IsDisplayed(s_settingsButton.RootElement)))
            {
                Detach();
                Tick();
            }
        }

        internal static void Shutdown()
        {
            Detach();
            s_hud = null;
        }

        private static UiComponent ResolveCalendarRoot()
        {
            if (s_hud == null)
            {
                return null;
            }

            return s_calendarField?.GetValue(s_hud) as UiComponent;
        }

        /// <summary>
        /// Expects a CalendarControlsHud whose first two children are PanelBottom panels: child 0
        /// is the speed panel and child 1 is the date panel. Both bodies must be live in a panel.
        /// On any failure both outputs stay null.
        /// </summary>
        private static bool TryResolveNativeTargets(UiComponent root, out UiComponent calendar1, out UiComponent calendar2)
        {
            calendar1 = null;
            calendar2 = null;
            if (!(root is CalendarControlsHud) || root.ChildrenCount < 2 ||
                !(root[0] is PanelBottom speedPanel) ||
                !(root[1] is PanelBottom datePanel))
            {
                return false;
            }

            Row speedRow = speedPanel.Body;
            Row dateRow = datePanel.Body;
            if (speedRow?.RootElement?.panel == null || dateRow?.RootElement?.panel == null)
            {
                return false;
            }

            calendar1 = speedRow;
            calendar2 = dateRow;
            return true;
        }

        private static void Attach(UiComponent calendar, UiComponent calendar1, UiComponent calendar2)
        {
            // If any step throws, the catch calls Detach, which clears the static fields that were
            // already set and removes the button if it was inserted.
            try
            {
                ButtonIconGlow button = new ButtonIconGlow(SettingsIconPath, HandlePrimaryButtonClick);
                button.RootElement.RegisterCallback<PointerUpEvent>(HandleSettingsPointerUp);
                s_calendarRoot = calendar;
                s_calendar1Target = calendar1;
                s_calendar2Target = calendar2;
                s_attachTarget = calendar1;
                // Must be set before UpdateMergedControl below, which returns early while
                // s_settingsButton is null.
                s_settingsButton = button;
                button.Floater(BuildControlTooltip);
                // Inserting at ChildrenCount appends the button as the last child of the speed
                // row.
                calendar1.InsertAt(calendar1.ChildrenCount, button, false);
                CalendarHoverReveal.Attach(calendar1.RootElement);
                // SetUiRoot runs through RunWhenAttached, so it gets the button only once it is
                // attached.
                button.RunWhenAttached(SexyCalendarController.SetUiRoot);
                UpdateMergedControl();
                if (!s_loggedAttachment)
                {
                    Log.Info("Sexy Calendar attached to the native Calendar 1 speed row; Calendar 2 resolved from the native date/weather panel.");
                    s_loggedAttachment = true;
                }
                CalendarDiscovery.RequestRefresh();
            }
            catch (Exception ex)
            {
                Log.Warning($"Sexy Calendar could not attach its controls: {ex.Message}");
                Detach();
            }
        }

        /// <summary>
        /// Walks from the element up through every ancestor. For example, a parent with display
        /// None makes a visible child report false.
        /// </summary>
        private static bool IsDisplayed(VisualElement element)
        {
            if (element == null || element.panel == null)
            {
                return false;
            }

            // Any ancestor that is hidden hides the element, so each one is checked.
            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current.resolvedStyle.display == DisplayStyle.None || current.resolvedStyle.visibility == Visibility.Hidden)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Matches by type-name prefix, so ButtonIconGlow counts as a button.
        /// </summary>
        internal static bool IsButton(UiComponent component) =>
            component != null && component.GetType().Name.StartsWith("Button", StringComparison.Ordinal);

        /// <summary>
        /// Reference equality with the current button.
        /// </summary>
        internal static bool IsSexyCalendarControl(UiComponent component) => component == s_settingsButton;

        /// <summary>
        /// Delegates to UpdateMergedControl, which reapplies the icon tint and moves no child.
        /// </summary>
        internal static void EnsureControlsLast() => UpdateMergedControl();

        internal static void UpdateMergedControl() => UpdateMergedControlTint();

        /// <summary>
        /// The three tooltip layouts mirror the click handlers. With collapse off, left click opens
        /// settings. With collapse and hover reveal on, left or right click opens settings. With
        /// collapse on and hover reveal off, left click switches view and right click opens
        /// settings.
        /// </summary>
        private static Option<UiComponent> BuildControlTooltip()
        {
            Column content = new Column(4.px()).AlignItemsStart();
            content.Add(new Label(ModTranslation.AsModLoc("Adaptive Calendar Buttons")).IncFontSize());
            bool collapseEnabled = CalendarDiscovery.CollapseFeatureEnabled;
            bool hoverReveal = collapseEnabled && CalendarDiscovery.HoverRevealEnabled;
            if (!collapseEnabled)
            {
                content.Add(CreateMouseActionRow(KeyCode.Mouse0, "Open settings"));
            }
            else if (hoverReveal)
            {
                Row settingsRow = new Row(4.px()).AlignItemsCenter();
                settingsRow.Add(
                    CreateMouseLabel(KeyCode.Mouse0),
                    new Label(ModTranslation.AsModLoc("or")),
                    CreateMouseLabel(KeyCode.Mouse1),
                    new Label(ModTranslation.AsModLoc("Open settings")));
                content.Add(settingsRow);
            }
            else
            {
                content.Add(
                    CreateMouseActionRow(KeyCode.Mouse0, "Switch view"),
                    CreateMouseActionRow(KeyCode.Mouse1, "Open settings"));
            }

            Panel panel = new Panel(true)
                .StyleFloater()
                .BrightText()
                .ReducedPadding();
            panel.BodyAdd(content);
            return panel;
        }

        private static UiComponent CreateMouseActionRow(KeyCode mouseButton, string action)
        {
            Row row = new Row(4.px()).AlignItemsCenter();
            row.Add(CreateMouseLabel(mouseButton), new Label(ModTranslation.AsModLoc(action)));
            return row;
        }

        private static KeyBindUi CreateMouseLabel(KeyCode mouseButton) => new KeyBindUi().SetKeys(mouseButton);

        /// <summary>
        /// Tints the first Icon found among the button's children. If there is no icon, nothing
        /// changes.
        /// </summary>
        private static void UpdateMergedControlTint()
        {
            if (s_settingsButton == null)
            {
                return;
            }

            VisualElement icon = null;
            foreach (UiComponent child in s_settingsButton.AllChildren)
            {
                if (child is Icon iconComponent)
                {
                    icon = iconComponent.RootElement;
                    break;
                }
            }

            if (icon == null)
            {
                return;
            }

            // The icon takes RevealedIconColor only when collapse is enabled and the calendar is
            // not collapsed; in every other case it is white.
            bool revealed = CalendarDiscovery.CollapseFeatureEnabled && !CalendarDiscovery.IsCollapsed;
            icon.style.unityBackgroundImageTintColor = revealed
                ? CalendarPreferences.RevealedIconColor
                : UnityEngine.Color.white;
        }

        private static void HandlePrimaryButtonClick()
        {
            // This is the only case where left click collapses instead of opening settings,
            // matching the tooltip's "Switch view" row.
            if (CalendarDiscovery.CollapseFeatureEnabled && !CalendarDiscovery.HoverRevealEnabled)
            {
                SexyCalendarController.ToggleCollapsed();
                return;
            }

            SexyCalendarController.ToggleSettingsWindow();
        }

        private static void HandleSettingsPointerUp(PointerUpEvent evt)
        {
            // Button 2 is the middle mouse button: it toggles the discovery window.
            if (evt.button == 2)
            {
                SexyCalendarController.ToggleDiscoveryWindow();
                // Stopping propagation keeps ancestors of the button from also handling this
                // click.
                evt.StopPropagation();
                return;
            }

            // Button 1 is the right mouse button. It opens settings only when collapse is enabled;
            // otherwise the handler returns and the event carries on.
            if (evt.button != 1 || !CalendarDiscovery.CollapseFeatureEnabled)
            {
                return;
            }

            SexyCalendarController.ToggleSettingsWindow();
            evt.StopPropagation();
        }

        private static void Detach()
        {
            CalendarHoverReveal.Detach();
            // The button is copied to a local and all static fields are cleared first, so the
            // state resets even if removal throws.
            UiComponent button = s_settingsButton;
            s_settingsButton = null;
            s_calendarRoot = null;
            s_calendar1Target = null;
            s_calendar2Target = null;
            s_attachTarget = null;
            if (button == null)
            {
                return;
            }

            try
            {
                // A button that was never inserted has no parent, so removal is skipped.
                if (button.HasParent)
                {
                    button.RemoveFromHierarchy();
                }
            }
            catch
            {
            }
        }
    }
}
