/*
 * Two pieces of calendar HUD UI. The first is a diagnostic window that rebuilds its body from a
 * CalendarDiscovery snapshot and holds a root Escape handler only while it is open. The second is
 * a vertical resizer that builds a drag grip and turns pointer drags into window heights. The
 * resizer never touches layout itself: each accepted height goes to an apply callback, and a
 * commit callback fires when a drag ends or when the deferred clamp in ApplyPreferredHeight moves
 * the stored height. Every height is clamped between a fixed minimum and a limit taken from the
 * panel's world bounds. World distances are converted to local units by the ratio of the grip's
 * world height to its local size.
 */
using System;
using Mafi;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Label = Mafi.Unity.UiToolkit.Library.Label;

namespace SexyCalendar
{
    /// <summary>
    /// Diagnostic window listing the live calendar buttons with their names and tooltips
    /// (live-scanned, so it reflects the current button set).
    /// </summary>
    internal sealed class SexyCalendarWindow : Window, IRootEscapeHandler
    {
        /// <summary>
        /// Visible buttons get Green on their summary line and hidden ones get Gold.
        /// </summary>
        private static readonly ColorRgba Gold = new ColorRgba(0.95f, 0.78f, 0.15f, 1f);
        private static readonly ColorRgba Green = new ColorRgba(0.38f, 0.86f, 0.38f, 1f);

        private readonly IRootEscapeManager m_escapeManager;
        private bool m_escapeRegistered;
        /// <summary>
        /// Frame count recorded at each open, which OnEscape compares against to ignore the opening
        /// key press.
        /// </summary>
        private int m_openFrame;

        internal SexyCalendarWindow(IRootEscapeManager escapeManager)
            : base("Adaptive Calendar Buttons - Discovery".AsLoc(), false)
        {
            m_escapeManager = escapeManager;
            this.WindowSize(680.px(), 720.px());
            this.MakeMovableAndEnablePositionSaving();
            Body.AlignItemsStretch();
            // The handler is added on every open and cleared when closing starts, so the window
            // holds the root Escape slot only while open; m_escapeRegistered prevents adding it
            // twice.
            OnOpenStart += RegisterEscapeHandler;
            OnCloseStart += delegate(Window _) { UnregisterEscapeHandler(); };
            // Content is built once here; later rebuilds happen only when Refresh is called again.
            Refresh();
        }

        internal void Refresh()
        {
            // Clearing first means repeated calls replace the previous listing instead of
            // appending to it.
            Body.Clear();

            CalendarSnapshot snapshot = CalendarDiscovery.Snapshot();
            var content = new Column(8.px())
                .AlignSelfStretch()
                .FlexGrow(1f)
                .Padding(8.px());

            var buttonPanel = CreatePanel();
            buttonPanel.FlexGrow(1f);
            var buttonColumn = new Column(5.px())
                .AlignSelfStretch();
            // Without a found root, a waiting message is shown and snapshot.Buttons is not read.
            if (!snapshot.RootFound)
                buttonColumn.Add(new Label("Waiting for the calendar HUD to attach.".AsModLoc()));
            else
            {
                foreach (CalendarButtonSnapshot button in snapshot.Buttons)
                    buttonColumn.Add(CreateButtonEntry(button));
            }
            var buttonScroll = new ScrollColumn()
                .AlignSelfStretch()
                .FlexGrow(1f);
            buttonScroll.Add(buttonColumn);
            buttonPanel.Body.Add(buttonScroll);

            // The button calls CalendarDiscovery.RefreshNow directly, not this window's Refresh
            // method.
            var refresh = new ButtonText(
                Button.General,
                "Refresh".AsModLoc(),
                CalendarDiscovery.RefreshNow)
                .Tooltip(
                    "Re-scan the live calendar for buttons added, removed, or changed by other mods. This does not reset your saved settings.".AsModLoc());

            content.Add(refresh, buttonPanel);
            Body.Add(content);
        }

        public bool OnEscape()
        {
            // An Escape in the same frame the window opened is ignored, so the key press that
            // opened it cannot close it; the handler stays, so a later Escape still does.
            if (IsOpen && Time.frameCount <= m_openFrame)
                return false;

            // Otherwise the handler is removed and is re-added only on the next open.
            UnregisterEscapeHandler();
            // Reached when the window is already closed but the handler was still registered; the
            // Escape is reported as not handled.
            if (!IsOpen)
                return false;

            Close();
            return true;
        }

        private void RegisterEscapeHandler()
        {
            // The frame is recorded on every open, even when the handler is already registered, so
            // the same-frame guard always refers to the latest open.
            m_openFrame = Time.frameCount;
            // With a null manager the window still works, but Escape never reaches OnEscape.
            if (m_escapeRegistered || m_escapeManager == null)
                return;

            m_escapeManager.AddRootEscapeHandler(this);
            m_escapeRegistered = true;
        }

        private void UnregisterEscapeHandler()
        {
            if (!m_escapeRegistered || m_escapeManager == null)
                return;

            m_escapeManager.ClearRootEscapeHandler(this);
            m_escapeRegistered = false;
        }

