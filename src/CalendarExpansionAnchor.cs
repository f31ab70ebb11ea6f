/*
 * Holds a dock row's right edge at a fixed world X, so a widening row grows leftwards, by
 * rewriting the left style of the element that positions it. Tick finds, by reflection, an
 * external reparented manipulator whose target is the row or one of its ancestors, hooks pointer
 * and geometry callbacks on that target, then either corrects it to the stored edge or re-reads
 * the edge. Drags, parent changes and outside edits of the manipulator's _currentTranslateX
 * suspend correction until the new position has settled. Each left value written is mirrored into
 * _currentTranslateX. All state is static and tracks one target.
 */
using System;
using System.Collections;
using System.Reflection;
using UnityEngine;
using UnityEngine.UIElements;

namespace SexyCalendar;

/// <summary>
/// Keeps Tweaks++ expanded rows attached to the right edge of the compact calendar.
/// </summary>
internal static class CalendarExpansionAnchor
{
    /// <summary>
    /// Frames between full reflection scans when no cached manipulator is usable; a failed scan at
    /// frame 100 allows the next one at frame 110.
    /// </summary>
    private const int ManipulatorSearchIntervalFrames = 10;
    // Waiting a single Update() callback gives Tweaks++'s reparenting and
    // transform normalization time to finish.
    private const int ExternalAdoptionDelayFrames = 1;

    /// <summary>
    /// Manipulator object from the reflected dictionary and the element it positions; both are set
    /// and cleared together, and the callbacks are registered on s_target.
    /// </summary>
    private static object? s_manipulator;
    private static VisualElement? s_target;
    /// <summary>
    /// Parent seen at the last check; a different parent means the target was moved in the tree and
    /// its position must be re-adopted.
    /// </summary>
    private static VisualElement? s_targetParent;
    /// <summary>
    /// World X of the target's right edge that correction holds; it is only meaningful while
    /// s_anchorEstablished is true.
    /// </summary>
    private static bool s_anchorEstablished;
    private static float s_anchorWorldX;
    /// <summary>
    /// Panel size when the anchor was read; a change of more than half a unit makes the world X
    /// stale, so the anchor is re-read instead of enforced.
    /// </summary>
    private static Vector2 s_panelSize;
    /// <summary>
    /// s_pointerCaptured spans one pointer capture, s_dragObserved records whether that capture saw
    /// a drag, and s_dragSuspended stops all correction until the dragged position has been
    /// adopted.
    /// </summary>
    private static bool s_pointerCaptured;
    private static bool s_dragObserved;
    private static bool s_dragSuspended;
    /// <summary>
    /// Left edge and anchor at capture start, so a drag can move the anchor by the distance the
    /// left edge travelled.
    /// </summary>
    private static bool s_captureAnchorValid;
    private static float s_captureStartWorldX;
    private static float s_captureStartAnchorWorldX;
    /// <summary>
    /// Set when a drag has ended; adoption runs on the first Tick at or after s_adoptAfterFrame.
    /// </summary>
    private static bool s_adoptAfterDrag;
    private static int s_adoptAfterFrame;
    /// <summary>
    /// Earliest frame for the next reflection scan; ForgetTarget does not reset it, so a missing
    /// manipulator is searched for at most once per interval.
    /// </summary>
    private static int s_nextManipulatorSearchFrame;
    /// <summary>
    /// Last _currentTranslateX value this class read or wrote; a later reading that differs by more
    /// than 0.25 is treated as a move made elsewhere.
    /// </summary>
    private static bool s_manipulatorTranslateXValid;
    private static float s_manipulatorTranslateX;
    /// <summary>
    /// While pending, correction is paused; adoption waits until s_externalAdoptionNotBeforeFrame
    /// and then for two matching horizontal readbacks.
    /// </summary>
    private static bool s_externalAdoptionPending;
    private static int s_externalAdoptionNotBeforeFrame;
    /// <summary>
    /// Bounds from the previous readback of a pending external adoption, compared against the next
    /// one.
    /// </summary>
    private static bool s_externalCandidateValid;
    private static Rect s_externalCandidateBounds;

