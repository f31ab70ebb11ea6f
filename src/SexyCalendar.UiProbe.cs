/*
 * Plain data holders with no logic: CalendarSnapshot gathers whole-bar flags, counts and a
 * read-only list of CalendarButtonSnapshot entries, and CalendarBulkStateSnapshot wraps a list of
 * preference values. Every property has a setter, so whatever fills them assigns fields after
 * construction.
 */
using System;
using System.Collections.Generic;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine.UIElements;

namespace SexyCalendar {
    internal sealed class CalendarButtonSnapshot {
        internal string StableId { get; set; }
        internal int Index { get; set; }
        internal int Row { get; set; }
        internal string ComponentType { get; set; }
        internal string Name { get; set; }
        internal string Tooltip { get; set; }
        internal bool Visible { get; set; }
        internal bool Hidden { get; set; }
        internal bool ShowWhenCollapsed { get; set; }
        internal bool ShowWhenExpanded { get; set; }
        /// <summary>
        /// Defaults to true, so a button whose collapse setting is never assigned stays
        /// collapsible.
        /// </summary>
        internal bool CanCollapse { get; set; } = true;
        internal string IconColorHex { get; set; }
        internal bool CanHide { get; set; }
        internal bool ShowSourcedTooltip { get; set; }
        internal bool IsGear { get; set; }
        /// <summary>
        /// Starts at -1 rather than 0, so an unassigned slot stays distinct from slot 0.
        /// </summary>
        internal int NativeSpeedSlot { get; set; } = -1;
        internal UiComponent Component { get; set; }
        internal UiComponent Parent { get; set; }
    }

    internal sealed class CalendarSnapshot {
        internal bool RootFound { get; set; }
        internal bool SpeedPlusPlusDetected { get; set; }
        internal bool CollapseFeatureEnabled { get; set; }
        internal bool HoverRevealEnabled { get; set; }
        internal bool IsCollapsed { get; set; }
        /// <summary>
        /// Set separately from Buttons; nothing here keeps these counts in step with that list.
        /// </summary>
        internal int VisibleCount { get; set; }
        internal int RowCount { get; set; }
        internal IReadOnlyList<CalendarButtonSnapshot> Buttons { get; set; }
    }

    internal sealed class CalendarBulkStateSnapshot {
        internal IReadOnlyList<CalendarPreferenceValue> Entries { get; set; }
    }
}