        /// <summary>
        /// Each entry is a panel of three labels: the summary line with index, row, component type
        /// and translated visibility, then the name and the tooltip.
        /// </summary>
        private static Panel CreateButtonEntry(CalendarButtonSnapshot button)
        {
            var panel = CreatePanel();
            panel.Body.Add(
                new Label(ModTranslation.Format("Button {0}: row {1} | {2} | {3}", button.Index, button.Row, button.ComponentType, ModTranslation.Get(button.Visible ? "visible" : "hidden")).AsLoc()).Color(button.Visible ? Green : Gold),
                new Label(ModTranslation.Format("Name: {0}", button.Name).AsLoc()),
                new Label(ModTranslation.Format("Tooltip: {0}", button.Tooltip).AsLoc()));
            return panel;
        }

        private static Panel CreatePanel()
        {
            var panel = new Panel(true);
            panel.AlignSelfStretch();
            panel.Body.Gap(3.px()).PaddingLeftRight(8.px()).PaddingTopBottom(6.px());
            return panel;
        }
    }

    /// <summary>
    /// Nothing here inserts Grip into the window; the caller places it and turns heights into
    /// styling through the two callbacks.
    /// </summary>
    internal sealed class VerticalWindowResizer
    {
        /// <summary>
        /// Heights are in the window's local units; 572 is the floor for every height, and the
        /// upper limit is also capped at 68% of the panel height.
        /// </summary>
        private const float FixedMinimumHeight = 572f;
        private const float MaximumPanelHeightRatio = 0.68f;
        /// <summary>
        /// Kept free above the bottom of the visual tree, measured in world units before scaling.
        /// </summary>
        private const float BottomSafeInset = 12f;
        private const float GripSize = 24f;
        private static readonly Color GripColor = new Color(0.86f, 0.86f, 0.83f, 0.92f);

        private readonly VisualElement m_window;
        private readonly VisualElement m_grip;
        private readonly Action<float> m_applyHeight;
        private readonly Action<float> m_commitHeight;

        private bool m_isDragging;
        private float m_startPointerY;
        private float m_startHeight;
        private Rect m_startGripWorldBounds;
        private float m_currentHeight;
        /// <summary>
        /// -1 means no pointer is captured.
        /// </summary>
        private int m_pointerId = -1;

        internal VerticalWindowResizer(
            VisualElement window,
            Action<float> applyHeight,
            Action<float> commitHeight,
            float preferredHeight)
        {
            m_window = window ?? throw new ArgumentNullException("window");
            m_applyHeight = applyHeight ?? throw new ArgumentNullException("applyHeight");
            m_commitHeight = commitHeight ?? throw new ArgumentNullException("commitHeight");
            // A preferred height below the floor is raised to it, so 400 becomes 572.
            m_currentHeight = Math.Max(FixedMinimumHeight, preferredHeight);
            m_grip = CreateGrip();
            RegisterCallbacks();
        }

        internal VisualElement Grip { get { return m_grip; } }

        /// <summary>
        /// The stored height is applied at once, then clamped again on a later scheduler tick when
        /// panel and grip bounds exist; commit runs only if that clamp moves the height by half a
        /// unit or more.
        /// </summary>
        internal void ApplyPreferredHeight()
        {
            ApplyHeight(m_currentHeight);
            m_window.schedule.Execute(delegate
            {
                if (m_window.panel == null)
                    return;

                float previous = m_currentHeight;
                ApplyHeight(ClampToCurrentPanel(m_currentHeight));
                if (Math.Abs(previous - m_currentHeight) >= 0.5f)
                    m_commitHeight(m_currentHeight);
            });
        }

        internal void FinishInteraction()
        {
            if (!m_isDragging)
                return;

            // State is cleared before releasing capture because the release can raise
            // PointerCaptureOutEvent, and that handler then sees m_isDragging false instead of
            // finishing twice.
            int pointerId = m_pointerId;
            m_isDragging = false;
            m_pointerId = -1;
            if (pointerId >= 0 && m_grip.HasPointerCapture(pointerId))
                m_grip.ReleasePointer(pointerId);
            // Commit runs once per drag, with the final height.
            m_commitHeight(m_currentHeight);
        }

        private VisualElement CreateGrip()
        {
            var grip = new VisualElement
            {
                name = "AdaptiveCalendarUi_VerticalResizeGrip",
                pickingMode = PickingMode.Position
            };
            grip.style.width = GripSize;
            grip.style.height = GripSize;
            grip.style.flexShrink = 0f;
            grip.style.alignSelf = Align.FlexEnd;

            // Three 2-unit bars anchored bottom-right, 4 units apart, with widths 14, 10 and 6,
            // form a diagonal mark; ignoring picking keeps every hit on the grip itself.
            for (int i = 0; i < 3; i++)
            {
                var mark = new VisualElement { pickingMode = PickingMode.Ignore };
                mark.style.position = Position.Absolute;
                mark.style.right = 3f;
                mark.style.bottom = 3f + (i * 4f);
                mark.style.width = 14f - (i * 4f);
                mark.style.height = 2f;
                mark.style.backgroundColor = GripColor;
                grip.Add(mark);
            }
            return grip;
        }