    // The direction can only be chosen while Tweaks++ has reparented the row.
    internal static bool CanChooseDirection
    {
        get
        {
            // Each access is a live check: the flag is read by reflection every time, and a
            // detached target or an unreparented row makes this false.
            return s_manipulator is not null
                && s_target?.panel is not null
                && GetBoolProperty(s_manipulator, "IsReparented");
        }
    }

    /// <summary>
    /// When no direction can be chosen this reports left whatever the stored preference is;
    /// otherwise it follows the preference.
    /// </summary>
    internal static bool ShouldExpandLeft => !CanChooseDirection || CalendarPreferences.ExpandLeft;

    /// <summary>
    /// Per-frame driver. The order matters: target resolution, then the right-expansion exit, then
    /// drag detection, then scheduling of adoptions, then pending adoptions, and only when nothing
    /// is pending does it re-read or enforce the anchor.
    /// </summary>
    internal static void Tick()
    {
        VisualElement? row = CalendarDock.AttachTarget?.RootElement;
        // A row off any panel, or no matching manipulator, drops all state and unhooks the
        // callbacks.
        if (row?.panel is null || !TryResolveTweaksManipulator(row, out object? manipulator, out VisualElement? target))
        {
            ForgetTarget();
            return;
        }

        // A different manipulator or target restarts from clean state: old callbacks are removed
        // before new ones are added, so the handlers are registered on one element only.
        if (!ReferenceEquals(s_manipulator, manipulator) || !ReferenceEquals(s_target, target))
        {
            ForgetTarget();
            s_manipulator = manipulator;
            s_target = target;
            s_target.RegisterCallback<PointerCaptureEvent>(HandlePointerCapture);
            s_target.RegisterCallback<PointerMoveEvent>(HandlePointerMove);
            s_target.RegisterCallback<PointerCaptureOutEvent>(HandlePointerCaptureOut);
            s_target.RegisterCallback<GeometryChangedEvent>(HandleGeometryChanged);
            s_targetParent = s_target.parent;
            s_panelSize = GetPanelSize(s_target);
            CaptureManipulatorTranslateX();
        }

        // With right expansion the row's current position is written as a numeric left and
        // anchoring state is cleared on every tick, so nothing is corrected.
        if (!CalendarPreferences.ExpandLeft)
        {
            DisableAnchorPreservingPosition();
            return;
        }

        // During a drag the manipulator owns the position; correction stays off until the drag has
        // ended and the result is adopted.
        if (GetBoolProperty(s_manipulator, "IsDragging"))
        {
            s_dragObserved = true;
            s_dragSuspended = true;
            return;
        }

        // Parent changes and outside translate changes both drop the anchor and wait for the row
        // to settle before a new one is read.
        if (!ReferenceEquals(s_targetParent, s_target.parent))
        {
            s_targetParent = s_target.parent;
            ScheduleExternalAdoption();
        }

        if (HasExternalManipulatorTranslation())
        {
            ScheduleExternalAdoption();
        }

        if (s_adoptAfterDrag)
        {
            // Tweaks++ finalizes its own translation slightly after the drag
            // ends. Wait briefly so the final position is adopted.
            if (Time.frameCount < s_adoptAfterFrame)
            {
                return;
            }

            s_adoptAfterDrag = false;
            s_dragSuspended = false;
            AdoptDraggedPosition();
            return;
        }

        if (s_dragSuspended)
        {
            // Drags can finish without raising PointerCaptureOut reliably.
            // A non-capture change back to idle means Tweaks++ has finished.
            if (!s_pointerCaptured)
            {
                ScheduleAnchorAdoption();
            }
            return;
        }

        // True means an external adoption is still waiting or sampling, so the possibly moving row
        // is left alone this frame.
        if (ProcessExternalAdoption())
        {
            return;
        }

        Vector2 panelSize = GetPanelSize(s_target);
        // A panel resize shifts world coordinates, so the right edge is re-read from where the row
        // now is; otherwise an anchor is read once and then enforced.
        if (!Approximately(panelSize, s_panelSize))
        {
            s_panelSize = panelSize;
            EstablishAnchorFromCurrentPosition();
        }
        else if (!s_anchorEstablished)
        {
            EstablishAnchorFromCurrentPosition();
        }
        else
        {
            CorrectToStoredRightEdge();
        }
    }

