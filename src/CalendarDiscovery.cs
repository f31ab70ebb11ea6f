/*
 * Finds the clickable controls under the calendar HUD, gives each a string identity that survives
 * UI rebuilds, and moves them into one attach target in a user-chosen order with per-control
 * visibility and icon tint. Tick counts frames and calls Refresh, which walks the root with
 * Collect, classifies special controls (escape menu, native speed slots, the injected speed
 * display and the gear), assigns IDs, reapplies saved preferences, rebuilds s_order, reparents
 * elements in NormalizeOrder and publishes the result into s_buttons. User actions change the
 * static hidden sets, s_order or a snapshot's colour, save through CalendarPreferences and then
 * run Refresh again. All state is static and keyed by live UiComponent or VisualElement
 * references; Clear restores tinted icons and resets every field. TrackMissingEntries removes
 * saved entries whose IDs stay absent after a discovery generation has settled.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;
using UnityEngine;
using Label = UnityEngine.UIElements.Label;

namespace SexyCalendar
{
    /// <summary>
    /// All members are static and share one set of state. The collections are keyed by component
    /// instances, so a rebuilt control is a new key until AssignStableIds maps it back to the same
    /// stable ID, and preferences are looked up by that ID.
    /// </summary>
    internal static class CalendarDiscovery
    {
        /// <summary>
        /// Published result of the last Refresh in displayed order (left to right). Each snapshot
        /// carries the index, row, visibility and colour that PopulateState filled in during that
        /// pass.
        /// </summary>
        private static readonly List<CalendarButtonSnapshot> s_buttons = new List<CalendarButtonSnapshot>();
        /// <summary>
        /// Stored order of managed components. When CalendarExpansionAnchor.ShouldExpandLeft is
        /// true it holds the displayed order reversed, so readers map a display position d to index
        /// Count - d - 1.
        /// </summary>
        private static readonly List<UiComponent> s_order = new List<UiComponent>();
        /// <summary>
        /// Stable IDs in the order they were first discovered, kept with the gear last;
        /// RestoreDefaultVisualOrder uses it to undo user reordering.
        /// </summary>
        private static readonly List<string> s_defaultVisualOrder = new List<string>();
        /// <summary>
        /// Components switched off entirely; ShouldDisplay checks this set before any collapse
        /// state, so membership hides a control in every mode.
        /// </summary>
        private static readonly HashSet<UiComponent> s_hidden = new HashSet<UiComponent>();
        /// <summary>
        /// Membership means the component is not shown while collapsed.
        /// </summary>
        private static readonly HashSet<UiComponent> s_hiddenWhenCollapsed = new HashSet<UiComponent>();
        /// <summary>
        /// Components not shown while expanded; consulted only when the collapse feature is on and
        /// s_isCollapsed is false.
        /// </summary>
        private static readonly HashSet<UiComponent> s_hiddenWhenExpanded = new HashSet<UiComponent>();
        /// <summary>
        /// Former parents that NormalizeOrder moved controls out of; HideEmptyAbandonedRows hides
        /// the ones left without children.
        /// </summary>
        private static readonly HashSet<UiComponent> s_abandonedRows = new HashSet<UiComponent>();
        /// <summary>
        /// Tint each icon had before its first recolour, so RestoreIconTint can put back that exact
        /// style value instead of a default.
        /// </summary>
        private static readonly Dictionary<VisualElement, StyleColor> s_originalIconTints =
            new Dictionary<VisualElement, StyleColor>();

        /// <summary>
        /// Icons currently carrying a custom tint; ApplyIconColors restores any of these that were
        /// not recoloured in the current pass.
        /// </summary>
        private static readonly HashSet<VisualElement> s_tintedIcons = new HashSet<VisualElement>();

        /// <summary>
        /// Fixed ID for the host wrapped around the external speed label; IsSpeedDisplay matches on
        /// it, and IsSpeedPresetControl and the layout preset treat it as a speed control.
        /// </summary>
        private const string SpeedDisplayStableId = "speed-plus-plus:current-speed-display";

        /// <summary>
        /// Minimum seconds after a new root/target pair appears before saved entries may be pruned.
        /// </summary>
        private const float DiscoveryStartupGraceSeconds = 60f;

        // Only begin key removal after the discovered set has stayed unchanged for a quiet period and
        // the absence has persisted.
        private const float DiscoveryStabilitySeconds = 15f;
        /// <summary>
        /// Seconds an ID must stay absent, once pruning is armed, before its saved preference is
        /// removed.
        /// </summary>
        private const float MissingEntryGraceSeconds = 45f;

        /// <summary>
        /// Component chosen in the settings view; Refresh clears it when the component is no longer
        /// in s_order.
        /// </summary>
        private static UiComponent s_selected;

        /// <summary>
        /// Host component created around the external speed label, so the label can sit in s_order
        /// and be hidden or tinted like a button.
        /// </summary>
        private static UiComponent s_speedDisplayWrapper;
        private static VisualElement s_speedDisplayLabel;
        /// <summary>
        /// Label colour captured before the first tint; it is only meaningful while
        /// s_speedDisplayTinted is true.
        /// </summary>
        private static StyleColor s_originalSpeedDisplayColor;
        private static bool s_speedDisplayTinted;
        /// <summary>
        /// The escape control is recognised but kept out of s_order. Its first native parent and
        /// child index are remembered so RestoreEscapeMenuToNativeParent can put it back if it has
        /// been moved.
        /// </summary>
        private static UiComponent s_escapeMenu;
        private static UiComponent s_escapeMenuNativeParent;
        private static int s_escapeMenuNativeIndex;
        /// <summary>
        /// Counts and root flag from the last Refresh; Snapshot reports them and HasChanged
        /// compares against them.
        /// </summary>
        private static int s_visibleCount;
        private static int s_rowCount;
        private static bool s_rootFound;

        /// <summary>
        /// Final stable ID last given to each component. AssignStableIds reads it to let a
        /// duplicate keep its slot number across refreshes.
        /// </summary>
        private static readonly Dictionary<UiComponent, string> s_assignedIds =
            new Dictionary<UiComponent, string>();

        /// <summary>
        /// Cached BuildStableId result per component, so the reflection-based identity is computed
        /// once per component instance rather than on every refresh.
        /// </summary>
        private static readonly Dictionary<UiComponent, string> s_assignedBaseIds =
            new Dictionary<UiComponent, string>();

        /// <summary>
        /// Base IDs already reported as duplicates, so each group is logged once until Clear
        /// empties this set.
        /// </summary>
        private static readonly HashSet<string> s_loggedIdCollisions =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Live IDs from the last tracked refresh; any difference from the new set resets
        /// s_stableSince.
        /// </summary>
        private static readonly HashSet<string> s_lastStableIds =
            new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Time each saved ID was first seen missing after pruning was armed; an ID that shows up
        /// again loses its entry.
        /// </summary>
        private static readonly Dictionary<string, float> s_missingSince =
            new Dictionary<string, float>(StringComparer.Ordinal);

        internal static bool CollapseFeatureEnabled { get { return s_collapseFeatureEnabled; } }
        internal static bool HoverRevealEnabled { get { return s_hoverRevealEnabled; } }
        internal static bool IsCollapsed { get { return s_isCollapsed; } }
        /// <summary>
        /// False when CalendarDock.GearButton is null. Otherwise it depends on the hidden sets, and
        /// the setters here never add the gear to them because its CanHide and CanCollapse are
        /// false.
        /// </summary>
        internal static bool GearShouldBeDisplayed { get { return ShouldDisplay(CalendarDock.GearButton); } }
        internal static bool HasSelection { get { return s_selected != null; } }

        /// <summary>
        /// Looks the selection up in the last published s_buttons, so a selection missing from that
        /// list or no selection yields the fallback text.
        /// </summary>
        internal static string SelectedName
        {
            get
            {
                CalendarButtonSnapshot button = s_buttons.Find(candidate => candidate.Component == s_selected);
                return button?.Name ?? "No calendar entry selected";
            }
        }

        /// <summary>
        /// Loaded from CalendarPreferences in Initialize and written back by the matching setters.
        /// </summary>
        private static bool s_collapseFeatureEnabled;
        private static bool s_hoverRevealEnabled;

        /// <summary>
        /// Removes the sexy-calendar:collapse-control saved entry before anything reads entries,
        /// then loads both feature flags. It starts collapsed only when both flags are on, the same
        /// state SetHoverRevealEnabled produces.
        /// </summary>
        internal static void Initialize()
        {
            ModDisplayNameResolver.Initialize();
            CalendarPreferences.PruneEntries(new[] { "sexy-calendar:collapse-control" });
            s_collapseFeatureEnabled = CalendarPreferences.CollapseFeatureEnabled;
            s_hoverRevealEnabled = CalendarPreferences.HoverRevealEnabled;
            s_isCollapsed = s_collapseFeatureEnabled && s_hoverRevealEnabled;
        }

        /// <summary>
        /// Reduced or full state. ShouldDisplay ignores it while the collapse feature is off, and
        /// every path that turns the feature off also sets it to false.
        /// </summary>
        private static bool s_isCollapsed;
        /// <summary>
        /// Frames Tick still waits before the next Refresh; 0 makes the next Tick refresh.
        /// </summary>
        private static int s_framesUntilRefresh;

        /// <summary>
        /// Root and attach target of the current discovery generation plus its timestamps;
        /// TrackMissingEntries restarts all of them when either component changes or the HUD is not
        /// live.
        /// </summary>
        private static UiComponent s_pruneRoot;
        private static UiComponent s_pruneTarget;
        private static float s_generationSince;
        private static float s_stableSince;
        private static bool s_pruningArmed;

        /// <summary>
        /// Does not refresh by itself; it zeroes the countdown so the next Tick runs Refresh.
        /// Callers that also call Refresh directly therefore get a second refresh on the following
        /// tick.
        /// </summary>
        internal static void RequestRefresh()
        {
            s_framesUntilRefresh = 0;
        }

        /// <summary>
        /// Refreshes at once and restarts the 30-frame countdown, so the periodic refresh does not
        /// fall due right after this one.
        /// </summary>
        internal static void RefreshNow()
        {
            s_framesUntilRefresh = 30;
            Refresh();
        }

        /// <summary>
        /// Post-decrement: starting from 30, calls see 30 down to 1 and return, and the 31st call
        /// sees 0, resets to 30 and refreshes. So while nothing requests a refresh, Refresh runs
        /// once every 31 calls.
        /// </summary>
        internal static void Tick()
        {
            if (s_framesUntilRefresh-- > 0)
            {
                return;
            }

            s_framesUntilRefresh = 30;
            Refresh();
        }

        /// <summary>
        /// Copies s_buttons into a new array, so the caller cannot change the list, though the
        /// snapshot objects inside are shared. IsSpeedPlusPlusLoaded scans the loaded assemblies on
        /// every call.
        /// </summary>
        internal static CalendarSnapshot Snapshot()
        {
            return new CalendarSnapshot
            {
                RootFound = s_rootFound,
                SpeedPlusPlusDetected = IsSpeedPlusPlusLoaded(),
                CollapseFeatureEnabled = s_collapseFeatureEnabled,
                HoverRevealEnabled = s_hoverRevealEnabled,
                IsCollapsed = s_isCollapsed,
                VisibleCount = s_visibleCount,
                RowCount = s_rowCount,
                Buttons = s_buttons.ToArray()
            };
        }

        /// <summary>
        /// Restores tints first, because RestoreAllIconTints needs s_originalIconTints and the
        /// speed label reference to put the original colours back. The feature flags are reset to
        /// false rather than reloaded; only Initialize reads them from preferences again.
        /// </summary>
        internal static void Clear()
        {
            RestoreAllIconTints();
            s_buttons.Clear();
            s_order.Clear();
            s_defaultVisualOrder.Clear();
            s_hidden.Clear();
            s_hiddenWhenCollapsed.Clear();
            s_hiddenWhenExpanded.Clear();
            s_abandonedRows.Clear();
            s_assignedIds.Clear();
            s_assignedBaseIds.Clear();
            s_loggedIdCollisions.Clear();
            s_lastStableIds.Clear();
            s_missingSince.Clear();
            s_selected = null;
            s_speedDisplayWrapper = null;
            s_speedDisplayLabel = null;
            s_speedDisplayTinted = false;
            s_escapeMenu = null;
            s_escapeMenuNativeParent = null;
            s_escapeMenuNativeIndex = 0;
            s_visibleCount = 0;
            s_rowCount = 0;
            s_rootFound = false;
            s_collapseFeatureEnabled = false;
            s_hoverRevealEnabled = false;
            s_isCollapsed = false;
            s_framesUntilRefresh = 0;
            s_pruneRoot = null;
            s_pruneTarget = null;
            s_generationSince = 0f;
            s_stableSince = 0f;
            s_pruningArmed = false;

            ModDisplayNameResolver.Clear();
            CalendarExpansionAnchor.Reset();
        }

        /// <summary>
        /// An unchanged flag returns early, without saving or redrawing. Turning the feature off
        /// forces the expanded state. Turning it on collapses only with hover reveal; otherwise
        /// s_isCollapsed stays as it was, which is false while the feature is off.
        /// </summary>
        internal static void SetCollapseFeatureEnabled(bool enabled)
        {
            if (s_collapseFeatureEnabled == enabled)
            {
                return;
            }

            s_collapseFeatureEnabled = enabled;
            CalendarPreferences.SetCollapseFeatureEnabled(enabled);

            if (!enabled)
            {
                s_isCollapsed = false;
            }
            else if (s_hoverRevealEnabled)
            {
                // Starting directly in the reduced state is least intrusive for players using this feature.
                s_isCollapsed = true;

            }

            ApplyVisibility();
            CalendarDock.UpdateMergedControl();
            RequestRefresh();
            SexyCalendarController.RefreshSettingsWindow();
        }

        /// <summary>
        /// Collapsed state follows the flag. Enabling hover reveal with the feature on collapses
        /// until SetHovering reports a hover, and disabling it expands and leaves ToggleCollapsed
        /// in charge.
        /// </summary>
        internal static void SetHoverRevealEnabled(bool enabled)
        {
            if (s_hoverRevealEnabled == enabled)
            {
                return;
            }

            s_hoverRevealEnabled = enabled;
            CalendarPreferences.SetHoverRevealEnabled(enabled);
            s_isCollapsed = enabled && s_collapseFeatureEnabled;
            ApplyVisibility();
            RequestRefresh();
            SexyCalendarController.RefreshSettingsWindow();
        }

        /// <summary>
        /// Ignored unless both flags are on. Hovering expands and leaving collapses. Repeated calls
        /// with the same value return before ApplyVisibility, so frequent hover events do no work.
        /// </summary>
        internal static void SetHovering(bool hovering)
        {
            if (!s_collapseFeatureEnabled || !s_hoverRevealEnabled)
            {
                return;
            }

            bool shouldCollapse = !hovering;
            if (s_isCollapsed == shouldCollapse)
            {
                return;
            }

            s_isCollapsed = shouldCollapse;
            ApplyVisibility();
            RequestRefresh();
        }

        /// <summary>
        /// Manual mode only: it returns while hover reveal is on, because SetHovering controls the
        /// state then.
        /// </summary>
        internal static void ToggleCollapsed()
        {
            if (!s_collapseFeatureEnabled || s_hoverRevealEnabled)
            {
                return;
            }

            s_isCollapsed = !s_isCollapsed;
            ApplyVisibility();
            RequestRefresh();
        }


        /// <summary>
        /// changed is true when membership disagrees with the request: the button is hidden and
        /// asked to show, or not hidden and asked to hide. Buttons with CanHide false, such as the
        /// gear and the escape entry, are ignored.
        /// </summary>
        internal static void SetShown(CalendarButtonSnapshot button, bool shown)
        {
            if (button == null || !button.CanHide || button.Component == null)
            {
                return;
            }

            bool changed = s_hidden.Contains(button.Component) == shown;
            if (!changed)
            {
                return;
            }

            if (shown)
            {
                s_hidden.Remove(button.Component);
            }
            else
            {
                s_hidden.Add(button.Component);
            }

            CommitButtonStateChange();
        }

        /// <summary>
        /// Same pattern as SetShown for the collapsed set. Membership means hidden, so shown false
        /// adds the component. Buttons with CanCollapse false are left alone.
        /// </summary>
        internal static void SetShowWhenCollapsed(CalendarButtonSnapshot button, bool shown)
        {
            if (button == null || !button.CanCollapse || button.Component == null)
            {
                return;
            }

            bool changed = s_hiddenWhenCollapsed.Contains(button.Component) == shown;
            if (!changed)
            {
                return;
            }

            SetMembership(s_hiddenWhenCollapsed, button.Component, excluded: !shown);
            CommitButtonStateChange();
        }

        /// <summary>
        /// Mirror of SetShowWhenCollapsed for the expanded set.
        /// </summary>
        internal static void SetShowWhenExpanded(CalendarButtonSnapshot button, bool shown)
        {
            if (button == null || !button.CanCollapse || button.Component == null)
            {
                return;
            }

            bool changed = s_hiddenWhenExpanded.Contains(button.Component) == shown;
            if (!changed)
            {
                return;
            }

            SetMembership(s_hiddenWhenExpanded, button.Component, excluded: !shown);
            CommitButtonStateChange();
        }

        /// <summary>
        /// Captures per-button entries from s_order and s_buttons in the same shape that
        /// RestoreBulkState reads back.
        /// </summary>
        internal static CalendarBulkStateSnapshot CaptureBulkState()
        {
            return new CalendarBulkStateSnapshot { Entries = CaptureCurrentStateEntries() };
        }

        /// <summary>
        /// Changes only buttons whose state differs and commits once at the end, so a call that
        /// changes nothing neither saves nor refreshes.
        /// </summary>
        internal static void SetAllShown(bool shown)
        {
            bool changed = false;
            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                if (button?.Component == null || !button.CanHide)
                {
                    continue;
                }

                bool current = !s_hidden.Contains(button.Component);
                if (current != shown)
                {
                    SetMembership(s_hidden, button.Component, excluded: !shown);
                    changed = true;
                }
            }

            if (changed)
            {
                CommitButtonStateChange();
            }
        }

        /// <summary>
        /// Same as SetAllShown for the collapsed set, limited to buttons with CanCollapse.
        /// </summary>
        internal static void SetAllShowWhenCollapsed(bool shown)
        {
            bool changed = false;
            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                if (button?.Component == null || !button.CanCollapse)
                {
                    continue;
                }

                bool current = !s_hiddenWhenCollapsed.Contains(button.Component);
                if (current != shown)
                {
                    SetMembership(s_hiddenWhenCollapsed, button.Component, excluded: !shown);
                    changed = true;
                }
            }

            if (changed)
            {
                CommitButtonStateChange();
            }
        }

        /// <summary>
        /// Same as SetAllShown for the expanded set, limited to buttons with CanCollapse.
        /// </summary>
        internal static void SetAllShowWhenExpanded(bool shown)
        {
            bool changed = false;
            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                if (button?.Component == null || !button.CanCollapse)
                {
                    continue;
                }

                bool current = !s_hiddenWhenExpanded.Contains(button.Component);
                if (current != shown)
                {
                    SetMembership(s_hiddenWhenExpanded, button.Component, excluded: !shown);
                    changed = true;
                }
            }

            if (changed)
            {
                CommitButtonStateChange();
            }
        }

        /// <summary>
        /// Entries are matched by StableId, so a button whose component was rebuilt since the
        /// capture still matches if its ID is the same. A later entry with a duplicate ID
        /// overwrites an earlier one, and buttons without an entry keep their current state.
        /// </summary>
        internal static void RestoreBulkState(CalendarBulkStateSnapshot snapshot)
        {
            if (snapshot?.Entries == null)
            {
                return;
            }

            var values = new Dictionary<string, CalendarPreferenceValue>(StringComparer.Ordinal);
            foreach (CalendarPreferenceValue entry in snapshot.Entries)
            {
                if (entry != null && !string.IsNullOrWhiteSpace(entry.StableId))
                {
                    values[entry.StableId] = entry;
                }
            }

            bool changed = false;
            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                if (button?.Component == null || !values.TryGetValue(button.StableId, out CalendarPreferenceValue state))
                {
                    continue;
                }

                if (button.CanHide)
                {
                    bool currentlyVisible = !s_hidden.Contains(button.Component);
                    if (currentlyVisible != state.Shown)
                    {
                        SetMembership(s_hidden, button.Component, excluded: !state.Shown);
                        changed = true;
                    }
                }

                if (button.CanCollapse)
                {
                    bool currentlyShownWhenCollapsed = !s_hiddenWhenCollapsed.Contains(button.Component);
                    bool currentlyShownWhenExpanded = !s_hiddenWhenExpanded.Contains(button.Component);
                    if (currentlyShownWhenCollapsed != state.ShowWhenCollapsed)
                    {
                        SetMembership(s_hiddenWhenCollapsed, button.Component, excluded: !state.ShowWhenCollapsed);
                        changed = true;
                    }

                    if (currentlyShownWhenExpanded != state.ShowWhenExpanded)
                    {
                        SetMembership(s_hiddenWhenExpanded, button.Component, excluded: !state.ShowWhenExpanded);
                        changed = true;
                    }
                }

                // Colours are compared case-insensitively after NormalizeOptionalHex, so only a
                // different value counts as a change.
                string normalizedColor = CalendarIconColors.NormalizeOptionalHex(state.IconColorHex);
                if (!string.Equals(button.IconColorHex, normalizedColor, StringComparison.OrdinalIgnoreCase))
                {
                    button.IconColorHex = normalizedColor;
                    changed = true;
                }
            }

            if (changed)
            {
                CommitButtonStateChange();
                // A colour-only undo is not seen as a change by Refresh (the snapshots already
                // hold the restored colour), so the settings window is redrawn here.
                SexyCalendarController.RefreshSettingsWindow();
            }
        }


        /// <summary>
        /// Order matters. Saved entries are wiped first so nothing old is reapplied,
        /// RestoreDefaultVisualOrder and RestoreDefaultVisibility rebuild the in-memory state,
        /// PersistCurrentEntries writes that state back as the new saved entries, and
        /// NormalizeOrder moves elements before Refresh reads them. Refresh notifies the controller
        /// only on change, so the settings window is redrawn explicitly otherwise.
        /// </summary>
        internal static void ResetButtonsToDefaults()
        {
            // Forget every saved per-button value first, the colours cached on the buttons too.
            CalendarPreferences.PruneEntries(CalendarPreferences.EntryIds);
            s_buttons.ForEach(button => button.IconColorHex = null);
            s_collapseFeatureEnabled = false;
            s_hoverRevealEnabled = false;
            s_isCollapsed = false;
            CalendarPreferences.SetCollapseFeatureEnabled(false);
            CalendarPreferences.SetHoverRevealEnabled(false);
            CalendarPreferences.SetExpandLeft(true);
            CalendarPreferences.ResetRevealedIconColor();
            RestoreDefaultVisualOrder();
            RestoreDefaultVisibility();
            PersistCurrentEntries();
            NormalizeOrder();
            CalendarExpansionAnchor.Tick();
            RequestRefresh();
            bool refreshed = Refresh();
            if (!refreshed)
            {
                SexyCalendarController.RefreshSettingsWindow();
            }
        }

        // Mafi/Mori --> SpeedXX/Speed++ --> Sexy Calendar.
        internal static void ApplySpeedAndModLayout()
        {
            // One-shot preset. Every non-gear control is unhidden. Among controls with
            // CanCollapse, only speed controls (native slots and the speed display) stay visible
            // while collapsed, and when hover reveal is off those speed controls are hidden while
            // expanded. The preset then rewrites s_order and turns the collapse feature on.
            bool expandLeft = CalendarExpansionAnchor.ShouldExpandLeft;
            CalendarButtonSnapshot gear = s_buttons.Find(
                button => button != null && button.IsGear);
            CalendarButtonSnapshot speedDisplay = s_buttons.Find(IsSpeedDisplay);
            // Native speed buttons sorted by slot number, from 0 (pause) to 4.
            List<CalendarButtonSnapshot> speedControls = s_buttons
                .Where(button => button != null && button.NativeSpeedSlot >= 0)
                .OrderBy(button => button.NativeSpeedSlot)
                .ToList();
            // All remaining controls except the gear, in their current displayed order.
            List<CalendarButtonSnapshot> hudButtons = s_buttons
                .Where(button => button != null && !button.IsGear
                    && !IsSpeedPresetControl(button))
                .ToList();

            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                UiComponent component = button?.Component;
                if (component == null || button.IsGear)
                {
                    continue;
                }

                if (button.CanHide)
                {
                    s_hidden.Remove(component);
                }

                if (button.CanCollapse)
                {
                    bool speedMenu = IsSpeedPresetControl(button);
                    SetMembership(s_hiddenWhenCollapsed, component, excluded: !speedMenu);
                    SetMembership(s_hiddenWhenExpanded, component, excluded: !s_hoverRevealEnabled && speedMenu);
                }
            }

            // When expanding left, s_order holds the visual order reversed, so the final list is
            // inserted backwards in that case.
            var desiredVisual = new List<UiComponent>(s_order.Count);
            // Each component is placed at most once; a later group skips anything already added.
            var added = new HashSet<UiComponent>();
            void Add(CalendarButtonSnapshot button)
            {
                if (button?.Component != null && added.Add(button.Component))
                {
                    desiredVisual.Add(button.Component);
                }
            }

            // desiredVisual is built in displayed order. Expanding right it is gear, speed slots,
            // speed display, other controls; expanding left it is speed display, speed slots,
            // other controls, gear. Controls not covered by these groups follow in both cases.
            if (!expandLeft)
            {
                Add(gear);
            }

            if (expandLeft)
            {
                Add(speedDisplay);
            }

            foreach (CalendarButtonSnapshot control in speedControls)
            {
                Add(control);
            }

            if (!expandLeft)
            {
                Add(speedDisplay);
            }

            foreach (CalendarButtonSnapshot button in hudButtons)
            {
                Add(button);
            }

            if (expandLeft)
            {
                Add(gear);
            }

            // Preserve the observed order of discoverable controls that this one-shot preset does not manage.
            foreach (UiComponent component in s_order)
            {
                if (component != null && added.Add(component))
                {
                    desiredVisual.Add(component);
                }
            }

            s_order.Clear();
            if (expandLeft)
            {
                for (int index = desiredVisual.Count - 1; index >= 0; index--)
                {
                    s_order.Add(desiredVisual[index]);
                }
            }
            else
            {
                s_order.AddRange(desiredVisual);
            }

            // The preset always switches the collapse feature on; with hover reveal it also starts
            // collapsed.
            s_collapseFeatureEnabled = true;
            CalendarPreferences.SetCollapseFeatureEnabled(true);
            if (s_hoverRevealEnabled)
            {
                s_isCollapsed = true;
            }

            // Saved before NormalizeOrder and Refresh, so the saved order that SynchronizeOrder
            // reads during Refresh matches the new s_order.
            PersistCurrentEntries();
            NormalizeOrder();
            ApplyVisibility();
            CalendarDock.UpdateMergedControl();
            RequestRefresh();
            bool refreshed = Refresh();
            if (!refreshed)
            {
                SexyCalendarController.RefreshSettingsWindow();
            }
        }

        /// <summary>
        /// The flag changes how s_order maps to the display, so NormalizeOrder reinserts the
        /// elements in the new direction. When switching to right expansion, PrepareExpandRight
        /// runs before the preference is changed.
        /// </summary>
        internal static void SetExpandLeft(bool expandLeft)
        {
            if (CalendarPreferences.ExpandLeft == expandLeft)
            {
                return;
            }

            if (!expandLeft)
            {
                CalendarExpansionAnchor.PrepareExpandRight();
            }

            CalendarPreferences.SetExpandLeft(expandLeft);
            NormalizeOrder();
            CalendarExpansionAnchor.Tick();
            RequestRefresh();
            bool refreshed = Refresh();
            if (!refreshed)
            {
                SexyCalendarController.RefreshSettingsWindow();
            }
        }

        /// <summary>
        /// The gear cannot be tinted. The tint is applied at once and then saved. This save is
        /// needed because Refresh reloads IconColorHex from preferences in ApplyPersistedState and
        /// PopulateState, which would otherwise reset the colour.
        /// </summary>
        internal static void SetButtonIconColor(string stableId, string colorHex)
        {
            if (string.IsNullOrWhiteSpace(stableId))
            {
                return;
            }

            CalendarButtonSnapshot button = s_buttons.Find(
                candidate => candidate != null && string.Equals(candidate.StableId, stableId, StringComparison.Ordinal));
            if (button == null || button.IsGear)
            {
                return;
            }

            string normalized = CalendarIconColors.NormalizeOptionalHex(colorHex);
            if (string.Equals(button.IconColorHex, normalized, StringComparison.OrdinalIgnoreCase))
            {
                return;
            }

            button.IconColorHex = normalized;
            ApplyIconColors();
            PersistCurrentEntries();
            RequestRefresh();
            SexyCalendarController.RefreshSettingsWindow();
        }

        /// <summary>
        /// Buttons without a stable ID are skipped, since their colour could not be saved and would
        /// be lost on the next Refresh.
        /// </summary>
        internal static void SetAllButtonIconColors(string colorHex)
        {
            string normalized = CalendarIconColors.NormalizeOptionalHex(colorHex);
            bool changed = false;
            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                if (button == null || button.IsGear || string.IsNullOrWhiteSpace(button.StableId) ||
                    string.Equals(button.IconColorHex, normalized, StringComparison.OrdinalIgnoreCase))
                {
                    continue;
                }

                button.IconColorHex = normalized;
                changed = true;
            }

            if (!changed)
            {
                return;
            }

            ApplyIconColors();
            PersistCurrentEntries();
            RequestRefresh();
            SexyCalendarController.RefreshSettingsWindow();
        }

        /// <summary>
        /// Only the sign of direction is used, in screen terms; when expanding left s_order is
        /// reversed, so the sign is flipped. Example: s_order [A,B,C] shows C,B,A; moving B right
        /// (+1) targets index 0, giving [B,A,C], which shows C,A,B, with B one step to the right.
        /// </summary>
        internal static void Move(CalendarButtonSnapshot button, int direction)
        {
            if (button == null || button.Component == null || direction == 0)
            {
                return;
            }

            int index = s_order.IndexOf(button.Component);
            int logicalDirection = CalendarExpansionAnchor.ShouldExpandLeft
                ? -Math.Sign(direction) : Math.Sign(direction);
            int target = index + logicalDirection;

            if (index < 0 || target < 0 || target >= s_order.Count)
            {
                return;
            }

            PersistCurrentEntries();

            UiComponent component = s_order[index];
            s_order.RemoveAt(index);
            s_order.Insert(target, component);

            // The new order is saved before Refresh, because SynchronizeOrder rebuilds s_order
            // from the saved order and would otherwise undo the move.
            PersistCurrentEntries();
            NormalizeOrder();
            RequestRefresh();
            Refresh();
            return;
        }

        /// <summary>
        /// Uses the same index mapping as Move, so it returns true exactly when Move would change
        /// s_order.
        /// </summary>
        internal static bool CanMove(CalendarButtonSnapshot button, int direction)
        {
            if (button?.Component == null || direction == 0)
            {
                return false;
            }

            int index = s_order.IndexOf(button.Component);
            int logicalDirection = CalendarExpansionAnchor.ShouldExpandLeft
                ? -Math.Sign(direction) : Math.Sign(direction);
            int target = index + logicalDirection;
            return index >= 0 && target >= 0 && target < s_order.Count;
        }


        /// <summary>
        /// Passing null or a snapshot without a component clears the selection; the settings view
        /// is notified only when the selected component actually changes.
        /// </summary>
        internal static void Select(CalendarButtonSnapshot button)
        {
            UiComponent component = button?.Component;
            if (s_selected == component)
            {
                return;
            }

            s_selected = component;
            SexyCalendarController.RefreshSettingsSelection();
        }

        internal static bool IsSelected(CalendarButtonSnapshot button)
        {
            return button != null && button.Component == s_selected;
        }


        internal static bool IsSelectedComponent(UiComponent component)
        {
            return component == s_selected;
        }

        /// <summary>
        /// Finds the selected snapshot in s_buttons; with no match, Move receives null and does
        /// nothing.
        /// </summary>
        internal static void MoveSelected(int direction)
        {
            CalendarButtonSnapshot button = s_buttons.Find(candidate => candidate.Component == s_selected);
            Move(button, direction);
        }

        internal static bool CanMoveSelected(int direction)
        {
            CalendarButtonSnapshot button = s_buttons.Find(candidate => candidate.Component == s_selected);
            return CanMove(button, direction);
        }

        /// <summary>
        /// One discovery pass: collect snapshots under the calendar root, reclassify special
        /// controls, append the speed display and gear, give every snapshot a stable ID, reapply
        /// saved state and order, reparent elements, then rebuild s_buttons in displayed order.
        /// Returns whether HasChanged found a difference from the previous list; the controller
        /// window is refreshed only then.
        /// </summary>
        private static bool Refresh()
        {
            UiComponent root = CalendarDock.CalendarRoot;
            UiComponent target = CalendarDock.AttachTarget;
            var eligible = new List<CalendarButtonSnapshot>();
            var rows = new Dictionary<UiComponent, int>();
            // Collect numbers rows per parent, but PopulateState later sets every published row to
            // 1.
            int nextRow = 1;
            s_rootFound = root?.RootElement != null;

            if (s_rootFound)
            {
                Collect(root, eligible, rows, ref nextRow, 0);
            }

            var results = new List<CalendarButtonSnapshot>();
            foreach (CalendarButtonSnapshot button in eligible)
            {
                // The escape control is either the component remembered earlier or any button
                // under Calendar2Target whose click action lives in a Mafi assembly. It gets a
                // fixed ID but is left out of results, so it never enters s_order and keeps its
                // native place.
                if (button.Component == s_escapeMenu || IsNativeEscapeControl(button))
                {
                    RememberEscapeMenu(button);
                    button.CanHide = false;
                    button.Name = ModTranslation.Get("Escape menu");
                    button.StableId = "native:escape-menu";
                    s_assignedIds[button.Component] = button.StableId;
                    continue;
                }

                bool moriOverlord = IsMoriOverlordButton(button);
                // Speed slot detection takes priority over the overlord check; other buttons get
                // their owning mod's display name only when ExtractName found nothing usable.
                if (TryGetNativeSpeedSlot(button, target, out int speedSlot))
                {
                    button.NativeSpeedSlot = speedSlot;
                    button.Name = GetNativeSpeedTitle(speedSlot);
                }
                else if (moriOverlord)
                {
                    button.Name = ModTranslation.Get("Mori++ Overlord Menu");
                }
                else if (string.IsNullOrWhiteSpace(button.Name))
                {
                    button.Name = ResolveOwningModDisplayName(button);
                }

                // A sourced tooltip needs real tooltip text, not the 'No tooltip exposed'
                // fallback, and a control from outside the Mafi, Unity and SexyCalendar
                // assemblies, or the overlord button.
                button.ShowSourcedTooltip = (moriOverlord
                        || IsGenuineThirdPartyButton(button)) && HasSourcedTooltip(button.Tooltip);
                results.Add(button);
            }

            // Puts the escape control back under its remembered parent if something moved it,
            // before the speed display is appended to the target.
            RestoreEscapeMenuToNativeParent();
            AddSpeedPlusDisplay(results, target);

            UiComponent settings = CalendarDock.GearButton;

            // The gear is added as a synthetic snapshot with a fixed ID and CanHide and
            // CanCollapse false, so none of the visibility setters can hide it.
            if (settings != null)
            {
                results.Add(new CalendarButtonSnapshot
                {
                    Component = settings,
                    StableId = "sexy-calendar:settings",
                    Parent = CalendarDock.AttachTarget,
                    ComponentType = settings.GetType().Name,
                    Name = "Adaptive Calendar Buttons",
                    Tooltip = ExtractTooltip(settings, settings.RootElement),
                    ShowSourcedTooltip = true,
                    IsGear = true,
                    CanHide = false,
                    CanCollapse = false
                });
            }

            // Step order: IDs must exist before the default order is recorded and preferences are
            // read, and ApplyPersistedState fills the hidden sets and colours before
            // SynchronizeOrder rebuilds s_order.
            AssignStableIds(results);
            RememberDefaultVisualOrder(results);
            ApplyPersistedState(results);
            SynchronizeOrder(results);

            // A selected component no longer in s_order is dropped, so the selection cannot point
            // at a control that has left the HUD.
            if (s_selected != null && !s_order.Contains(s_selected))
            {
                s_selected = null;
            }

            NormalizeOrder();

            var latest = new List<CalendarButtonSnapshot>();
            int visible = 0;
            bool expandLeft = CalendarExpansionAnchor.ShouldExpandLeft;
            // Walks s_order in displayed order; PopulateState numbers the snapshots from 1 in that
            // order and counts the ones that ShouldDisplay allows.
            for (int displayIndex = 0; displayIndex < s_order.Count; displayIndex++)
            {
                int orderIndex = expandLeft ? s_order.Count - displayIndex - 1 : displayIndex;
                UiComponent component = s_order[orderIndex];
                CalendarButtonSnapshot button = results.Find(candidate => candidate.Component == component);

                if (button != null)
                {
                    PopulateState(button, latest.Count + 1, 1);

                    if (button.Visible)
                    {
                        visible++;
                    }

                    latest.Add(button);
                }
            }

            // Compared with the previous s_buttons before that list is replaced.
            bool changed = HasChanged(latest, visible, latest.Count > 0 ? 1 : 0);
            s_buttons.Clear();
            s_buttons.AddRange(latest);
            s_visibleCount = visible;
            s_rowCount = latest.Count > 0 ? 1 : 0;
            // Applied after s_buttons is replaced, so the icon colours are those just loaded.
            ApplyVisibility();

            // Runs after the saved state was applied, so only IDs absent from this pass can begin
            // counting toward pruning.
            TrackMissingEntries(root, target, results);

            if (changed)
            {
                SexyCalendarController.RefreshWindow();
            }

            return changed;
        }

        /// <summary>
        /// Appends newly seen IDs and keeps the gear last by inserting before it once it is
        /// recorded. Example: [A, gear] plus new B and C becomes [A, B, C, gear], because
        /// settingsIndex advances after each insert. IDs already present keep their first-seen
        /// position.
        /// </summary>
        private static void RememberDefaultVisualOrder(List<CalendarButtonSnapshot> eligible)
        {
            if (eligible == null || eligible.Count == 0)
            {
                return;
            }

            var existing = new HashSet<string>(s_defaultVisualOrder, StringComparer.Ordinal);
            int settingsIndex = s_defaultVisualOrder.IndexOf("sexy-calendar:settings");
            foreach (CalendarButtonSnapshot button in eligible)
            {
                string stableId = button?.StableId;
                if (string.IsNullOrWhiteSpace(stableId) || button.IsGear || !existing.Add(stableId))
                {
                    continue;
                }

                if (settingsIndex >= 0)
                {
                    s_defaultVisualOrder.Insert(settingsIndex++, stableId);
                }
                else
                {
                    s_defaultVisualOrder.Add(stableId);
                }
            }

            CalendarButtonSnapshot gear = eligible.Find(button => button != null && button.IsGear);
            if (gear != null && !string.IsNullOrWhiteSpace(gear.StableId) && existing.Add(gear.StableId))
            {
                s_defaultVisualOrder.Add(gear.StableId);
            }
        }

        /// <summary>
        /// Builds the displayed order from the default list, then current controls not in it, then
        /// the gear, and stores it reversed into s_order. This is the form s_order takes when
        /// expanding left, whatever the current direction.
        /// </summary>
        private static void RestoreDefaultVisualOrder()
        {
            var eligibleByStableId = new Dictionary<string, UiComponent>(StringComparer.Ordinal);
            UiComponent gear = null;
            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                if (button?.Component == null || string.IsNullOrWhiteSpace(button.StableId))
                {
                    continue;
                }

                eligibleByStableId[button.StableId] = button.Component;
                if (button.IsGear)
                {
                    gear = button.Component;
                }
            }

            // Current controls not yet in the default list are preserved afterward in observed order.
            var visualOrder = new List<UiComponent>(s_order.Count);
            var added = new HashSet<UiComponent>();
            foreach (string stableId in s_defaultVisualOrder)
            {
                if (eligibleByStableId.TryGetValue(stableId, out UiComponent component)
                    && component != gear && added.Add(component))
                {
                    visualOrder.Add(component);
                }
            }

            foreach (UiComponent component in s_order)
            {
                if (component != null && component != gear && added.Add(component))
                {
                    visualOrder.Add(component);
                }
            }

            if (gear != null && added.Add(gear))
            {
                visualOrder.Add(gear);
            }

            s_order.Clear();
            for (int index = visualOrder.Count - 1; index >= 0; index--)
            {
                s_order.Add(visualOrder[index]);
            }
        }

        /// <summary>
        /// Clears all three hidden sets, then hides the native speed slot buttons when the speed
        /// add-on assembly is loaded. This is the same default ApplyPersistedState gives buttons
        /// without saved preferences.
        /// </summary>
        private static void RestoreDefaultVisibility()
        {
            bool speedPlusPlusLoaded = IsSpeedPlusPlusLoaded();

            s_hidden.Clear();
            s_hiddenWhenCollapsed.Clear();
            s_hiddenWhenExpanded.Clear();
            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                bool defaultHidden = button?.Component != null && button.CanHide
                    && button.NativeSpeedSlot >= 0 && speedPlusPlusLoaded;
                if (defaultHidden)
                {
                    s_hidden.Add(button.Component);
                }
            }

            ApplyVisibility();
            CalendarDock.UpdateMergedControl();
        }

        /// <summary>
        /// Depth-first walk down to depth 14 that records each button for which
        /// IsSexyCalendarControl is false, and still recurses into buttons, so nested buttons are
        /// collected too. Each parent that holds buttons gets the next row number in first-seen
        /// order; Index is the 1-based discovery position.
        /// </summary>
        private static void Collect(UiComponent current, List<CalendarButtonSnapshot> results,
            Dictionary<UiComponent, int> rows, ref int nextRow, int depth)
        {
            if (current == null || depth > 14)
            {
                return;
            }

            foreach (UiComponent child in current.AllChildren)
            {
                if (!CalendarDock.IsSexyCalendarControl(child) && CalendarDock.IsButton(child))
                {
                    if (!rows.TryGetValue(current, out int row))
                    {
                        row = nextRow++;
                        rows[current] = row;
                    }

                    VisualElement element = child.RootElement;
                    string tooltip = ExtractTooltip(child, element);
                    results.Add(new CalendarButtonSnapshot
                    {
                        Index = results.Count + 1,
                        Row = row,
                        ComponentType = child.GetType().Name,
                        Name = ExtractName(element),
                        Tooltip = tooltip,
                        Visible = IsDisplayed(element),
                        CanHide = true,
                        Component = child,
                        Parent = current,
                    });
                }

                Collect(child, results, rows, ref nextRow, depth + 1);
            }
        }

        /// <summary>
        /// Groups snapshots by their preset ID or by a cached BuildStableId value. A preset ID
        /// alone in its group is kept as it is; every other group gets IDs of the form
        /// base|group:N|slot:K, including a lone dynamic ID, which becomes base|group:1|slot:1.
        /// Example: three identical buttons get slots 1 to 3. If the group grows to 4 the prefix
        /// changes, so every slot and its saved state start over.
        /// </summary>
        private static void AssignStableIds(List<CalendarButtonSnapshot> eligible)
        {
            var groups = new Dictionary<string, List<CalendarButtonSnapshot>>(StringComparer.Ordinal);
            var explicitIds = new HashSet<CalendarButtonSnapshot>();
            foreach (CalendarButtonSnapshot button in eligible)
            {
                if (button?.Component == null)
                {
                    continue;
                }

                string identity = button.StableId;
                if (!string.IsNullOrWhiteSpace(identity))
                {
                    explicitIds.Add(button);
                }
                else if (!s_assignedBaseIds.TryGetValue(button.Component, out identity))
                {
                    identity = BuildStableId(button);
                    s_assignedBaseIds[button.Component] = identity;
                }

                if (!groups.TryGetValue(identity, out List<CalendarButtonSnapshot> group))
                {
                    group = new List<CalendarButtonSnapshot>();
                    groups.Add(identity, group);
                }

                group.Add(button);
            }

            foreach (KeyValuePair<string, List<CalendarButtonSnapshot>> entry in groups)
            {
                string baseId = entry.Key;
                List<CalendarButtonSnapshot> group = entry.Value;
                if (group.Count == 1 && explicitIds.Contains(group[0]))
                {
                    group[0].StableId = baseId;
                    s_assignedIds[group[0].Component] = baseId;
                    continue;
                }

                string prefix = baseId + "|group:" + group.Count.ToString() + "|slot:";
                var used = new HashSet<int>();
                var pending = new List<CalendarButtonSnapshot>();
                foreach (CalendarButtonSnapshot button in group)
                {
                    // A prior ID is reused only if it has the exact current prefix, a number from
                    // 1 to the group size, and that number is not already taken, so two components
                    // cannot claim the same slot.
                    if (s_assignedIds.TryGetValue(button.Component, out string prior)
                        && prior.StartsWith(prefix, StringComparison.Ordinal)
                        && int.TryParse(prior.Substring(prefix.Length), System.Globalization.NumberStyles.None,
                            System.Globalization.CultureInfo.InvariantCulture, out int ordinal)
                        && ordinal >= 1 && ordinal <= group.Count && used.Add(ordinal))
                    {
                        button.StableId = prior;
                        continue;
                    }

                    pending.Add(button);
                }

                // The remaining buttons take the lowest free slot numbers in list order. Example:
                // slot 2 was reused, so two pending buttons get 1 and 3.
                int nextOrdinal = 1;
                foreach (CalendarButtonSnapshot button in pending)
                {
                    while (used.Contains(nextOrdinal))
                    {
                        nextOrdinal++;
                    }

                    string id = prefix + nextOrdinal.ToString(System.Globalization.CultureInfo.InvariantCulture);
                    used.Add(nextOrdinal++);
                    button.StableId = id;
                    s_assignedIds[button.Component] = id;
                }

                // Logged once per base ID until Clear.
                if (group.Count > 1 && s_loggedIdCollisions.Add(baseId))
                {
                    Mafi.Log.Warning("Sexy Calendar found " + group.Count.ToString()
                        + " indistinguishable calendar controls. Their saved state will reset safely if that group changes size.");
                }
            }
        }

        /// <summary>
        /// Composes an identity from the assembly, full type name, element name, click-handler
        /// methods with their captured scalars, identity-like readonly fields and the icon asset
        /// name. Each part is escaped so that a '|' inside a value cannot be confused with the
        /// separators.
        /// </summary>
        private static string BuildStableId(CalendarButtonSnapshot button)
        {
            Type type = button.Component.GetType();
            string assemblyName = type.Assembly.GetName().Name ?? string.Empty;
            string typeName = type.FullName ?? type.Name;
            string rootName = button.Component.RootElement?.name ?? string.Empty;
            Action action = ExtractClickAction(button.Component);
            return "dynamic:" + EscapeIdentity(assemblyName) + "|" +
                   EscapeIdentity(typeName) + "|" +
                   EscapeIdentity(rootName) + "|action:" +
                   EscapeIdentity(BuildActionIdentity(action)) + "|component:" +
                   EscapeIdentity(BuildScalarFieldIdentity(button.Component, false)) + "|icon:" +
                   EscapeIdentity(BuildIconIdentity(button.Component));
        }

        /// <summary>
        /// One part per delegate in the invocation list, as assembly:type:method:captured.
        /// Compiler-generated closure targets contribute all scalar fields; other targets
        /// contribute only readonly identity-like fields.
        /// </summary>
        private static string BuildActionIdentity(Action action)
        {
            if (action == null)
            {
                return string.Empty;
            }

            var parts = new List<string>();
            foreach (Delegate handler in action.GetInvocationList())
            {
                MethodInfo method = handler.Method;
                string assembly = method?.DeclaringType?.Assembly?.GetName().Name ?? string.Empty;
                string type = method?.DeclaringType?.FullName ?? string.Empty;
                string methodName = method?.Name ?? string.Empty;
                string captured = BuildScalarFieldIdentity(handler.Target, IsCompilerGenerated(handler.Target?.GetType()));
                parts.Add(assembly + ":" + type + ":" + methodName + ":" + captured);
            }

            return string.Join(";", parts);
        }

        /// <summary>
        /// Collects instance fields over the whole type hierarchy and sorts them by declaring type
        /// and name, so the text does not depend on reflection order. Only values
        /// TryFormatStableScalar accepts are kept, capped at 24; object references are skipped.
        /// </summary>
        private static string BuildScalarFieldIdentity(object instance, bool includeAllScalarFields)
        {
            if (instance == null)
            {
                return string.Empty;
            }

            Type type = instance.GetType();
            var fields = new List<FieldInfo>();
            for (Type current = type; current != null && current != typeof(object); current = current.BaseType)
            {
                fields.AddRange(current.GetFields(BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly));
            }

            fields.Sort((left, right) => string.CompareOrdinal(
                (left.DeclaringType?.FullName ?? string.Empty) + "." + left.Name,
                (right.DeclaringType?.FullName ?? string.Empty) + "." + right.Name));

            var parts = new List<string>();
            foreach (FieldInfo field in fields)
            {
                // Without includeAllScalarFields a field must be readonly and have a name that
                // LooksLikeIdentityField accepts.
                if (parts.Count >= 24 || (!includeAllScalarFields
                    && !(field.IsInitOnly && LooksLikeIdentityField(field.Name))))
                {
                    continue;
                }

                try
                {
                    if (TryFormatStableScalar(field.GetValue(instance), out string formatted))
                    {
                        parts.Add((field.DeclaringType?.FullName ?? string.Empty) + "." + field.Name + "=" + formatted);
                    }
                }
                catch
                {
                    // Inaccessible fields are intentionally ignored.
                }
            }

            return string.Join(";", parts);
        }

        /// <summary>
        /// Name-based test: compiler-generated closure and lambda classes contain 'DisplayClass' or
        /// '&lt;&gt;' in their names.
        /// </summary>
        private static bool IsCompilerGenerated(Type type)
        {
            if (type == null)
            {
                return false;
            }

            string name = type.Name ?? string.Empty;
            return name.IndexOf("DisplayClass", StringComparison.Ordinal) >= 0 ||
                name.IndexOf("<>", StringComparison.Ordinal) >= 0;
        }

        /// <summary>
        /// Plain substring match on the lowercased name, so 'width' also matches through 'id', and
        /// 'valid' does too.
        /// </summary>
        private static bool LooksLikeIdentityField(string name)
        {
            string lower = (name ?? string.Empty).ToLowerInvariant();
            return lower.Contains("id") || lower.Contains("key") || lower.Contains("name") ||
                lower.Contains("path") || lower.Contains("icon") || lower.Contains("speed") ||
                lower.Contains("mode") || lower.Contains("type") || lower.Contains("kind") ||
                lower.Contains("slot");
        }

        /// <summary>
        /// Strings are cut to 256 characters. Enums, primitives, decimal and Guid are prefixed with
        /// their type name and formatted with the invariant culture, so the text does not change
        /// with the locale. Type values use the assembly-qualified name. Null and any other value
        /// are rejected.
        /// </summary>
        private static bool TryFormatStableScalar(object value, out string formatted)
        {
            formatted = null;
            if (value == null)
            {
                return false;
            }

            Type type = value.GetType();
            if (value is string text)
            {
                formatted = text.Length <= 256 ? text : text.Substring(0, 256);
                return true;
            }

            if (type.IsEnum || type.IsPrimitive || value is decimal || value is Guid)
            {
                formatted = type.FullName + ":" +
                    Convert.ToString(value, System.Globalization.CultureInfo.InvariantCulture);
                return true;
            }

            if (value is Type wrappedType)
            {
                formatted = wrappedType.AssemblyQualifiedName;
                return true;
            }

            return false;
        }

        /// <summary>
        /// Uses an Icon component's element when one has a background, else the best-scoring
        /// rendered background, and names the resolved asset with a kind prefix. Both lookups need
        /// the element on a panel, so a detached control yields an empty string and its ID can
        /// differ from when it is attached.
        /// </summary>
        private static string BuildIconIdentity(UiComponent component)
        {
            VisualElement icon = FindExplicitIconElement(component) ??
                FindRenderedIconElement(component?.RootElement);

            if (icon == null)
            {
                return string.Empty;
            }

            Background background = icon.resolvedStyle.backgroundImage;
            if (background.texture != null)
            {
                return "texture:" + background.texture.name;
            }
            if (background.sprite != null)
            {
                return "sprite:" + background.sprite.name;
            }
            if (background.vectorImage != null)
            {
                return "vector:" + background.vectorImage.name;
            }
            if (background.renderTexture != null)
            {
                return "render-texture:" + background.renderTexture.name;
            }

            // Fall back to the element name when no background asset is resolved.
            return icon.name ?? string.Empty;
        }

        /// <summary>
        /// '%' is replaced first, so the '%' added by the later replacements is not escaped again.
        /// Example: 'a|b' becomes 'a%7Cb', while a literal '%7C' becomes '%257C'.
        /// </summary>
        private static string EscapeIdentity(string value)
        {
            return (value ?? string.Empty).Replace("%", "%25").Replace("|", "%7C").Replace("#", "%23");
        }

        /// <summary>
        /// Copies saved records into the hidden sets and snapshot colours. A button without a
        /// record gets defaults: shown, except native speed slots while the speed add-on is loaded,
        /// visible in both collapse states, and no tint. A record without ShowWhenExpanded counts
        /// as shown.
        /// </summary>
        private static void ApplyPersistedState(List<CalendarButtonSnapshot> eligible)
        {
            var liveComponents = new HashSet<UiComponent>();
            foreach (CalendarButtonSnapshot button in eligible)
            {
                if (button?.Component != null)
                {
                    liveComponents.Add(button.Component);
                }
            }

            // Drops components that left the HUD, so the sets do not keep stale components.
            s_hidden.RemoveWhere(component => !liveComponents.Contains(component));
            s_hiddenWhenCollapsed.RemoveWhere(component => !liveComponents.Contains(component));
            s_hiddenWhenExpanded.RemoveWhere(component => !liveComponents.Contains(component));

            foreach (CalendarButtonSnapshot button in eligible)
            {
                UiComponent component = button?.Component;
                if (component == null)
                {
                    continue;
                }

                if (!CalendarPreferences.TryGet(button.StableId, out CalendarPreferenceRecord record))
                {
                    if (button.CanHide && button.NativeSpeedSlot >= 0 && IsSpeedPlusPlusLoaded())
                    {
                        s_hidden.Add(component);
                    }
                    else
                    {
                        s_hidden.Remove(component);
                    }

                    s_hiddenWhenCollapsed.Remove(component);
                    s_hiddenWhenExpanded.Remove(component);
                    button.IconColorHex = null;
                    continue;
                }

                if (button.CanHide && !record.Shown)
                {
                    s_hidden.Add(component);
                }
                else
                {
                    s_hidden.Remove(component);
                }

                if (button.CanCollapse && !record.ShowWhenCollapsed)
                {
                    s_hiddenWhenCollapsed.Add(component);
                }
                else
                {
                    s_hiddenWhenCollapsed.Remove(component);
                }

                if (button.CanCollapse && !(record.ShowWhenExpanded ?? true))
                {
                    s_hiddenWhenExpanded.Add(component);
                }
                else
                {
                    s_hiddenWhenExpanded.Remove(component);
                }

                button.IconColorHex = CalendarIconColors.NormalizeOptionalHex(record.IconColorHex);
            }
        }

        /// <summary>
        /// s_order becomes: gear, then saved buttons by saved order, then unsaved ones shown in
        /// discovery order. It is only rewritten when the result differs.
        /// </summary>
        private static void SynchronizeOrder(List<CalendarButtonSnapshot> eligible)
        {
            // A GetOrder result that is negative or int.MaxValue means no saved position, and the
            // button joins the unordered list in discovery order.
            var ordered = new List<CalendarButtonSnapshot>();
            var unordered = new List<CalendarButtonSnapshot>();
            foreach (CalendarButtonSnapshot button in eligible)
            {
                int order = CalendarPreferences.GetOrder(button.StableId);
                if (order >= 0 && order != int.MaxValue)
                {
                    ordered.Add(button);
                }
                else
                {
                    unordered.Add(button);
                }
            }

            ordered.Sort((left, right) => CalendarPreferences.GetOrder(left.StableId)
                .CompareTo(CalendarPreferences.GetOrder(right.StableId)));

            // The artificial gear is not a saved HUD button, but remains a structural order boundary.
            CalendarButtonSnapshot settings = unordered.Find(button => button.IsGear);
            if (settings != null)
            {
                unordered.Remove(settings);
            }

            // s_order is the display order reversed when expanding left, so unsaved buttons are
            // reversed too and still show in discovery order.
            if (CalendarExpansionAnchor.ShouldExpandLeft)
            {
                unordered.Reverse();
            }

            var desired = new List<UiComponent>(eligible.Count);
            if (settings != null)
            {
                desired.Add(settings.Component);
            }
            foreach (CalendarButtonSnapshot button in ordered)
            {
                desired.Add(button.Component);
            }
            foreach (CalendarButtonSnapshot button in unordered)
            {
                desired.Add(button.Component);
            }

            // Compared element by element, so an identical order leaves s_order untouched.
            bool unchanged = desired.Count == s_order.Count;
            for (int index = 0; unchanged && index < desired.Count; index++)
            {
                unchanged = desired[index] == s_order[index];
            }

            if (unchanged)
            {
                return;
            }

            s_order.Clear();
            s_order.AddRange(desired);
        }

        private static void PersistCurrentEntries()
        {
            CalendarPreferences.CaptureEntries(CaptureCurrentStateEntries());
        }

        /// <summary>
        /// Entries follow s_order, the stored order that is reversed when expanding left. Only
        /// components with a snapshot in s_buttons and a stable ID are written. A state a button
        /// cannot have is saved as shown.
        /// </summary>
        private static List<CalendarPreferenceValue> CaptureCurrentStateEntries()
        {
            var entries = new List<CalendarPreferenceValue>();
            foreach (UiComponent component in s_order)
            {
                CalendarButtonSnapshot button = s_buttons.Find(item => item.Component == component);
                if (button == null || string.IsNullOrWhiteSpace(button.StableId))
                {
                    continue;
                }

                entries.Add(new CalendarPreferenceValue
                {
                    StableId = button.StableId,
                    Shown = button.CanHide ? !s_hidden.Contains(component) : true,
                    ShowWhenCollapsed = button.CanCollapse ? !s_hiddenWhenCollapsed.Contains(component) : true,
                    ShowWhenExpanded = button.CanCollapse ? !s_hiddenWhenExpanded.Contains(component) : true,
                    IconColorHex = button.IconColorHex
                });
            }

            return entries;
        }

        /// <summary>
        /// Visibility is applied first so the screen updates even if Refresh finds nothing new.
        /// Saving must come before Refresh, because ApplyPersistedState inside Refresh reloads the
        /// hidden sets from preferences and would revert the change.
        /// </summary>
        private static void CommitButtonStateChange()
        {
            ApplyVisibility();
            PersistCurrentEntries();
            RequestRefresh();
            Refresh();
        }

        /// <summary>
        /// excluded true adds the component (hidden) and false removes it; either is a no-op when
        /// the set is already in that state.
        /// </summary>
        private static void SetMembership(HashSet<UiComponent> set, UiComponent component, bool excluded)
        {
            if (excluded)
            {
                set.Add(component);
            }
            else
            {
                set.Remove(component);
            }
        }

        /// <summary>
        /// Prunes saved entries for controls that stopped appearing. The root/target pair must stay
        /// the same, since a new pair restarts tracking. Arming needs 60 s since the pair appeared
        /// and 15 s of an unchanged live set, then each ID must stay absent for 45 s. Example: pair
        /// at t=0, stable from t=10, armed at the first refresh after t=60; an ID first missed then
        /// is pruned at or after t=105.
        /// </summary>
        private static void TrackMissingEntries(UiComponent root, UiComponent target,
            List<CalendarButtonSnapshot> eligible)
        {
            // A replaced HUD graph is a new discovery generation. The calendar root or its attachment
            // target can be rebuilt at any time, so absence before both of them are live says nothing.
            if (root?.RootElement?.panel == null || target?.RootElement?.panel == null)
            {
                ResetPruneTracking(null, null, null);
                return;
            }

            var liveIds = new HashSet<string>(StringComparer.Ordinal);
            foreach (CalendarButtonSnapshot button in eligible)
            {
                if (!string.IsNullOrWhiteSpace(button?.StableId))
                {
                    liveIds.Add(button.StableId);
                }
            }

            float now = UnityEngine.Time.realtimeSinceStartup;
            if (root != s_pruneRoot || target != s_pruneTarget)
            {
                ResetPruneTracking(root, target, liveIds);
                return;
            }

            // Once armed, later changes to the live set only move s_stableSince; they do not
            // disarm pruning.
            if (!s_lastStableIds.SetEquals(liveIds))
            {
                s_lastStableIds.Clear();
                s_lastStableIds.UnionWith(liveIds);
                s_stableSince = now;
            }

            // An ID seen again loses its timestamp, so its 45-second count starts over if it
            // vanishes later.
            foreach (string id in liveIds)
            {
                s_missingSince.Remove(id);
            }

            if (!s_pruningArmed)
            {
                bool initialWindowElapsed = now - s_generationSince >= DiscoveryStartupGraceSeconds;
                bool generationSettled = now - s_stableSince >= DiscoveryStabilitySeconds;
                if (!initialWindowElapsed || !generationSettled)
                {
                    return;
                }

                s_pruningArmed = true;
            }

            var graduated = new List<string>();
            foreach (string id in CalendarPreferences.EntryIds)
            {
                // The escape menu ID and IDs starting with 'sexy-calendar:' are never pruned.
                if (liveIds.Contains(id) || IsProtectedPersistentId(id))
                {
                    continue;
                }

                // A first miss only records the time, so pruning always takes at least one later
                // refresh.
                if (!s_missingSince.TryGetValue(id, out float firstMissing))
                {
                    s_missingSince[id] = now;
                    continue;
                }

                if (now - firstMissing >= MissingEntryGraceSeconds)
                {
                    graduated.Add(id);
                }
            }

            if (graduated.Count > 0)
            {
                CalendarPreferences.PruneEntries(graduated);
                foreach (string id in graduated)
                {
                    s_missingSince.Remove(id);
                }
            }
        }

        /// <summary>
        /// Called with nulls while the HUD is not live, which also empties the missing timestamps,
        /// so a detached phase never counts toward the grace period.
        /// </summary>
        private static void ResetPruneTracking(UiComponent root, UiComponent target, HashSet<string> liveIds)
        {
            s_pruneRoot = root;
            s_pruneTarget = target;
            s_lastStableIds.Clear();
            if (liveIds != null)
            {
                s_lastStableIds.UnionWith(liveIds);
            }
            s_missingSince.Clear();
            s_generationSince = UnityEngine.Time.realtimeSinceStartup;
            s_stableSince = s_generationSince;
            // A new generation must wait out the startup and stability windows again before pruning.
            s_pruningArmed = false;
        }

        private static bool IsProtectedPersistentId(string stableId)
        {
            return string.Equals(stableId, "native:escape-menu", StringComparison.Ordinal) ||
                (!string.IsNullOrEmpty(stableId) && stableId.StartsWith("sexy-calendar:", StringComparison.Ordinal));
        }

        /// <summary>
        /// Moves the external speed label into a host UiComponent inside the attach target, so the
        /// label can be ordered and hidden like a button. A new host is built only when the label
        /// instance changes or none exists, and the previous host is detached first. Each refresh
        /// adds a fresh snapshot; without a label or target the entry drops out of that pass.
        /// </summary>
        private static void AddSpeedPlusDisplay(List<CalendarButtonSnapshot> eligible, UiComponent attachTarget)
        {
            VisualElement label = ResolveSpeedPlusDisplayLabel();
            if (label == null || attachTarget == null)
            {
                return;
            }

            if (label != s_speedDisplayLabel || s_speedDisplayWrapper == null)
            {
                if (s_speedDisplayWrapper != null && s_speedDisplayWrapper.HasParent)
                {
                    s_speedDisplayWrapper.RemoveFromHierarchy();
                }

                var host = new UiComponent();
                host.RootElement.style.flexShrink = 0f;
                // Detaching first lets the label move under the new host.
                label.RemoveFromHierarchy();
                host.RootElement.Add(label);
                // Appended at the end; NormalizeOrder later moves it to its saved position.
                attachTarget.InsertAt(attachTarget.ChildrenCount, host, updateElement: false);

                s_speedDisplayLabel = label;
                s_speedDisplayWrapper = host;
            }

            eligible.Add(new CalendarButtonSnapshot
            {
                Component = s_speedDisplayWrapper,
                StableId = SpeedDisplayStableId,
                Parent = attachTarget,
                ComponentType = "SpeedPlusDisplay",
                Name = ModTranslation.Get("Current speed display"),
                Tooltip = ModTranslation.Get("Shows the live Speed++ simulation multiplier."),
                CanHide = true
            });
        }

        /// <summary>
        /// Finds the manager type by name in any loaded assembly, then reads its static Instance
        /// and the private _speedLabel field by reflection. A missing type, property or field, or a
        /// reflection error, gives null, which AddSpeedPlusDisplay treats as no display.
        /// </summary>
        private static VisualElement ResolveSpeedPlusDisplayLabel()
        {
            Type managerType = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                managerType = assembly.GetType("SpeedXX.SpeedXXManager", throwOnError: false);
                if (managerType != null)
                {
                    break;
                }
            }

            if (managerType == null)
            {
                return null;
            }

            try
            {
                PropertyInfo instanceProperty = managerType.GetProperty("Instance",
                    BindingFlags.Public | BindingFlags.Static | BindingFlags.NonPublic);
                object instance = instanceProperty?.GetValue(null, null);
                FieldInfo labelField = managerType.GetField("_speedLabel",
                    BindingFlags.Instance | BindingFlags.NonPublic);
                return labelField?.GetValue(instance) as VisualElement;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// Makes the attach target's children follow s_order in displayed order. Attached
        /// components under another parent are moved into the target at the running insert index,
        /// and that parent is marked abandoned; ones already in the target are moved to that index.
        /// Detached components use no index, so the ordered children stay contiguous from 0 and any
        /// other children end up after them.
        /// </summary>
        private static void NormalizeOrder()
        {
            UiComponent attachTarget = CalendarDock.AttachTarget;
            if (attachTarget == null)
            {
                return;
            }

            int insertIndex = 0;
            bool expandLeft = CalendarExpansionAnchor.ShouldExpandLeft;
            for (int displayIndex = 0; displayIndex < s_order.Count; displayIndex++)
            {
                // With leftward expansion, the saved order is the display list reversed.
                int orderIndex = expandLeft ? s_order.Count - displayIndex - 1 : displayIndex;
                UiComponent component = s_order[orderIndex];
                if (component?.RootElement == null)
                {
                    continue;
                }

                // Moving an existing control directly into the healthy calendar host is much less
                // disruptive than hiding native rows and rebuilding under some other transient parent.
                if (component.RootElement.panel != null)
                {
                    UiComponent currentParent = FindCurrentParent(component);
                    if (currentParent != null && currentParent != attachTarget)
                    {
                        s_abandonedRows.Add(currentParent);
                        attachTarget.InsertAt(insertIndex, component, updateElement: false);
                    }

                    VisualElement element = component.RootElement;
                    if (element != null && element.parent == attachTarget.RootElement
                        && attachTarget.RootElement.IndexOf(element) != insertIndex)
                    {
                        attachTarget.RootElement.Insert(insertIndex, element);
                    }

                    insertIndex++;
                }
            }

            // Former parents emptied by the moves are hidden only after all reparenting is done.
            HideEmptyAbandonedRows();
            // Explicitly resample the requested visibilities at this durable mutation point.
            ApplyVisibility();
            CalendarDock.UpdateMergedControl();
        }

        /// <summary>
        /// Returns null for a parentless component and when reading Parent throws.
        /// </summary>
        private static UiComponent FindCurrentParent(UiComponent component)
        {
            try
            {
                return component != null && component.HasParent ? component.Parent.Value : null;
            }
            catch
            {
                return null;
            }
        }

        /// <summary>
        /// The native parent and index are recorded once, the first time the escape control is seen
        /// directly under Calendar2Target; later calls update only the component reference.
        /// </summary>
        private static void RememberEscapeMenu(CalendarButtonSnapshot button)
        {
            if (button?.Component == null)
            {
                return;
            }

            s_escapeMenu = button.Component;
            if (s_escapeMenuNativeParent != null || button.Parent == null || button.Parent != CalendarDock.Calendar2Target)
            {
                return;
            }

            s_escapeMenuNativeParent = button.Parent;
            s_escapeMenuNativeIndex = GetChildIndex(button.Parent, button.Component);
        }

        /// <summary>
        /// Returns ChildrenCount, the append position, when the component is not a child.
        /// </summary>
        private static int GetChildIndex(UiComponent parent, UiComponent component)
        {
            int index = 0;
            foreach (UiComponent child in parent.AllChildren)
            {
                if (child == component)
                {
                    return index;
                }

                index++;
            }

            return parent.ChildrenCount;
        }

        /// <summary>
        /// Acts only while the control is on a panel. The saved index is clamped, e.g. 5 with 3
        /// children becomes 3. Both elements are forced to Flex, and the parent leaves the
        /// abandoned list so HideEmptyAbandonedRows cannot hide it.
        /// </summary>
        private static void RestoreEscapeMenuToNativeParent()
        {
            if (s_escapeMenu == null || s_escapeMenuNativeParent == null || s_escapeMenu.RootElement?.panel == null)
            {
                return;
            }

            UiComponent currentParent = FindCurrentParent(s_escapeMenu);
            if (currentParent != s_escapeMenuNativeParent)
            {
                // The parent may have fewer children than when the index was recorded, hence the
                // clamp.
                int index = Math.Max(0, Math.Min(s_escapeMenuNativeIndex, s_escapeMenuNativeParent.ChildrenCount));
                s_escapeMenuNativeParent.InsertAt(index, s_escapeMenu, updateElement: false);
            }

            s_escapeMenuNativeParent.RootElement.style.display = DisplayStyle.Flex;
            s_escapeMenu.RootElement.style.display = DisplayStyle.Flex;
            s_abandonedRows.Remove(s_escapeMenuNativeParent);
        }

        /// <summary>
        /// This method only hides: rows that still have children, the attach target, the calendar
        /// root and any row containing the target are skipped, and no row is shown again here.
        /// </summary>
        private static void HideEmptyAbandonedRows()
        {
            UiComponent attachTarget = CalendarDock.AttachTarget;
            UiComponent calendarRoot = CalendarDock.CalendarRoot;
            foreach (UiComponent row in s_abandonedRows)
            {
                VisualElement rowElement = row?.RootElement;
                if (rowElement == null || row == attachTarget || row == calendarRoot)
                {
                    continue;
                }

                // A row containing the healthy host must stay in layout, or the gear would disappear with it.
                VisualElement host = attachTarget?.RootElement;
                if (host != null && (rowElement == host || rowElement.Contains(host)))
                {
                    continue;
                }

                if (rowElement.childCount == 0)
                {
                    rowElement.style.display = DisplayStyle.None;
                }
            }
        }

        /// <summary>
        /// True when any component in s_order is missing, outside the target, or not at a strictly
        /// higher child index than the one before it.
        /// </summary>
        private static bool NeedsNormalization(UiComponent target)
        {
            int previousIndex = -1;
            foreach (UiComponent component in s_order)
            {
                VisualElement element = component?.RootElement;
                if (element == null || element.parent != target.RootElement)
                {
                    return true;
                }

                int index = target.RootElement.IndexOf(element);
                if (index <= previousIndex)
                {
                    return true;
                }

                previousIndex = index;
            }

            return false;
        }

        /// <summary>
        /// Sets display on every component in s_order from ShouldDisplay; components outside
        /// s_order, such as the escape control, are untouched.
        /// </summary>
        private static void ApplyVisibility()
        {
            foreach (UiComponent component in s_order)
            {
                SetDisplay(component, ShouldDisplay(component));
            }

            ApplyIconColors();
            CalendarDock.UpdateMergedControl();
        }

        /// <summary>
        /// Tints each non-gear button's icon from its IconColorHex: the speed display gets a text
        /// colour, others an image tint. The first tint of an element stores its original value.
        /// Icons tinted before but not in this pass are restored, which covers cleared colours,
        /// removed buttons and replaced icon elements.
        /// </summary>
        private static void ApplyIconColors()
        {
            var active = new HashSet<VisualElement>();
            foreach (CalendarButtonSnapshot button in s_buttons)
            {
                if (button == null || button.IsGear)
                {
                    continue;
                }

                string hex = CalendarIconColors.NormalizeOptionalHex(button.IconColorHex);
                if (button.Component == s_speedDisplayWrapper && s_speedDisplayLabel != null)
                {
                    if (hex == null)
                    {
                        RestoreSpeedDisplayTint();
                    }
                    else
                    {
                        if (!s_speedDisplayTinted)
                        {
                            s_originalSpeedDisplayColor = s_speedDisplayLabel.style.color;
                        }
                        s_speedDisplayLabel.style.color = CalendarIconColors.ParseOrDefault(hex);
                        s_speedDisplayTinted = true;
                    }
                    continue;
                }

                VisualElement icon = FindExplicitIconElement(button.Component) ??
                    FindRenderedIconElement(button.Component?.RootElement);
                if (icon == null)
                {
                    continue;
                }

                if (hex == null)
                {
                    RestoreIconTint(icon);
                    continue;
                }

                // The original is stored only once, so repeated tints keep the pre-tint value, not
                // an earlier custom colour.
                if (!s_originalIconTints.ContainsKey(icon))
                {
                    s_originalIconTints.Add(icon, icon.style.unityBackgroundImageTintColor);
                }

                // Only the icon's image-tint slot is modified.
                icon.style.unityBackgroundImageTintColor = CalendarIconColors.ParseOrDefault(hex);
                s_tintedIcons.Add(icon);
                active.Add(icon);
            }

            // If an icon is transiently recreated or retargeted, its normal appearance is restored.
            foreach (VisualElement icon in s_tintedIcons.ToArray())
            {
                // Iterates over a copy because RestoreIconTint removes items from s_tintedIcons.
                if (!active.Contains(icon))
                {
                    RestoreIconTint(icon);
                }
            }
        }

        /// <summary>
        /// Does nothing for icons not tracked as tinted, so a second restore cannot overwrite the
        /// style with a stale original.
        /// </summary>
        private static void RestoreIconTint(VisualElement icon)
        {
            if (icon == null || !s_tintedIcons.Remove(icon))
            {
                return;
            }

            if (s_originalIconTints.TryGetValue(icon, out StyleColor original))
            {
                icon.style.unityBackgroundImageTintColor = original;
                s_originalIconTints.Remove(icon);
            }
        }

        /// <summary>
        /// Restores the speed label and every tracked icon, then empties both maps.
        /// </summary>
        private static void RestoreAllIconTints()
        {
            RestoreSpeedDisplayTint();
            foreach (VisualElement icon in s_tintedIcons.ToArray())
            {
                RestoreIconTint(icon);
            }
            s_tintedIcons.Clear();
            s_originalIconTints.Clear();
        }

        private static void RestoreSpeedDisplayTint()
        {
            if (!s_speedDisplayTinted || s_speedDisplayLabel == null)
            {
                return;
            }
            s_speedDisplayLabel.style.color = s_originalSpeedDisplayColor;
            s_speedDisplayTinted = false;
        }


        /// <summary>
        /// Hides managed components on a panel that ShouldDisplay rejects but whose resolved
        /// display is not None. It only hides; it never shows anything.
        /// </summary>
        internal static void EnforceHiddenVisibilityLate()
        {
            foreach (UiComponent component in s_order)
            {
                VisualElement element = component?.RootElement;
                if (element?.panel == null || ShouldDisplay(component)
                    || element.resolvedStyle.display == DisplayStyle.None)
                {
                    continue;
                }

                element.style.display = DisplayStyle.None;
            }
        }

        /// <summary>
        /// Precedence: the hidden set first, then, only with the feature on, the set for the
        /// current state. Example: a component only in s_hiddenWhenCollapsed is shown while
        /// expanded or with the feature off, and hidden while collapsed.
        /// </summary>
        private static bool ShouldDisplay(UiComponent component)
        {
            if (component == null || s_hidden.Contains(component))
            {
                return false;
            }

            if (!s_collapseFeatureEnabled)
            {
                return true;
            }

            return s_isCollapsed ? !s_hiddenWhenCollapsed.Contains(component) : !s_hiddenWhenExpanded.Contains(component);
        }

        private static void SetDisplay(UiComponent component, bool visible)
        {
            if (component?.RootElement != null)
            {
                component.RootElement.style.display = visible ? DisplayStyle.Flex : DisplayStyle.None;
            }
        }

        /// <summary>
        /// IconColorHex is reloaded from saved preferences rather than kept, so only persisted
        /// colours survive Refresh. Visible reports ShouldDisplay, not the element's resolved
        /// style.
        /// </summary>
        private static void PopulateState(CalendarButtonSnapshot button, int index, int row)
        {
            button.Index = index;
            button.Row = row;
            button.Hidden = s_hidden.Contains(button.Component);
            button.ShowWhenCollapsed = !s_hiddenWhenCollapsed.Contains(button.Component);
            button.ShowWhenExpanded = !s_hiddenWhenExpanded.Contains(button.Component);
            button.IconColorHex = CalendarPreferences.TryGet(button.StableId, out CalendarPreferenceRecord preference)
                ? CalendarIconColors.NormalizeOptionalHex(preference.IconColorHex) : null;
            button.Visible = ShouldDisplay(button.Component);
        }

        /// <summary>
        /// Builds a detached 22x22 copy of a button's icon from its resolved style, with contain
        /// sizing and no repeat; the speed display instead gets a live text preview. Returns null
        /// when no icon with a background is found, including when the source is not on a panel.
        /// </summary>
        internal static UiComponent CreateIconPreview(CalendarButtonSnapshot button)
        {
            if (button?.Component == s_speedDisplayWrapper
                && s_speedDisplayLabel is Label speedDisplayLabel)
            {
                return CreateSpeedDisplayPreview(speedDisplayLabel);
            }

            VisualElement source = FindExplicitIconElement(button?.Component)
                ?? FindRenderedIconElement(button?.Component?.RootElement);

            if (source == null)
            {
                return null;
            }

            // Background assets, sizing, and tint come from Mafi's own style rather than its widget class.
            Background background = source.resolvedStyle.backgroundImage;

            var preview = new UiComponent();
            preview.RootElement.style.width = 22f;
            preview.RootElement.style.height = 22f;
            preview.RootElement.style.minWidth = 22f;
            preview.RootElement.style.minHeight = 22f;
            preview.RootElement.style.flexShrink = 0f;
            preview.RootElement.style.backgroundImage = new StyleBackground(background);
            preview.RootElement.style.unityBackgroundImageTintColor = source.resolvedStyle.unityBackgroundImageTintColor;
            preview.RootElement.style.opacity = source.resolvedStyle.opacity;
            preview.RootElement.style.backgroundSize = new StyleBackgroundSize(new BackgroundSize(BackgroundSizeType.Contain));
            preview.RootElement.style.backgroundRepeat = new StyleBackgroundRepeat(new BackgroundRepeat(Repeat.NoRepeat,
                Repeat.NoRepeat));

            return preview;
        }


        /// <summary>
        /// Copies text, colour and opacity from the source label every 100 ms while attached.
        /// Attaching pauses any earlier schedule before starting a new one and detaching pauses it,
        /// so a preview that is re-added does not run two timers.
        /// </summary>
        private static UiComponent CreateSpeedDisplayPreview(Label source)
        {
            var preview = new UiComponent();
            var text = new Label();
            preview.RootElement.style.width = 30f;
            preview.RootElement.style.height = 22f;
            preview.RootElement.style.minWidth = 30f;
            preview.RootElement.style.minHeight = 22f;
            preview.RootElement.style.flexShrink = 0f;
            preview.RootElement.style.alignItems = Align.Center;
            preview.RootElement.style.justifyContent = Justify.Center;
            text.style.fontSize = 15f;
            preview.RootElement.Add(text);

            Action synchronize = () =>
            {
                if (source == null)
                {
                    return;
                }

                text.text = source.text;
                text.style.color = source.resolvedStyle.color;
                text.style.opacity = source.resolvedStyle.opacity;
            };

            IVisualElementScheduledItem scheduled = null;
            preview.RootElement.RegisterCallback<AttachToPanelEvent>(_ =>
            {
                synchronize();
                scheduled?.Pause();
                scheduled = preview.RootElement.schedule.Execute(synchronize).Every(100);
            });
            preview.RootElement.RegisterCallback<DetachFromPanelEvent>(_ =>
            {
                scheduled?.Pause();
                scheduled = null;
            });

            return preview;
        }

        /// <summary>
        /// Tries the element's tooltip, then the component's tooltip promise: a
        /// SimpleTooltipPromise directly, otherwise any Text property read by reflection as
        /// LocStrFormatted or string. The fallback is the localised 'No tooltip exposed', which
        /// HasSourcedTooltip treats as no tooltip.
        /// </summary>
        private static string ExtractTooltip(UiComponent component, VisualElement element)
        {
            if (!string.IsNullOrWhiteSpace(element?.tooltip))
            {
                return element.tooltip.Trim();
            }

            try
            {
                object promise = component?.ExistingTooltip.ValueOrNull;
                if (promise is SimpleTooltipPromise simpleTooltip && simpleTooltip.Text.IsNotEmpty)
                {
                    return simpleTooltip.Text.Value.Trim();
                }

                if (promise != null)
                {
                    PropertyInfo textProperty = promise.GetType().GetProperty("Text",
                        BindingFlags.Public | BindingFlags.Instance | BindingFlags.NonPublic);
                    object value = textProperty?.GetValue(promise, null);
                    if (value is LocStrFormatted formatted && formatted.IsNotEmpty)
                    {
                        return formatted.Value.Trim();
                    }

                    if (value is string fallbackText && !string.IsNullOrWhiteSpace(fallbackText))
                    {
                        return fallbackText.Trim();
                    }
                }
            }
            catch
            {
                // Constructed tooltips must never interrupt discovery.
            }

            return ModTranslation.Get("No tooltip exposed");
        }

        /// <summary>
        /// Returns the trimmed element name only when IsUsefulExposedName accepts it; the empty
        /// result makes Refresh try the owning mod's display name.
        /// </summary>
        private static string ExtractName(VisualElement element)
        {
            string name = element?.name?.Trim();
            return IsUsefulExposedName(name) ? name : string.Empty;
        }

        /// <summary>
        /// Rejects generic layout names, case-insensitively: 'unity-' prefixes, 'content', 'root',
        /// and names ending in 'wrapper' or 'container'.
        /// </summary>
        private static bool IsUsefulExposedName(string name)
        {
            if (string.IsNullOrWhiteSpace(name))
            {
                return false;
            }

            return !name.StartsWith("unity-", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "content", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(name, "root", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith("wrapper", StringComparison.OrdinalIgnoreCase)
                && !name.EndsWith("container", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Checks each click handler's declaring assembly in invocation order, then the component's
        /// own assembly; empty when ModDisplayNameResolver knows none of them.
        /// </summary>
        private static string ResolveOwningModDisplayName(CalendarButtonSnapshot button)
        {
            Action action = ExtractClickAction(button?.Component);
            if (action != null)
            {
                foreach (Delegate handler in action.GetInvocationList())
                {
                    Assembly assembly = handler.Method?.DeclaringType?.Assembly;
                    if (ModDisplayNameResolver.TryGet(assembly, out string actionModName))
                    {
                        return actionModName;
                    }
                }
            }

            Assembly visualAssembly = button?.Component?.GetType().Assembly;
            return ModDisplayNameResolver.TryGet(visualAssembly, out string componentModName) ? componentModName : string.Empty;
        }

        private static bool HasSourcedTooltip(string tooltip)
        {
            return !string.IsNullOrWhiteSpace(tooltip)
                && !string.Equals(tooltip, ModTranslation.Get("No tooltip exposed"), StringComparison.Ordinal);
        }

        /// <summary>
        /// Counts as third party when the click action's assembly or the component's assembly is
        /// outside Mafi*, Unity* and SexyCalendar. Delegate.Method on a multicast delegate reports
        /// its last handler.
        /// </summary>
        private static bool IsGenuineThirdPartyButton(CalendarButtonSnapshot button)
        {
            if (button?.Component == null || button.NativeSpeedSlot >= 0 || button.IsGear)
            {
                return false;
            }

            Action action = ExtractClickAction(button.Component);
            string actionAssembly = action?.Method?.DeclaringType?.Assembly?.GetName()?.Name;
            string visualAssembly = button.Component.GetType().Assembly.GetName().Name;
            return IsThirdPartyAssembly(actionAssembly) || IsThirdPartyAssembly(visualAssembly);
        }

        private static bool IsThirdPartyAssembly(string assemblyName)
        {
            return !string.IsNullOrWhiteSpace(assemblyName)
                && !assemblyName.StartsWith("Mafi", StringComparison.OrdinalIgnoreCase)
                && !assemblyName.StartsWith("Unity", StringComparison.OrdinalIgnoreCase)
                && !string.Equals(assemblyName, "SexyCalendar", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Every button directly under Calendar2Target whose click action comes from a Mafi
        /// assembly qualifies.
        /// </summary>
        private static bool IsNativeEscapeControl(CalendarButtonSnapshot button)
        {
            return button != null && button.Parent == CalendarDock.Calendar2Target && IsNativeMafiAction(button.Component);
        }

        /// <summary>
        /// Matched first by the click callback's declaring type or target type containing the
        /// overlord hub type name, otherwise by a tooltip containing both the suite name and 'Alt +
        /// W'.
        /// </summary>
        private static bool IsMoriOverlordButton(CalendarButtonSnapshot button)
        {
            if (button?.Component == null)
            {
                return false;
            }

            Action action = ExtractClickAction(button.Component);
            string callbackType = action?.Method?.DeclaringType?.FullName ?? string.Empty;
            string targetType = action?.Target?.GetType().FullName ?? string.Empty;
            if (callbackType.IndexOf("MoriPP.Overlord.OverlordHub", StringComparison.Ordinal) >= 0
                || targetType.IndexOf("MoriPP.Overlord.OverlordHub", StringComparison.Ordinal) >= 0)
            {
                return true;
            }

            // Fall back to the tooltip when the click action does not reveal the owner.
            string tooltip = button.Tooltip ?? string.Empty;
            return tooltip.IndexOf("Mori++ Suite", StringComparison.OrdinalIgnoreCase) >= 0
                && tooltip.IndexOf("Alt + W", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        /// <summary>
        /// True when the click action is declared in an assembly whose name starts with Mafi,
        /// case-insensitively; false without an action.
        /// </summary>
        private static bool IsNativeMafiAction(UiComponent component)
        {
            Action action = ExtractClickAction(component);
            string assemblyName = action?.Method?.DeclaringType?.Assembly?.GetName()?.Name;
            return !string.IsNullOrWhiteSpace(assemblyName)
                && assemblyName.StartsWith("Mafi", StringComparison.OrdinalIgnoreCase);
        }

        /// <summary>
        /// Only direct children of the attach target qualify. The icon is tried first: its identity
        /// is reduced to a bare lower-case file name and matched against five keys for slots 0 to
        /// 4, if the action comes from Mafi.Unity or a speed add-on assembly. Otherwise, for
        /// Mafi.Unity actions, RequestPause on a GameSpeedController is slot 0 and
        /// CalendarControlsHud lambdas map to slots 1 to 4.
        /// </summary>
        private static bool TryGetNativeSpeedSlot(CalendarButtonSnapshot button, UiComponent attachTarget, out int slot)
        {
            slot = -1;
            if (button?.Component == null || button.Parent != attachTarget)
            {
                return false;
            }

            Action action = ExtractClickAction(button.Component);
            MethodInfo method = action?.Method;
            string assemblyName = method?.DeclaringType?.Assembly?.GetName()?.Name;
            bool nativeOrSpeedPlusPlus = string.Equals(assemblyName, "Mafi.Unity", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName, "SpeedXX", StringComparison.OrdinalIgnoreCase)
                || string.Equals(assemblyName, "Speed++", StringComparison.OrdinalIgnoreCase);

            // Example: 'texture:Icons/Speed/Play128.png' is lowercased, cut after the last ':' and
            // the last '/', and loses '.png', giving 'play128', which is slot 1.
            string iconIdentity = BuildIconIdentity(button.Component);
            string iconName = (iconIdentity ?? string.Empty).ToLowerInvariant();
            int separator = iconName.LastIndexOf(':');
            if (separator >= 0)
            {
                iconName = iconName.Substring(separator + 1);
            }
            iconName = iconName.Replace("\\", "/");
            int slash = iconName.LastIndexOf('/');
            if (slash >= 0)
            {
                iconName = iconName.Substring(slash + 1);
            }
            int extension = iconName.LastIndexOf('.');
            if (extension > 0)
            {
                iconName = iconName.Substring(0, extension);
            }

            string[] iconKeys =
            {
                "pause128", "play128", "fastforward128",
                "fastfastforward128", "fastfastfastforward128"
            };
            for (int index = 0; index < iconKeys.Length; index++)
            {
                if (nativeOrSpeedPlusPlus && string.Equals(iconName, iconKeys[index], StringComparison.Ordinal))
                {
                    slot = index;
                    return true;
                }
            }

            string declaringType = method?.DeclaringType?.FullName ?? string.Empty;
            string methodName = method?.Name ?? string.Empty;
            if (!string.Equals(assemblyName, "Mafi.Unity", StringComparison.OrdinalIgnoreCase))
            {
                return false;
            }

            if (declaringType.IndexOf("GameSpeedController", StringComparison.Ordinal) >= 0
                && string.Equals(methodName, "RequestPause", StringComparison.Ordinal))
            {
                slot = 0;
                return true;
            }

            if (declaringType.IndexOf("CalendarControlsHud", StringComparison.Ordinal) < 0)
            {
                return false;
            }

            // Compiler-generated lambda names end in b__N; the first key that matches wins, and
            // b__0 to b__3 map to slots 1 to 4.
            string[] actionKeys = { "b__0", "b__1", "b__2", "b__3" };
            for (int index = 0; index < actionKeys.Length; index++)
            {
                if (methodName.EndsWith(actionKeys[index], StringComparison.Ordinal))
                {
                    slot = index + 1;
                    return true;
                }
            }

            return false;
        }

        /// <summary>
        /// Walks up the type hierarchy to the first type declaring m_onClick. The value is either
        /// an Action or a wrapper read through ValueOrNull; anything else, or an empty wrapper,
        /// gives null.
        /// </summary>
        private static Action ExtractClickAction(UiComponent component)
        {
            for (Type type = component?.GetType(); type != null; type = type.BaseType)
            {
                FieldInfo field = type.GetField("m_onClick", BindingFlags.Instance | BindingFlags.Public |
                    BindingFlags.NonPublic | BindingFlags.DeclaredOnly);
                if (field == null)
                {
                    continue;
                }

                object rawValue = field.GetValue(component);
                if (rawValue is Action plainAction)
                {
                    return plainAction;
                }

                // Optional wrappers expose the delegate through their `ValueOrNull` property.
                PropertyInfo valueProperty = rawValue?.GetType().GetProperty("ValueOrNull",
                    BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
                return valueProperty?.GetValue(rawValue, null) as Action;
            }

            return null;
        }

        /// <summary>
        /// Indices 0 to 4 follow the slot order from TryGetNativeSpeedSlot; any other index returns
        /// null.
        /// </summary>
        private static string GetNativeSpeedTitle(int index)
        {
            string[] titles =
            {
                "Toggle pause",
                "Game speed 1",
                "Game speed 2",
                "Game speed 3",
                "Game speed 4–20"
            };

            return index >= 0 && index < titles.Length ? ModTranslation.Get(titles[index]) : null;
        }

        private static bool IsSpeedDisplay(CalendarButtonSnapshot button)
        {
            return button != null && string.Equals(button.StableId, SpeedDisplayStableId, StringComparison.Ordinal);
        }

        /// <summary>
        /// Speed controls for the layout preset: the native speed slots plus the injected speed
        /// display.
        /// </summary>
        private static bool IsSpeedPresetControl(CalendarButtonSnapshot button)
        {
            return button != null && (button.NativeSpeedSlot >= 0 || IsSpeedDisplay(button));
        }

        /// <summary>
        /// Checks the component itself, then the Icon components in its AllChildren, and returns
        /// the first whose element has a resolved background.
        /// </summary>
        private static VisualElement FindExplicitIconElement(UiComponent root)
        {
            if (root == null)
            {
                return null;
            }

            if (root is Icon icon && HasBackground(icon.RootElement))
            {
                return icon.RootElement;
            }

            foreach (UiComponent child in root.AllChildren)
            {
                if (child is Icon childIcon && HasBackground(childIcon.RootElement))
                {
                    return childIcon.RootElement;
                }
            }

            return null;
        }

        /// <summary>
        /// Scores every descendant with a background: 10 per depth level, +1000 for 'icon' and +500
        /// for 'image' in the name or classes, -800 for background, circle, decor or glow, +100 for
        /// a leaf, +150 for sizes from 8 to 40, -250 above 56, and -500 for the root. A tie keeps
        /// the element visited first. Example: a 24x24 leaf named 'icon' at depth 2 scores
        /// 20+1000+100+150 = 1270.
        /// </summary>
        private static VisualElement FindRenderedIconElement(VisualElement root)
        {
            if (root == null || root.panel == null)
            {
                return null;
            }

            VisualElement best = null;
            int bestScore = int.MinValue;
            // Iterative traversal with an explicit stack; each entry carries its depth for
            // scoring.
            var stack = new Stack<KeyValuePair<VisualElement, int>>();
            stack.Push(new KeyValuePair<VisualElement, int>(root, 0));

            while (stack.Count > 0)
            {
                KeyValuePair<VisualElement, int> item = stack.Pop();
                VisualElement element = item.Key;

                if (HasBackground(element))
                {
                    // Controls can expose large backing shapes. Prefer a leaf or a graphic whose name or
                    // classes mark it as an icon or image.
                    string identity = (element.name ?? string.Empty) + " " + string.Join(" ", element.GetClasses());
                    int score = item.Value * 10;
                    if (identity.IndexOf("icon", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        score += 1000;
                    }
                    if (identity.IndexOf("image", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        score += 500;
                    }
                    if (identity.IndexOf("background", StringComparison.OrdinalIgnoreCase) >= 0
                        || identity.IndexOf("circle", StringComparison.OrdinalIgnoreCase) >= 0
                        || identity.IndexOf("decor", StringComparison.OrdinalIgnoreCase) >= 0
                        || identity.IndexOf("glow", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        score -= 800;
                    }
                    if (element.childCount == 0)
                    {
                        score += 100;
                    }

                    // Prefer small, roughly square graphics over large decorative layers.
                    float width = element.resolvedStyle.width;
                    float height = element.resolvedStyle.height;
                    if (width > 0f && height > 0f)
                    {
                        float larger = Mathf.Max(width, height);
                        float smaller = Mathf.Min(width, height);
                        if (larger <= 40f && smaller >= 8f)
                        {
                            score += 150;
                        }
                        else if (larger > 56f)
                        {
                            score -= 250;
                        }
                    }

                    if (element == root)
                    {
                        // Prefer a child glyph over the wrapper; the wrapper remains the fallback.
                        score -= 500;
                    }

                    if (score > bestScore)
                    {
                        best = element;
                        bestScore = score;
                    }
                }

                for (int index = 0; index < element.childCount; index++)
                {
                    stack.Push(new KeyValuePair<VisualElement, int>(element[index], item.Value + 1));
                }
            }

            return best;
        }

        /// <summary>
        /// Requires the element to be on a panel; any of the four background asset kinds counts.
        /// </summary>
        private static bool HasBackground(VisualElement element)
        {
            if (element == null || element.panel == null)
            {
                return false;
            }

            Background background = element.resolvedStyle.backgroundImage;
            return background.texture != null || background.sprite != null || background.vectorImage != null
                || background.renderTexture != null;
        }

        /// <summary>
        /// Walks up to the top; any ancestor with display None or visibility other than Visible
        /// makes the element count as not displayed.
        /// </summary>
        private static bool IsDisplayed(VisualElement element)
        {
            if (element == null || element.panel == null)
            {
                return false;
            }

            for (VisualElement current = element; current != null; current = current.parent)
            {
                if (current.resolvedStyle.display == DisplayStyle.None
                    || current.resolvedStyle.visibility != Visibility.Visible)
                {
                    return false;
                }
            }

            return true;
        }

        /// <summary>
        /// Checks loaded assembly names first, then falls back to resolving the mod type by
        /// assembly-qualified name. Nothing is cached, so every call repeats the scan.
        /// </summary>
        private static bool IsSpeedPlusPlusLoaded()
        {
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                string name = assembly.GetName().Name;
                if (string.Equals(name, "SpeedXX", StringComparison.OrdinalIgnoreCase)
                    || string.Equals(name, "Speed++", StringComparison.OrdinalIgnoreCase))
                {
                    return true;
                }
            }

            return Type.GetType("SpeedXX.SpeedXXMod, SpeedXX", throwOnError: false) != null;
        }

        /// <summary>
        /// Compares counts first, then the fields of each snapshot at each position. A reorder, a
        /// tooltip change or a colour change all count. Index is not compared, but a changed index
        /// means a different Component at that position.
        /// </summary>
        private static bool HasChanged(List<CalendarButtonSnapshot> next, int visible, int rows)
        {
            if (next.Count != s_buttons.Count || visible != s_visibleCount || rows != s_rowCount)
            {
                return true;
            }

            for (int index = 0; index < next.Count; index++)
            {
                CalendarButtonSnapshot a = next[index];
                CalendarButtonSnapshot b = s_buttons[index];
                if (a.Component != b.Component || a.StableId != b.StableId || a.Row != b.Row ||
                    a.Visible != b.Visible || a.Hidden != b.Hidden ||
                    a.ShowWhenCollapsed != b.ShowWhenCollapsed || a.ShowWhenExpanded != b.ShowWhenExpanded ||
                    !string.Equals(a.IconColorHex, b.IconColorHex, StringComparison.OrdinalIgnoreCase) ||
                    a.CanHide != b.CanHide || a.ShowSourcedTooltip != b.ShowSourcedTooltip
                    || a.NativeSpeedSlot != b.NativeSpeedSlot ||
                    a.ComponentType != b.ComponentType || a.Name != b.Name || a.Tooltip != b.Tooltip)
                {
                    return true;
                }
            }

            return false;
        }

    }
}