        private void RegisterCallbacks()
        {
            // Trickle-down registration lets the grip handle these events in the trickle phase,
            // and each handler stops propagation once it acts.
            m_grip.RegisterCallback<PointerDownEvent>(OnPointerDown, TrickleDown.TrickleDown);
            m_grip.RegisterCallback<PointerMoveEvent>(OnPointerMove, TrickleDown.TrickleDown);
            m_grip.RegisterCallback<PointerUpEvent>(OnPointerUp, TrickleDown.TrickleDown);
            // Ends the drag if capture is lost without a pointer-up reaching the grip.
            m_grip.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }

        private void OnPointerDown(PointerDownEvent evt)
        {
            // Only the primary button starts a drag, and only while the window is attached to a
            // panel.
            if (evt.button != 0 || m_window.panel == null)
                return;

            m_pointerId = evt.pointerId;
            m_startPointerY = evt.position.y;
            // Movement is measured against these start values, so the height follows the pointer
            // offset and not the per-event deltas.
            m_startHeight = Math.Max(FixedMinimumHeight, m_currentHeight);
            m_startGripWorldBounds = m_grip.worldBound;
            m_isDragging = true;
            m_grip.CapturePointer(m_pointerId);
            evt.StopImmediatePropagation();
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (!m_isDragging || evt.pointerId != m_pointerId || m_window.panel == null)
                return;

            // With a grip 36 world units tall against 24 local, scale is 1.5, and a 90-unit
            // downward move adds 60, taking 600 to 660; the limit uses start bounds and start
            // height, so it stays fixed for the drag.
            float scale = ResolveWorldScale(m_startGripWorldBounds.height, GripSize);
            float pointerFrameY = evt.position.y;
            float requestedHeight = m_startHeight + ((pointerFrameY - m_startPointerY) / scale);
            float maximumHeight = ResolveMaximumHeight(m_startGripWorldBounds, scale, m_startHeight);
            ApplyHeight(Mathf.Clamp(requestedHeight, FixedMinimumHeight, maximumHeight));
            evt.StopImmediatePropagation();
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (!m_isDragging || evt.pointerId != m_pointerId)
                return;

            FinishInteraction();
            evt.StopImmediatePropagation();
        }

        private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
        {
            if (m_isDragging)
                FinishInteraction();
        }

        private float ClampToCurrentPanel(float requestedHeight)
        {
            // The live grip bounds and the current height are used, because this runs outside a
            // drag.
            Rect gripBounds = m_grip.worldBound;
            float scale = ResolveWorldScale(gripBounds.height, GripSize);
            float maximumHeight = ResolveMaximumHeight(gripBounds, scale, m_currentHeight);
            return Mathf.Clamp(requestedHeight, FixedMinimumHeight, maximumHeight);
        }

        private float ResolveMaximumHeight(Rect gripWorldBounds, float worldScale, float baseHeight)
        {
            // With no panel or invalid bounds there is no upper limit, leaving only the floor.
            if (m_window.panel == null)
                return float.MaxValue;

            Rect visualTree = m_window.panel.visualTree.worldBound;
            if (!IsValid(visualTree) || !IsValid(gripWorldBounds))
                return float.MaxValue;

            // With tree yMax 1080, height 1080, grip yMax 900, scale 1 and base 600: growth is
            // 168, screen limit 768, ratio limit 734.4, so the maximum is 734.4.
            float availableScreenGrowth = (visualTree.yMax - BottomSafeInset) - gripWorldBounds.yMax;
            float screenLimited = Math.Max(
                FixedMinimumHeight,
                baseHeight + (availableScreenGrowth / worldScale));
            float panelRatioLimited = Math.Max(
                FixedMinimumHeight,
                (visualTree.height * MaximumPanelHeightRatio) / worldScale);
            return Math.Min(screenLimited, panelRatioLimited);
        }

        private void ApplyHeight(float height)
        {
            // NaN, infinite, zero or negative heights are dropped, leaving the stored height and
            // skipping the callback.
            if (!IsFinitePositive(height))
                return;

            m_currentHeight = Math.Max(FixedMinimumHeight, height);
            m_applyHeight(m_currentHeight);
        }

        private static float ResolveWorldScale(float worldHeight, float localHeight)
        {
            // Falls back to 1 when either height is unusable; the 0.0001 floor keeps later
            // divisions bounded.
            return IsFinitePositive(worldHeight) && IsFinitePositive(localHeight)
                ? Math.Max(0.0001f, worldHeight / localHeight)
                : 1f;
        }

        private static bool IsValid(Rect bounds)
        {
            return IsFinitePositive(bounds.width) && IsFinitePositive(bounds.height);
        }

        private static bool IsFinitePositive(float value)
        {
            return !float.IsNaN(value) && !float.IsInfinity(value) && value > 0f;
        }
    }
}