    /// <summary>
    /// Fixes the row at its current position as a numeric left and stops anchoring; the target and
    /// its callbacks stay attached.
    /// </summary>
    internal static void PrepareExpandRight()
    {
        DisableAnchorPreservingPosition();
    }

    /// <summary>
    /// Writes the current position as a numeric left, then drops all state and callbacks.
    /// </summary>
    internal static void Reset()
    {
        DisableAnchorPreservingPosition();
        ForgetTarget();
    }

    /// <summary>
    /// Records a baseline at capture start; drag adoption later moves the anchor by the left edge's
    /// travel from here.
    /// </summary>
    private static void HandlePointerCapture(PointerCaptureEvent evt)
    {
        if (!ReferenceEquals(evt.target, s_target))
        {
            return;
        }

        s_pointerCaptured = true;
        s_dragObserved = false;
        // Capture a PointerDown-time baseline.
        s_captureAnchorValid = false;
        // No baseline is taken for right expansion, an unanchored row or a zero-width row, and
        // AdoptDraggedPosition then falls back to reading the current edge.
        if (CalendarPreferences.ExpandLeft
            && s_anchorEstablished
            && s_target?.panel is not null)
        {
            Rect bounds = s_target.worldBound;
            if (bounds.width > 0f)
            {
                s_captureStartWorldX = bounds.xMin;
                s_captureStartAnchorWorldX = s_anchorWorldX;
                s_captureAnchorValid = true;
            }
        }
    }

    /// <summary>
    /// Marks the capture as a drag only while the manipulator reports IsDragging, so plain pointer
    /// movement over a captured row still counts as a click.
    /// </summary>
    private static void HandlePointerMove(PointerMoveEvent evt)
    {
        if (!CalendarPreferences.ExpandLeft || !s_pointerCaptured
            || !ReferenceEquals(evt.target, s_target)
            || !GetBoolProperty(s_manipulator, "IsDragging"))
        {
            return;
        }

        s_dragObserved = true;
        s_dragSuspended = true;
    }

    private static void HandlePointerCaptureOut(PointerCaptureOutEvent evt)
    {
        if (!ReferenceEquals(evt.target, s_target))
        {
            return;
        }

        s_pointerCaptured = false;
        // Any sign of a drag hands adoption to Tick after the delay; otherwise the capture was a
        // click.
        if (s_dragObserved
            || s_dragSuspended
            || GetBoolProperty(s_manipulator, "IsDragging"))
        {
            s_dragSuspended = true;
            ScheduleAnchorAdoption();
        }
        else if (CalendarPreferences.ExpandLeft)
        {
            // A click can briefly move the row during selection handling. Put it
            // back immediately when no drag was involved.
            CorrectToStoredRightEdge();
            s_captureAnchorValid = false;
        }

        s_dragObserved = false;
    }

