using UnityEngine.UIElements;

namespace SexyCalendar;

/// <summary>Keeps a compact calendar expanded while the pointer owns it.</summary>
internal static class CalendarHoverReveal
{
    // A short, cancellable delay keeps hidden widgets reachable without
    // interfering with normal click, scroll and focus handling.
    private const long LeaveDelayMilliseconds = 180L;

    private static VisualElement? s_target;
    private static int s_leaveGeneration;

    /// <summary>
    /// Attaching the same target again is a no-op, so calling this every frame does not duplicate
    /// handlers.
    /// </summary>
    internal static void Attach(VisualElement? target)
    {
        if (ReferenceEquals(s_target, target))
        {
            return;
        }

        Detach();
        s_target = target;
        if (s_target is null)
        {
            return;
        }

        s_target.RegisterCallback<PointerEnterEvent>(HandlePointerEnter);
        s_target.RegisterCallback<PointerLeaveEvent>(HandlePointerLeave);
        // A new target starts collapsed until the pointer actually enters it.
        CalendarDiscovery.SetHovering(false);
    }

    internal static void Detach()
    {
        // Invalidate any pending restore even if this is already null.
        s_leaveGeneration++;
        if (s_target is not null)
        {
            s_target.UnregisterCallback<PointerEnterEvent>(HandlePointerEnter);
            s_target.UnregisterCallback<PointerLeaveEvent>(HandlePointerLeave);
            s_target = null;
        }
        CalendarDiscovery.SetHovering(false);
    }

    private static void HandlePointerEnter(PointerEnterEvent evt)
    {
        // Incrementing here cancels a pending leave, so a quick leave and re-enter within the
        // delay never collapses the calendar.
        s_leaveGeneration++;
        CalendarDiscovery.SetHovering(true);
    }

    private static void HandlePointerLeave(PointerLeaveEvent evt)
    {
        VisualElement? target = s_target;
        if (target is null)
        {
            return;
        }

        int generation = ++s_leaveGeneration;
        target.schedule.Execute(() =>
        {
            // Re-entering or replacing the dock target invalidates this
            // callback. Detached elements are not restored either, because
            // only the current dock target owns hover state.
            if (generation != s_leaveGeneration
                || !ReferenceEquals(target, s_target)
                || target.panel is null)
            {
                return;
            }

            CalendarDiscovery.SetHovering(false);
        }).StartingIn(LeaveDelayMilliseconds);
    }
}