    /// <summary>
    /// Keeps the right edge in place as layout changes the row's width, which is what makes it grow
    /// leftwards; the same tree and translate checks as in Tick run here because layout can run
    /// between Ticks.
    /// </summary>
    private static void HandleGeometryChanged(GeometryChangedEvent evt)
    {
        if (!ReferenceEquals(evt.target, s_target)
            || !CalendarPreferences.ExpandLeft
            || !s_anchorEstablished)
        {
            return;
        }

        // Do not alter local geometry before Tweaks++ has reparented the row.
        if (!GetBoolProperty(s_manipulator, "IsReparented"))
        {
            return;
        }

        if (!ReferenceEquals(s_targetParent, s_target.parent))
        {
            s_targetParent = s_target.parent;
            ScheduleExternalAdoption();
            return;
        }

        if (HasExternalManipulatorTranslation())
        {
            ScheduleExternalAdoption();
            return;
        }

        // A pending adoption owns the position until it completes.
        if (s_externalAdoptionPending)
        {
            return;
        }

        if (GetBoolProperty(s_manipulator, "IsDragging"))
        {
            s_dragObserved = true;
            s_dragSuspended = true;
        }
        // A resized panel moves the row's world position, so the anchor is left for Tick to re-read
        // rather than corrected to.
        else if (!s_dragSuspended && Approximately(GetPanelSize(s_target), s_panelSize))
        {
            CorrectToStoredRightEdge();
        }
    }

    /// <summary>
    /// Reuses the one-frame delay: a capture ending at frame 200 is adopted on the first Tick at
    /// frame 201 or later.
    /// </summary>
    private static void ScheduleAnchorAdoption()
    {
        // Give Tweaks++ time to finish its PointerCaptureOut handling and
        // settle the final screen position.
        s_adoptAfterDrag = true;
        s_adoptAfterFrame = Time.frameCount + ExternalAdoptionDelayFrames;
    }

    /// <summary>
    /// Clears the anchor and candidate so sampling starts fresh; a repeat call while pending
    /// restarts the delay. Example: scheduled at frame 50, first readback at 51, adoption at 52 if
    /// the bounds match.
    /// </summary>
    private static void ScheduleExternalAdoption()
    {
        s_externalAdoptionPending = true;
        s_externalAdoptionNotBeforeFrame = Time.frameCount + ExternalAdoptionDelayFrames;
        s_externalCandidateValid = false;
        s_anchorEstablished = false;
    }

    /// <summary>
    /// Returns true while adoption is pending and unfinished, and false when nothing is pending or
    /// adoption has just completed, so Tick may go on.
    /// </summary>
    private static bool ProcessExternalAdoption()
    {
        if (!s_externalAdoptionPending)
        {
            return false;
        }

        if (Time.frameCount < s_externalAdoptionNotBeforeFrame)
        {
            return true;
        }

        VisualElement? target = s_target;
        // A row off its panel, without a parent, not reparented or of zero width keeps the
        // adoption pending rather than reading unusable bounds.
        if (target?.panel is null || target.parent is null
            || !GetBoolProperty(s_manipulator, "IsReparented"))
        {
            return true;
        }

        Rect bounds = target.worldBound;
        if (bounds.width <= 0f)
        {
            return true;
        }

        if (!s_externalCandidateValid || !ApproximatelyHorizontal(bounds, s_externalCandidateBounds))
        {
            // Require one unchanged readback before treating the layout as committed.
            s_externalCandidateBounds = bounds;
            s_externalCandidateValid = true;
            s_externalAdoptionNotBeforeFrame = Time.frameCount + 1;
            return true;
        }

        // The settled right edge becomes the anchor, and panel size, parent and translate baseline
        // are refreshed so the same change is not detected again.
        EnsureNumericLeftPreservingPosition(target, s_manipulator, bounds);
        bounds = target.worldBound;
        s_anchorWorldX = bounds.xMax;
        s_anchorEstablished = true;
        s_panelSize = GetPanelSize(target);
        s_targetParent = target.parent;
        s_externalAdoptionPending = false;
        s_externalCandidateValid = false;
        CaptureManipulatorTranslateX();
        return false;
    }

    /// <summary>
    /// Reads the current right edge as the anchor without moving the row; a detached or zero-width
    /// target leaves the anchor unset for a retry on a later Tick.
    /// </summary>
    private static void EstablishAnchorFromCurrentPosition()
    {
        VisualElement? target = s_target;
        if (target?.panel is null || target.parent is null)
        {
            return;
        }

        Rect bounds = target.worldBound;
        if (bounds.width <= 0f)
        {
            return;
        }

        EnsureNumericLeftPreservingPosition(target, s_manipulator, bounds);
        s_anchorWorldX = bounds.xMax;
        s_anchorEstablished = true;
        s_panelSize = GetPanelSize(target);
        s_targetParent = target.parent;
        CaptureManipulatorTranslateX();
    }

    private static void AdoptDraggedPosition()
    {
        VisualElement? target = s_target;
        if (target?.panel is null || target.parent is null)
        {
            s_captureAnchorValid = false;
            return;
        }

        Rect bounds = target.worldBound;
        if (bounds.width <= 0f)
        {
            s_captureAnchorValid = false;
            return;
        }

        EnsureNumericLeftPreservingPosition(target, s_manipulator, bounds);

        if (s_captureAnchorValid)
        {
            // The anchor moves by the left edge's travel. Example: start xMin 300 and anchor 550,
            // final xMin 420, so movement is 120 and the anchor becomes 670; the row is then
            // corrected to that edge.
            float horizontalMovement = bounds.xMin - s_captureStartWorldX;
            s_anchorWorldX = s_captureStartAnchorWorldX + horizontalMovement;
            s_anchorEstablished = true;
            s_panelSize = GetPanelSize(target);
            s_captureAnchorValid = false;
            CorrectToStoredRightEdge();
            CaptureManipulatorTranslateX();
        }
        else
        {
            // Without a capture baseline the row's current right edge is adopted as it is.
            EstablishAnchorFromCurrentPosition();
        }
    }

    /// <summary>
    /// Moves the row horizontally until its right edge sits at s_anchorWorldX.
    /// </summary>
    private static void CorrectToStoredRightEdge()
    {
        VisualElement? target = s_target;
        VisualElement? parent = target?.parent;
        if (!s_anchorEstablished || target?.panel is null || parent is null)
        {
            return;
        }

        Rect bounds = target.worldBound;
        if (bounds.width <= 0f)
        {
            return;
        }

        // Differences up to 0.25 are ignored, so sub-pixel layout noise causes no style writes and
        // no further geometry changes.
        float delta = s_anchorWorldX - bounds.xMax;
        if (Mathf.Abs(delta) <= 0.25f)
        {
            return;
        }

        // Both points go through the parent's transform, so the shift is in local units even under
        // a scaled parent. Example: anchor 500, xMin 300, width 250, so xMax 550 and delta -50;
        // with an unscaled parent, left drops by 50.
        Vector2 currentLocal = parent.WorldToLocal(new Vector2(bounds.xMin, bounds.yMin));
        Vector2 desiredLocal = parent.WorldToLocal(new Vector2(bounds.xMin + delta, bounds.yMin));
        // If the resolved left is not a finite number, the local X of the left edge stands in for
        // it.
        float resolvedLeft = target.resolvedStyle.left;
        if (float.IsNaN(resolvedLeft) || float.IsInfinity(resolvedLeft))
        {
            resolvedLeft = currentLocal.x;
        }

        float desiredLeft = resolvedLeft + desiredLocal.x - currentLocal.x;
        // Right is set to auto so left alone places the element.
        target.style.right = StyleKeyword.Auto;
        target.style.left = desiredLeft;
        // Keep Tweaks++'s next internal anchor calculation consistent with the
        // element's actual position, preventing an opposite-direction
        // correction from undoing a user drag.
        SetManipulatorTranslateX(desiredLeft);
    }

    private static void DisableAnchorPreservingPosition()
    {
        // Capture the actual current position as a numeric left value,
        // then release positioning ownership back to ordinary row layout.
        if (s_target?.panel is not null)
        {
            EnsureNumericLeftPreservingPosition(s_target, s_manipulator, s_target.worldBound);
        }

        s_anchorEstablished = false;
        s_pointerCaptured = false;
        s_dragObserved = false;
        s_dragSuspended = false;
        s_captureAnchorValid = false;
        s_captureStartWorldX = 0f;
        s_captureStartAnchorWorldX = 0f;
        s_adoptAfterDrag = false;
        s_adoptAfterFrame = 0;
        s_externalAdoptionPending = false;
        s_externalCandidateValid = false;
    }

    /// <summary>
    /// Converts the element's placement to an explicit left taken from the world left edge passed
    /// in, so later corrections can add to a number; returns early for detached or zero-width
    /// elements and when left is already numeric with right set to auto.
    /// </summary>
    private static void EnsureNumericLeftPreservingPosition(
        VisualElement target,
        object? manipulator,
        Rect bounds)
    {
        if (target?.panel is null || target.parent is null
            || bounds.width <= 0f)
        {
            return;
        }

        if (target.style.left.keyword != StyleKeyword.Auto
            && target.style.right.keyword == StyleKeyword.Auto)
        {
            // Already a numeric left style.
            return;
        }

        // Keep Tweaks++'s private coordinate state aligned with the
        // element's actual position too.
        Vector2 currentLocal = target.parent.WorldToLocal(new Vector2(bounds.xMin, bounds.yMin));
        target.style.right = StyleKeyword.Auto;
        target.style.left = currentLocal.x;
        SetManipulatorTranslateX(currentLocal.x);
    }

    /// <summary>
    /// Size of the panel's root in world units, or zero when the element has no panel.
    /// </summary>
    private static Vector2 GetPanelSize(VisualElement? target)
    {
        Rect panelBounds = target?.panel?.visualTree.worldBound ?? default;
        return new Vector2(panelBounds.width, panelBounds.height);
    }

    /// <summary>
    /// Half-unit tolerance per axis for panel size comparisons.
    /// </summary>
    private static bool Approximately(Vector2 a, Vector2 b)
    {
        return Mathf.Abs(a.x - b.x) <= 0.5f
            && Mathf.Abs(a.y - b.y) <= 0.5f;
    }

    /// <summary>
    /// Compares only horizontal extent to a quarter unit, so vertical movement does not delay an
    /// external adoption.
    /// </summary>
    private static bool ApproximatelyHorizontal(Rect a, Rect b)
    {
        return Mathf.Abs(a.xMin - b.xMin) <= 0.25f
            && Mathf.Abs(a.xMax - b.xMax) <= 0.25f
            && Mathf.Abs(a.width - b.width) <= 0.25f;
    }

    /// <summary>
    /// Unhooks the callbacks and returns every field except the search throttle to its default.
    /// </summary>
    private static void ForgetTarget()
    {
        if (s_target is not null)
        {
            // Unregister errors are swallowed so clearing always finishes.
            try
            {
                s_target.UnregisterCallback<PointerCaptureEvent>(HandlePointerCapture);
                s_target.UnregisterCallback<PointerMoveEvent>(HandlePointerMove);
                s_target.UnregisterCallback<PointerCaptureOutEvent>(HandlePointerCaptureOut);
                s_target.UnregisterCallback<GeometryChangedEvent>(HandleGeometryChanged);
            }
            catch
            {
            }
        }

        s_manipulator = null;
        s_target = null;
        s_targetParent = null;
        s_anchorEstablished = false;
        s_anchorWorldX = 0f;
        s_panelSize = Vector2.zero;
        s_pointerCaptured = false;
        s_dragObserved = false;
        s_dragSuspended = false;
        s_captureAnchorValid = false;
        s_captureStartWorldX = 0f;
        s_captureStartAnchorWorldX = 0f;
        s_adoptAfterDrag = false;
        s_adoptAfterFrame = 0;
        s_manipulatorTranslateXValid = false;
        s_manipulatorTranslateX = 0f;
        s_externalAdoptionPending = false;
        s_externalAdoptionNotBeforeFrame = 0;
        s_externalCandidateValid = false;
        s_externalCandidateBounds = default;
    }

    /// <summary>
    /// Reuses the cached pair while it is still reparented, on a panel, and the row itself or one
    /// of its ancestors; otherwise it scans by reflection at most once per search interval.
    /// </summary>
    private static bool TryResolveTweaksManipulator(
        VisualElement row,
        out object? manipulator,
        out VisualElement? target)
    {
        // The manipulator is long-lived. Avoid a reflection scan on every tick.
        if (s_manipulator is not null
            && s_target?.panel is not null
            && GetBoolProperty(s_manipulator, "IsReparented")
            && GetAncestorDistance(row, s_target) >= 0)
        {
            manipulator = s_manipulator;
            target = s_target;
            return true;
        }

        manipulator = null;
        target = null;
        if (Time.frameCount < s_nextManipulatorSearchFrame)
        {
            return false;
        }
        s_nextManipulatorSearchFrame = Time.frameCount + ManipulatorSearchIntervalFrames;

        return TryGetTweaksManipulator(row, out manipulator, out target);
    }

    /// <summary>
    /// Finds the manipulator registry by name through the loaded assemblies, a static Instance, an
    /// instance HudLayout and a non-public _manipulators dictionary. Among reparented manipulators
    /// it picks the one whose target is nearest above the row, where zero means the row itself and
    /// ends the search. Any reflection failure yields false.
    /// </summary>
    private static bool TryGetTweaksManipulator(
        VisualElement row,
        out object? manipulator,
        out VisualElement? target)
    {
        manipulator = null;
        target = null;

        try
        {
            Type? type = null;
            foreach (Assembly assembly in AppDomain.CurrentDomain.GetAssemblies())
            {
                type = assembly.GetType("TweaksPP.TweaksPPManager", throwOnError: false);
                if (type is not null)
                {
                    break;
                }
            }

            object? tweaksManager = type?
                .GetProperty("Instance", BindingFlags.Static | BindingFlags.Public)?
                .GetValue(null);
            object? hudLayout = type?
                .GetProperty("HudLayout", BindingFlags.Instance | BindingFlags.Public)?
                .GetValue(tweaksManager);
            FieldInfo? manipulatorsField = hudLayout?.GetType()
                .GetField("_manipulators", BindingFlags.Instance | BindingFlags.NonPublic);
            // If any link in the chain is missing, null propagation ends here with no dictionary.
            if (manipulatorsField?.GetValue(hudLayout) is not IDictionary manipulators)
            {
                return false;
            }

            int bestDistance = int.MaxValue;
            foreach (DictionaryEntry entry in manipulators)
            {
                // A null value gives false from GetBoolProperty and is skipped.
                object candidateManipulator = entry.Value!;
                if (!GetBoolProperty(candidateManipulator, "IsReparented"))
                {
                    continue;
                }

                VisualElement? candidateTarget = GetManipulatorTarget(candidateManipulator);
                int distance = GetAncestorDistance(row, candidateTarget);
                if (distance >= 0 && distance < bestDistance)
                {
                    bestDistance = distance;
                    manipulator = candidateManipulator;
                    target = candidateTarget;
                    if (distance == 0)
                    {
                        break;
                    }
                }
            }
        }
        catch
        {
            manipulator = null;
            target = null;
        }

        return manipulator is not null && target is not null;
    }

    /// <summary>
    /// Counts parent steps from child up to possibleAncestor: 0 when they are the same element, 1
    /// for its parent, and -1 when either is null or the ancestor is not on the chain.
    /// </summary>
    private static int GetAncestorDistance(VisualElement? child, VisualElement? possibleAncestor)
    {
        if (child is null || possibleAncestor is null)
        {
            return -1;
        }

        int distance = 0;
        VisualElement? current = child;
        while (current is not null)
        {
            if (ReferenceEquals(current, possibleAncestor))
            {
                return distance;
            }
            current = current.parent;
            distance++;
        }
        return -1;
    }

    /// <summary>
    /// Walks from the runtime type to its base types, checking a property and then a field named
    /// target declared at each level, and returns the first one holding a VisualElement.
    /// </summary>
    private static VisualElement? GetManipulatorTarget(object manipulator)
    {
        Type? type = manipulator?.GetType();
        while (type is not null)
        {
            PropertyInfo? property = type.GetProperty(
                "target",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (property?.GetValue(manipulator) is VisualElement propertyTarget)
            {
                return propertyTarget;
            }

            FieldInfo? field = type.GetField(
                "target",
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field?.GetValue(manipulator) is VisualElement fieldTarget)
            {
                return fieldTarget;
            }

            type = type.BaseType;
        }
        return null;
    }

    /// <summary>
    /// False for a null instance, a missing property or a non-bool value, so an absent flag reads
    /// as not set.
    /// </summary>
    private static bool GetBoolProperty(object? instance, string name)
    {
        return instance?.GetType()
            .GetProperty(name, BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance)?
            .GetValue(instance) is bool value
            && value;
    }

    /// <summary>
    /// The first reading only primes the baseline. Writes through SetManipulatorTranslateX update
    /// the baseline too, so only changes made elsewhere count, and the baseline then moves to the
    /// new value so one change is reported once.
    /// </summary>
    private static bool HasExternalManipulatorTranslation()
    {
        if (!TryGetFloatField(s_manipulator, "_currentTranslateX", out float currentTranslateX))
        {
            return false;
        }

        if (!s_manipulatorTranslateXValid)
        {
            s_manipulatorTranslateX = currentTranslateX;
            s_manipulatorTranslateXValid = true;
            return false;
        }

        if (Mathf.Abs(currentTranslateX - s_manipulatorTranslateX) <= 0.25f)
        {
            return false;
        }

        s_manipulatorTranslateX = currentTranslateX;
        return true;
    }

    /// <summary>
    /// Refreshes the baseline; if the field is absent the previous baseline is kept.
    /// </summary>
    private static void CaptureManipulatorTranslateX()
    {
        if (TryGetFloatField(s_manipulator, "_currentTranslateX", out float value))
        {
            s_manipulatorTranslateX = value;
            s_manipulatorTranslateXValid = true;
        }
    }

    /// <summary>
    /// The baseline is updated only when the write succeeded.
    /// </summary>
    private static void SetManipulatorTranslateX(float value)
    {
        if (SetFloatField(s_manipulator, "_currentTranslateX", value))
        {
            s_manipulatorTranslateX = value;
            s_manipulatorTranslateXValid = true;
        }
    }

    /// <summary>
    /// Searches declared fields from the runtime type upward for a float field of this name; a null
    /// instance or no match gives false and zero.
    /// </summary>
    private static bool TryGetFloatField(object? instance, string name, out float value)
    {
        Type? type = instance?.GetType();
        while (type is not null)
        {
            FieldInfo? field = type.GetField(
                name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field?.FieldType == typeof(float))
            {
                value = (float)field.GetValue(instance)!;
                return true;
            }
            type = type.BaseType;
        }

        value = 0f;
        return false;
    }

    /// <summary>
    /// Same search as TryGetFloatField; returns whether a field was written.
    /// </summary>
    private static bool SetFloatField(object? instance, string name, float value)
    {
        Type? type = instance?.GetType();
        while (type is not null)
        {
            FieldInfo? field = type.GetField(
                name,
                BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.DeclaredOnly);
            if (field?.FieldType == typeof(float))
            {
                field.SetValue(instance, value);
                return true;
            }
            type = type.BaseType;
        }
        return false;
    }

}
