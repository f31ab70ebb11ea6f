/*
 * Builds and runs a settings window for the calendar buttons from a CalendarDiscovery snapshot.
 * The window has three parts: an options panel (the revealable toggle, click or hover mode, the
 * revealed icon color and the expand direction), a scrolling list of per-button rows, and a fixed
 * footer with bulk controls, undo, refresh, reset, layout and a resize grip. Refresh rebuilds all
 * of it and keeps the scroll offset, while RefreshSelection only repaints the rows tracked in
 * m_rows and re-enables the move arrows. Most handlers call CalendarDiscovery directly. Single
 * edits clear m_bulkUndo, and bulk edits capture it first. At most one color popup exists at a
 * time, and the Escape handler is registered on open and released on close or on the first handled
 * Escape.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Mafi;
using Mafi.Core;
using Mafi.Localization;
using Mafi.Unity;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;
using Button = Mafi.Unity.UiToolkit.Library.Button;
using Color = UnityEngine.Color;
using Label = Mafi.Unity.UiToolkit.Library.Label;
using Scroller = UnityEngine.UIElements.Scroller;
using ScrollView = UnityEngine.UIElements.ScrollView;
using Toggle = Mafi.Unity.UiToolkit.Library.Toggle;

namespace SexyCalendar;

/// <summary>
/// Freestanding settings window for the calendar buttons.
///
/// The window stays open while the player changes order, visibility or colors. While it is open it
/// registers a root Escape handler, so the first Escape closes only this settings window.
/// </summary>
internal sealed class SexyCalendarSettingsWindow : Window, IRootEscapeHandler
{
    /// <summary>
    /// These widths are shared by the header cells, the button-row cells and the bulk footer cells,
    /// so all three columns line up because they read the same constants.
    /// </summary>
    private const float EnabledColumnWidth = 76.0f;
    private const float CollapsedColumnWidth = 90.0f;
    private const float ExpandedColumnWidth = 90.0f;
    private const float ColorColumnWidth = 48.0f;
    /// <summary>
    /// The same width is applied to the vertical scrollbar in ConfigureScroller and to the header's
    /// right padding, which keeps the header aligned with the scrolled rows.
    /// </summary>
    private const float ScrollbarGutterWidth = 9.0f;
    /// <summary>
    /// The width is fixed. Only the height changes, through the vertical resizer and the height
    /// saved in CalendarPreferences.
    /// </summary>
    private const float SettingsWindowWidth = 642.0f;
    private const string MoveUpIconPath = "Assets/Unity/UserInterface/General/UpArrow128.png";
    private const string MoveDownIconPath = "Assets/Unity/UserInterface/General/DownArrow128.png";
    /// <summary>
    /// A selected row is painted SelectedRow in place of its stripe color. Rows alternate EvenRow
    /// and OddRow by the parity of their index.
    /// </summary>
    private static readonly Color SelectedRow = new Color32(78, 112, 73, 255);
    private static readonly Color EvenRow = new Color32(77, 78, 81, 210);
    private static readonly Color OddRow = new Color32(54, 55, 59, 210);
    /// <summary>
    /// Gold marks the options panel title and the footer undo label while an undo is pending.
    /// </summary>
    private static readonly ColorRgba Gold = new ColorRgba(0.95f, 0.78f, 0.15f, 1.0f);

    private readonly IRootEscapeManager m_escapeManager;
    private readonly VerticalWindowResizer m_verticalResizer;
    /// <summary>
    /// Maps each button's Component to its row element. It is cleared and refilled on every
    /// Refresh, so RefreshSelection touches only rows from the latest build. If two snapshots share
    /// a Component, the later row overwrites the earlier one here.
    /// </summary>
    private readonly Dictionary<UiComponent, SelectionRowState> m_rows = new Dictionary<UiComponent, SelectionRowState>();
    /// <summary>
    /// Holds a row element together with the stripe color it returns to when it stops being
    /// selected.
    /// </summary>
    private sealed class SelectionRowState
    {
        internal readonly VisualElement Element;
        internal readonly Color StripeColor;

        internal SelectionRowState(VisualElement element, Color stripeColor)
        {
            Element = element;
            StripeColor = stripeColor;
        }
    }

    /// <summary>
    /// Guards against adding or clearing the root Escape handler twice.
    /// </summary>
    private bool m_escapeRegistered;
    /// <summary>
    /// Holds the frame in which the window last opened. OnEscape ignores Escape up to and including
    /// this frame.
    /// </summary>
    private int m_openFrame;
    /// <summary>
    /// Holds the scroll column of the current build. Refresh reads its offset before rebuilding,
    /// and the scheduled scroll restore compares against it to drop restores for replaced columns.
    /// </summary>
    private ScrollColumn? m_scroller;
    /// <summary>
    /// The move arrows are recreated on each Refresh and kept here so RefreshSelection can update
    /// their enabled state.
    /// </summary>
    private ButtonIconGlow? m_moveUp;
    private ButtonIconGlow? m_moveDown;
    /// <summary>
    /// Holds the state captured before the last bulk change, or null when nothing can be undone.
    /// Any single edit, reset, layout apply or window close clears it.
    /// </summary>
    private CalendarBulkStateSnapshot? m_bulkUndo;
    /// <summary>
    /// Holds the open color popup, which is a child of RootElement rather than Body.
    /// </summary>
    private VisualElement? m_colorPickerPopup;

    /// <summary>
    /// Sizes the window from the saved height, makes it movable with saved position, wires the
    /// resizer and the open and close hooks, and builds the UI once.
    /// </summary>
    internal SexyCalendarSettingsWindow(IRootEscapeManager escapeManager)
        : base(ModTranslation.AsModLoc("Adaptive Calendar Buttons - Settings"), false)
    {
        m_escapeManager = escapeManager;
        WindowSize(SettingsWindowWidth.px(), CalendarPreferences.SettingsWindowHeight.px());
        MakeMovableAndEnablePositionSaving();
        Body.AlignItemsStretch();
        // The resizer applies heights live through ApplyWindowHeight, persists them through
        // SetSettingsWindowHeight, and starts from the saved height.
        m_verticalResizer = new VerticalWindowResizer(
            RootElement,
            ApplyWindowHeight,
            CalendarPreferences.SetSettingsWindowHeight,
            CalendarPreferences.SettingsWindowHeight);
        // On every open, the frame is stamped and the Escape handler is registered, then the
        // preferred height is reapplied.
        OnOpenStart += () =>
        {
            RegisterEscapeHandler();
            m_verticalResizer.ApplyPreferredHeight();
        };
        // On close, the popup is removed, any resize drag is finished, and the undo snapshot is
        // dropped so a stale one cannot be restored after reopening. Escape is released last.
        OnCloseStart += _ =>
        {
            CloseColorPickerPopup();
            m_verticalResizer.FinishInteraction();
            m_bulkUndo = null;
            UnregisterEscapeHandler();
        };
        Refresh();
    }

    /// <summary>
    /// The resizer calls this on height changes. The width always stays SettingsWindowWidth.
    /// </summary>
    private void ApplyWindowHeight(float height)
    {
        WindowSize(SettingsWindowWidth.px(), height.px());
    }

    /// <summary>Rebuild the UI model from CalendarDiscovery while preserving the overall window position.</summary>
    internal void Refresh()
    {
        // The popup lives on RootElement, so Body.Clear would leave it behind pointing at a
        // removed anchor. It is closed first for that reason.
        CloseColorPickerPopup();
        // The offset of the previous scroll column is saved before it is discarded. It is 0 on the
        // first build.
        float scrollOffset = m_scroller?.ScrollOffsetY ?? 0.0f;
        Body.Clear();
        // Row entries are rebuilt below, so the old elements must not stay in the map.
        m_rows.Clear();
        CalendarSnapshot snapshot = CalendarDiscovery.Snapshot();

        var contents = new Column(6.px())
            .AlignSelfStretch()
            .FlexGrow(1.0f)
            .Padding(6.px());
        contents.Add(CreateOptionsPanel(snapshot));

        Panel buttonPanel = CreatePanel().FlexGrow(1.0f);
        buttonPanel.Body.Add(CreateHeader());

        var rows = new Column(2.px()).AlignSelfStretch();
        // Without the calendar root, a waiting label replaces the rows. The header and footer are
        // still built, and the footer is then built from this snapshot's button list.
        if (!snapshot.RootFound)
        {
            rows.Add(new Label("Waiting for the calendar HUD to attach.".AsModLoc()));
        }
        else
        {
            // The index drives the stripe colors: rows 0, 2, 4 get EvenRow and rows 1, 3 get
            // OddRow.
            int rowIndex = 0;
            foreach (CalendarButtonSnapshot button in snapshot.Buttons)
            {
                rows.Add(CreateButtonRow(button, rowIndex++, snapshot.CollapseFeatureEnabled));
            }
        }

        var scroller = new ScrollColumn()
            .AlignSelfStretch()
            .FlexGrow(1.0f);
        scroller.Add(rows);
        m_scroller = scroller;
        // ConfigureScroller must run after the ScrollColumn exists, because it searches the
        // column's element tree for its ScrollView.
        ConfigureScroller(scroller);
        // The persistent bottom controls are outside the scrolling column. List scrolling uses the
        // wheel/track; no overlay scroll buttons are shown.
        buttonPanel.Body.Add(scroller, CreateBulkFooter(snapshot));
        contents.Add(buttonPanel);
        Body.Add(contents);
        // This runs after the new tree is added to Body, so the scheduled second scroll can act
        // once layout exists.
        RestoreScrollOffset(scroller, scrollOffset);
    }

    /// <summary>Repaint the row selection markers without disturbing the player's current scroll position.</summary>
    internal void RefreshSelection()
    {
        // Selection is looked up by Component here, whereas CreateButtonRow uses IsSelected on the
        // snapshot. Each row falls back to its own stripe color.
        foreach (var pair in m_rows)
        {
            pair.Value.Element.style.backgroundColor = CalendarDiscovery.IsSelectedComponent(pair.Key)
                ? SelectedRow
                : pair.Value.StripeColor;
        }
        // The move arrows are enabled only when CalendarDiscovery reports that the selection can
        // move in that direction: -1 is up and 1 is down.
        m_moveUp?.Enabled(CalendarDiscovery.CanMoveSelected(-1));
        m_moveDown?.Enabled(CalendarDiscovery.CanMoveSelected(1));
    }

    /// <summary>
    /// Returns true only when this call closed the window.
    /// </summary>
    public bool OnEscape()
    {
        // Escape arriving in the same frame the window opened is ignored, so the key press that
        // opened the window cannot also close it. The handler stays registered, so a later Escape
        // still closes it.
        if (IsOpen && Time.frameCount <= m_openFrame)
        {
            return false;
        }
        // Otherwise the handler is unregistered; reopening registers it again through OnOpenStart.
        UnregisterEscapeHandler();
        // A handler still registered on a closed window is dropped and reports the key as not
        // handled.
        if (!IsOpen)
        {
            return false;
        }
        Close();
        return true;
    }

    /// <summary>
    /// Builds the top panel. The mode buttons, the icon color row and the direction row appear only
    /// when the snapshot has the collapse feature enabled, so they show up or disappear only after
    /// a rebuild.
    /// </summary>
    private Panel CreateOptionsPanel(CalendarSnapshot snapshot)
    {
        Panel panel = CreatePanel();
        panel.Body.Add(new Label("Revealable Buttons".AsModLoc()).Color(Gold));
        // The toggle passes the new value to CalendarDiscovery and clears any pending bulk undo.
        // This panel does not rebuild itself here.
        Toggle collapseToggle = new Toggle(true).Value(snapshot.CollapseFeatureEnabled);
        collapseToggle.OnValueChanged(delegate (bool value)
        {
            ClearBulkUndo();
            CalendarDiscovery.SetCollapseFeatureEnabled(value);
        });
        AddTooltip(collapseToggle, "Enable two configurable calendar-button views. Choose whether the Adaptive Calendar Buttons control switches views by clicking or temporarily switches while hovering.");
        Row collapseRow = new Row(8.px())
            .AlignSelfStretch()
            .AlignItemsCenter();
        collapseRow.Add(
            collapseToggle,
            new Label("Enable revealable calendar buttons".AsModLoc()).FlexGrow(1.0f));
        // The active mode is drawn as Primary and the other as General. For example, with
        // HoverRevealEnabled true, "On Hover" is Primary and "On Click" is General.
        if (snapshot.CollapseFeatureEnabled)
        {
            ButtonText accordionButton = new ButtonText(
                    snapshot.HoverRevealEnabled ? Button.General : Button.Primary,
                    "On Click".AsModLoc(),
                    () =>
                    {
                        ClearBulkUndo();
                        CalendarDiscovery.SetHoverRevealEnabled(false);
                    })
                .Compact()
                .Width(112.px());
            ButtonText hoverButton = new ButtonText(
                    snapshot.HoverRevealEnabled ? Button.Primary : Button.General,
                    "On Hover".AsModLoc(),
                    () =>
                    {
                        ClearBulkUndo();
                        CalendarDiscovery.SetHoverRevealEnabled(true);
                    })
                .Compact()
                .Width(112.px());
            collapseRow.Add(accordionButton, hoverButton);
            AddTooltip(accordionButton, "Left-click the Adaptive Calendar Buttons control to switch between View 1 and View 2. Right-click opens settings.");
            AddTooltip(hoverButton, "Show the At Rest view normally, switch to the On Hover view while the pointer is over the calendar, then restore At Rest when it leaves.");
        }
        panel.Body.Add(collapseRow);
        if (snapshot.CollapseFeatureEnabled)
        {
            panel.Body.Add(CreateIconColorRow(snapshot));
        }
        if (CalendarExpansionAnchor.CanChooseDirection && snapshot.CollapseFeatureEnabled)
        {
            // Checking either direction persists it; unchecking the active one only rebuilds the
            // toggles so one direction always stays selected.
            bool expandLeft = CalendarPreferences.ExpandLeft;
            Toggle leftToggle = new Toggle(true).Value(expandLeft);
            leftToggle.OnValueChanged(delegate (bool value)
            {
                ClearBulkUndo();
                if (value)
                {
                    CalendarDiscovery.SetExpandLeft(true);
                    return;
                }
                // The unchecked toggle is not persisted. Refresh rebuilds both toggles from the
                // unchanged CalendarPreferences.ExpandLeft, which checks it again.
                Refresh();
            });
            Row leftRow = new Row(7.px()).FlexGrow(1.0f).AlignItemsCenter();
            leftRow.Add(leftToggle, new Label("Expand left".AsModLoc()));
            AddTooltip(leftRow, "Expand the calendar toward the left while keeping its right edge fixed.");
            Toggle rightToggle = new Toggle(true).Value(!expandLeft);
            rightToggle.OnValueChanged(delegate (bool value)
            {
                ClearBulkUndo();
                if (value)
                {
                    CalendarDiscovery.SetExpandLeft(false);
                    return;
                }
                Refresh();
            });
            Row rightRow = new Row(7.px()).FlexGrow(1.0f).AlignItemsCenter();
            // Right-justifying this half places the label and toggle at the panel's right edge,
            // mirroring the left half.
            rightRow.RootElement.style.justifyContent = Justify.FlexEnd;
            rightRow.Add(new Label("Expand right".AsModLoc()), rightToggle);
            AddTooltip(rightRow, "Expand the calendar toward the right while keeping its left edge fixed.");
            Row directionRow = new Row(12.px())
                .AlignSelfStretch()
                .AlignItemsCenter();
            directionRow.Add(leftRow, rightRow);
            panel.Body.Add(directionRow);
        }
        return panel;
    }

    /// <summary>
    /// Builds the row for the revealed icon color: a swatch that opens the popup without an
    /// Original entry, an optional gear icon preview tinted with the same color, and a caption.
    /// </summary>
    private UiComponent CreateIconColorRow(CalendarSnapshot? snapshot)
    {
        Row row = new Row(8.px()).AlignSelfStretch().AlignItemsCenter();
        var swatch = new UiComponent().Width(32.px()).Height(24.px());
        StyleColorSwatch(swatch.RootElement, CalendarPreferences.RevealedIconColor, selected: true);
        swatch.RootElement.RegisterCallback<PointerUpEvent>(evt =>
        {
            // Only the primary pointer button (0) opens the popup.
            if (evt.button != 0) return;
            ShowColorPickerPopup(
                swatch.RootElement,
                "Choose active control color",
                CalendarPreferences.RevealedIconColorHex,
                allowOriginal: false,
                colorHex =>
                {
                    // The picked hex is parsed and saved, the merged dock control is updated, and
                    // the window is rebuilt so the swatch and preview show the new color. Unlike
                    // the per-button colors, this path leaves the bulk undo in place.
                    CalendarPreferences.SetRevealedIconColor(CalendarIconColors.ParseOrDefault(colorHex));
                    CalendarDock.UpdateMergedControl();
                    Refresh();
                });
            // Stopping propagation keeps the pointer-up from reaching handlers on ancestor
            // elements.
            evt.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        AddTooltip(swatch, "Choose the color used by the Adaptive Calendar Buttons icon while revealed.");
        row.Add(swatch);
        // The preview uses the first snapshot flagged IsGear. Null snapshots, null lists and null
        // entries are all tolerated, and if CreateIconPreview returns null, no preview is added.
        CalendarButtonSnapshot? gear = snapshot?.Buttons?.FirstOrDefault(button => button?.IsGear == true);
        UiComponent? preview = CalendarDiscovery.CreateIconPreview(gear);
        if (preview != null)
        {
            // Apply the selected color to the exact icon image that becomes the live button while revealed.
            preview.RootElement.style.unityBackgroundImageTintColor = CalendarPreferences.RevealedIconColor;
            row.Add(preview);
        }
        row.Add(new Label("Icon color on reveal".AsModLoc()));
        return row;
    }

    /// <summary>
    /// Opens a single color popup positioned just below the anchor inside RootElement. The callback
    /// receives a palette hex, or null when Original is chosen, and the popup then closes. An
    /// anchor that is missing or not attached to a panel opens nothing.
    /// </summary>
    private void ShowColorPickerPopup(VisualElement anchor, string titleText, string? selectedHex, bool allowOriginal, Action<string?>? onSelected)
    {
        CloseColorPickerPopup();
        // A detached anchor has no meaningful world bounds, so the popup cannot be placed.
        if (anchor == null || anchor.panel == null) return;
        var popup = new VisualElement();
        m_colorPickerPopup = popup;
        popup.style.position = Position.Absolute;
        Rect anchorBounds = anchor.worldBound;
        Rect rootBounds = RootElement.worldBound;
        const float width = 254.0f;
        float height = allowOriginal ? 205.0f : 165.0f;
        // The left edge is the anchor's x relative to the root, capped so the 254-wide popup fits,
        // and never below 8. For example, with a root width of 642 and an anchor at 500, min(500,
        // 388) gives 388. If the root is narrower than 262, the left edge falls back to 8 and the
        // popup overflows on the right.
        popup.style.left = Math.Max(8.0f, Math.Min(anchorBounds.x - rootBounds.x, rootBounds.width - width));
        // The top is 4 below the anchor's bottom, capped by an estimated height (205 with the
        // Original row, 165 without) and never below 8. For example, with a root height of 400, a
        // desired top of 380 and a height of 165, the top becomes min(380, 235) = 235.
        float desiredTop = anchorBounds.yMax - rootBounds.y + 4.0f;
        popup.style.top = Math.Max(8.0f, Math.Min(desiredTop, rootBounds.height - height));
        popup.style.backgroundColor = new Color(0.10980392f, 0.12941177f, 0.15294118f, 0.98f);
        var border = new Color(0.3529412f, 0.37254903f, 0.4117647f, 1.0f);
        popup.style.borderTopColor = border;
        popup.style.borderBottomColor = border;
        popup.style.borderLeftColor = border;
        popup.style.borderRightColor = border;
        popup.style.borderTopWidth = 1.0f;
        popup.style.borderBottomWidth = 1.0f;
        popup.style.borderLeftWidth = 1.0f;
        popup.style.borderRightWidth = 1.0f;
        popup.style.borderTopLeftRadius = 5.0f;
        popup.style.borderTopRightRadius = 5.0f;
        popup.style.borderBottomLeftRadius = 5.0f;
        popup.style.borderBottomRightRadius = 5.0f;
        popup.style.paddingTop = 10.0f;
        popup.style.paddingBottom = 8.0f;
        popup.style.paddingLeft = 10.0f;
        popup.style.paddingRight = 10.0f;
        var title = new UnityEngine.UIElements.Label(ModTranslation.Get(titleText));
        title.style.color = new Color(0.8627451f, 0.88235295f, 0.9019608f);
        title.style.fontSize = 13.0f;
        title.style.marginBottom = 8.0f;
        popup.Add(title);
        // Palette swatches are laid out six per row.
        const int columns = 6;
        if (allowOriginal)
        {
            var original = new UnityEngine.UIElements.Label(ModTranslation.Get("Original icon color"));
            original.style.height = 28.0f;
            original.style.marginBottom = 6.0f;
            original.style.backgroundColor = new Color(0.2f, 0.22f, 0.25f, 1.0f);
            original.style.color = Color.white;
            // The Original entry gets the emphasized 2px white border when selectedHex is null or
            // whitespace, meaning no tint is chosen.
            original.style.borderTopWidth = original.style.borderBottomWidth = original.style.borderLeftWidth = original.style.borderRightWidth = string.IsNullOrWhiteSpace(selectedHex) ? 2.0f : 1.0f;
            var originalBorder = new StyleColor(string.IsNullOrWhiteSpace(selectedHex) ? Color.white : new Color(0.3f, 0.32f, 0.35f, 1.0f));
            original.style.borderTopColor = originalBorder;
            original.style.borderBottomColor = originalBorder;
            original.style.borderLeftColor = originalBorder;
            original.style.borderRightColor = originalBorder;
            original.RegisterCallback<ClickEvent>(_ =>
            {
                // Null tells the callback to use the icon's original color. Closing afterwards is
                // harmless even if the callback already rebuilt the window, because
                // CloseColorPickerPopup returns early once the field is null.
                onSelected?.Invoke(null);
                CloseColorPickerPopup();
            }, TrickleDown.NoTrickleDown);
            popup.Add(original);
        }
        Color[] palette = CalendarIconColors.Palette;
        // This is ceiling division. For example, 14 colors give (14 + 5) / 6 = 3 rows, and the
        // break below leaves the last row with 2 swatches.
        int swatchRows = (palette.Length + columns - 1) / columns;
        for (int rowIndex = 0; rowIndex < swatchRows; rowIndex++)
        {
            var row = new VisualElement();
            row.style.flexDirection = FlexDirection.Row;
            row.style.marginBottom = 4.0f;
            for (int columnIndex = 0; columnIndex < columns; columnIndex++)
            {
                int paletteIndex = rowIndex * columns + columnIndex;
                if (paletteIndex >= palette.Length)
                {
                    break;
                }
                Color color = palette[paletteIndex];
                VisualElement colorSwatch = new VisualElement();
                // A swatch counts as selected when its hex matches the normalized selected hex,
                // ignoring case. A blank selection marks no swatch.
                bool selected = !string.IsNullOrWhiteSpace(selectedHex)
                    && string.Equals(CalendarIconColors.ToHex(color), CalendarIconColors.NormalizeOptionalHex(selectedHex), StringComparison.OrdinalIgnoreCase);
                StyleColorSwatch(colorSwatch, color, selected);
                colorSwatch.style.width = 34.0f;
                colorSwatch.style.height = 34.0f;
                colorSwatch.style.marginRight = 4.0f;
                colorSwatch.tooltip = CalendarIconColors.ToHex(color);
                // Hovering gives any swatch the selected border. Leaving restores the border from
                // an RGB comparison with the parsed selected color.
                colorSwatch.RegisterCallback<MouseOverEvent>(_ => SetSwatchBorder(colorSwatch, true), TrickleDown.NoTrickleDown);
                colorSwatch.RegisterCallback<MouseOutEvent>(_ => SetSwatchBorder(colorSwatch, !string.IsNullOrWhiteSpace(selectedHex) && CalendarIconColors.SameRgb(color, CalendarIconColors.ParseOrDefault(selectedHex))), TrickleDown.NoTrickleDown);
                colorSwatch.RegisterCallback<ClickEvent>(_ =>
                {
                    // The callback receives the swatch's hex as produced by ToHex.
                    onSelected?.Invoke(CalendarIconColors.ToHex(color));
                    CloseColorPickerPopup();
                }, TrickleDown.NoTrickleDown);
                row.Add(colorSwatch);
            }
            popup.Add(row);
        }
        // A plain label serves as the Close control. Clicking it only removes the popup and
        // selects nothing.
        var closeButton = new UnityEngine.UIElements.Label(ModTranslation.Get("Close"));
        closeButton.style.alignSelf = Align.FlexEnd;
        closeButton.style.color = new Color(0.6666667f, 0.6862745f, 0.7254902f);
        closeButton.style.fontSize = 12.0f;
        closeButton.style.marginTop = 4.0f;
        closeButton.RegisterCallback<ClickEvent>(_ => CloseColorPickerPopup(), TrickleDown.NoTrickleDown);
        popup.Add(closeButton);
        // The popup is added last to RootElement, so it draws above the rest of the window
        // content.
        RootElement.Add(popup);
    }

    /// <summary>
    /// Can be called repeatedly. The Contains check covers a popup that has already left the tree,
    /// and the field is always cleared.
    /// </summary>
    private void CloseColorPickerPopup()
    {
        if (m_colorPickerPopup == null)
        {
            return;
        }
        if (RootElement.Contains(m_colorPickerPopup))
        {
            RootElement.Remove(m_colorPickerPopup);
        }
        m_colorPickerPopup = null;
    }

    /// <summary>
    /// Gives a palette swatch its fill, 4px rounded corners and the selected or plain border.
    /// </summary>
    private static void StyleColorSwatch(VisualElement swatch, Color color, bool selected)
    {
        swatch.style.backgroundColor = color;
        swatch.style.borderTopLeftRadius = swatch.style.borderTopRightRadius = swatch.style.borderBottomLeftRadius = swatch.style.borderBottomRightRadius = 4.0f;
        SetSwatchBorder(swatch, selected);
    }

    /// <summary>
    /// A selected swatch gets a 2px white border. Otherwise it gets a 1px dark border.
    /// </summary>
    private static void SetSwatchBorder(VisualElement swatch, bool selected)
    {
        float width = selected ? 2.0f : 1.0f;
        StyleColor border = new StyleColor(selected ? Color.white : new Color(0.2f, 0.22f, 0.25f, 1.0f));
        swatch.style.borderTopWidth = swatch.style.borderBottomWidth = swatch.style.borderLeftWidth = swatch.style.borderRightWidth = width;
        swatch.style.borderTopColor = border;
        swatch.style.borderBottomColor = border;
        swatch.style.borderLeftColor = border;
        swatch.style.borderRightColor = border;
    }

    /// <summary>
    /// The header order (Enabled, first view, second view, Color, name, move arrows) must match the
    /// cell order in CreateButtonRow and CreateBulkFooter, or the columns stop lining up.
    /// </summary>
    private Row CreateHeader()
    {
        Row row = new Row(5.px())
            .AlignSelfStretch()
            .AlignItemsCenter()
            .PaddingLeftRight(6.px());
        // Reserve the scroll column's vertical scrollbar gutter so the header lines up with the rows.
        row.RootElement.style.paddingRight = ScrollbarGutterWidth + 6.0f;

        Row enabledHeader = CreateHeaderCell(
            "Enabled",
            "Choose which calendar buttons are enabled. Disabled buttons are always hidden. Use the bottom control to enable or disable every configurable calendar button.",
            EnabledColumnWidth);
        // The headings follow CalendarPreferences.HoverRevealEnabled at build time, while the
        // options panel reads the snapshot's copy of the same setting.
        Row collapsedHeader = CreateHeaderCell(
            CalendarPreferences.HoverRevealEnabled ? "At Rest" : "View 1",
            CalendarPreferences.HoverRevealEnabled
                ? "Show this calendar button normally while the pointer is outside the calendar. Use the bottom control to apply this setting to every configurable calendar button."
                : "Show this calendar button in the first click-selected view. Use the bottom control to apply this setting to every configurable calendar button.",
            CollapsedColumnWidth);
        Row expandedHeader = CreateHeaderCell(
            CalendarPreferences.HoverRevealEnabled ? "On Hover" : "View 2",
            CalendarPreferences.HoverRevealEnabled
                ? "Show this calendar button while the pointer is over the calendar. Use the bottom control to apply this setting to every configurable calendar button."
                : "Show this calendar button in the second click-selected view. Use the bottom control to apply this setting to every configurable calendar button.",
            ExpandedColumnWidth);
        Row nameHeader = CreateHeaderCell(
            "Calendar Button",
            "Select a calendar button, then use the arrow buttons to change its position. The fixed bottom row contains controls that apply to all configurable calendar buttons.",
            0).FlexGrow(1.0f);
        Row colorHeader = CreateHeaderCell(
            "Color",
            "Choose an optional tint for each live calendar icon. Original preserves the icon's native or mod-provided color behavior. The bottom swatch applies one choice to every button.",
            ColorColumnWidth);
        // The arrows are kept in fields so RefreshSelection can update them. Down is placed before
        // up.
        m_moveDown = CreateMoveButton(MoveDownIconPath, 1, "Move the selected calendar button down.");
        m_moveUp = CreateMoveButton(MoveUpIconPath, -1, "Move the selected calendar button up.");
        Row actions = new Row(10.px())
            .AlignItemsCenter()
            .FlexShrink(0.0f);
        actions.Add(m_moveDown, m_moveUp);

        row.Add(
            enabledHeader,
            collapsedHeader,
            expandedHeader,
            colorHeader,
            nameHeader,
            actions);
        return row;
    }

    /// <summary>
    /// Builds one list row. Clicking the row selects its button, and the toggles and color swatch
    /// edit that button's settings through CalendarDiscovery.
    /// </summary>
    private UiComponent CreateButtonRow(
        CalendarButtonSnapshot button,
        int rowIndex,
        bool collapseFeatureEnabled)
    {
        // The snapshot is captured so each handler acts on the button this row was built for.
        CalendarButtonSnapshot captured = button;
        var stripeColor = rowIndex % 2 == 0 ? EvenRow : OddRow;
        Row row = new Row(5.px())
            .AlignSelfStretch()
            .AlignItemsCenter()
            .PaddingLeftRight(6.px())
            .PaddingTopBottom(3.px());
        // Sets the initial background. Later selection changes are repainted through the m_rows
        // entry registered below.
        row.RootElement.style.backgroundColor = CalendarDiscovery.IsSelected(button) ? SelectedRow : stripeColor;
        // The row background doubles as the primary selection/movement target. The checkboxes and
        // icon affordances remain independently clickable.
        row.RootElement.RegisterCallback<PointerUpEvent>(
            evt =>
            {
                // A primary-button release anywhere on the row selects it. The color swatch stops
                // propagation, so clicking it does not also select the row.
                if (evt.button == 0)
                {
                    CalendarDiscovery.Select(captured);
                }
            },
            TrickleDown.NoTrickleDown);
        // Registering the row lets RefreshSelection repaint it without a full rebuild.
        m_rows[button.Component] = new SelectionRowState(row.RootElement, stripeColor);
        if (button.IsGear)
        {
            // The gear row has no visibility settings of its own; it only takes part in the ordering.
            row.Add(
                CreateEmptyToggleCell(EnabledColumnWidth),
                CreateEmptyToggleCell(CollapsedColumnWidth),
                CreateEmptyToggleCell(ExpandedColumnWidth));
        }
        else
        {
            row.Add(
                CreateToggleCell(EnabledColumnWidth, !button.Hidden, button.CanHide, value =>
                {
                    ClearBulkUndo();
                    CalendarDiscovery.SetShown(captured, value);
                }),
                CreateToggleCell(CollapsedColumnWidth, button.ShowWhenCollapsed,
                    collapseFeatureEnabled && button.CanCollapse && !button.Hidden, value =>
                    {
                        ClearBulkUndo();
                        CalendarDiscovery.SetShowWhenCollapsed(captured, value);
                    }),
                CreateToggleCell(ExpandedColumnWidth, button.ShowWhenExpanded,
                    collapseFeatureEnabled && button.CanCollapse && !button.Hidden, value =>
                    {
                        ClearBulkUndo();
                        CalendarDiscovery.SetShowWhenExpanded(captured, value);
                    }));
        }
        var iconAndName = new Row(5.px()).AlignItemsCenter().FlexGrow(1.0f).FlexShrink(1.0f);
        UiComponent? icon = CalendarDiscovery.CreateIconPreview(button);
        if (icon != null)
        {
            iconAndName.Add(icon);
        }
        // Long names are kept on one line and clipped with an ellipsis, so the fixed columns keep
        // their width.
        var nameLabel = new Label(button.Name.AsLoc())
            .FlexGrow(1.0f)
            .FlexShrink(1.0f);
        nameLabel.RootElement.style.whiteSpace = WhiteSpace.NoWrap;
        nameLabel.RootElement.style.overflow = Overflow.Hidden;
        nameLabel.RootElement.style.textOverflow = TextOverflow.Ellipsis;
        iconAndName.Add(nameLabel);
        // The sourced tooltip is attached only when the snapshot asks for it.
        if (button.ShowSourcedTooltip)
        {
            iconAndName.Tooltip(button.Tooltip.AsLoc());
        }
        // The color cell comes before the name, matching the header order.
        row.Add(CreateButtonColorCell(button));
        row.Add(iconAndName);
        return row;
    }

    /// <summary>
    /// Builds the per-button color cell. Gear and null entries get an empty cell of the same width
    /// so the columns stay aligned.
    /// </summary>
    private UiComponent CreateButtonColorCell(CalendarButtonSnapshot? button)
    {
        var cell = new UiComponent()
            .Width(ColorColumnWidth.px())
            .FlexShrink(0.0f);
        cell.RootElement.style.alignItems = Align.Center;
        cell.RootElement.style.justifyContent = Justify.Center;
        if (button == null || button.IsGear)
        {
            return cell;
        }
        // The edit is keyed by StableId. The current color shown in the popup is the value
        // captured when this row was built.
        string stableId = button.StableId;
        var swatch = new VisualElement();
        StyleOptionalColorSwatch(swatch, button.IconColorHex);
        swatch.style.width = 28.0f;
        swatch.style.height = 22.0f;
        // This tooltip replaces the one StyleOptionalColorSwatch set: it reads Original when no
        // tint is set and shows the hex otherwise.
        swatch.tooltip = string.IsNullOrWhiteSpace(button.IconColorHex)
            ? ModTranslation.Get("Original icon color")
            : button.IconColorHex;
        swatch.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (evt.button != 0)
            {
                return;
            }
            // The popup includes an Original entry, so the callback can receive null to clear the
            // tint.
            ShowColorPickerPopup(swatch, "Choose button icon color", button.IconColorHex, allowOriginal: true, colorHex =>
            {
                ClearBulkUndo();
                CalendarDiscovery.SetButtonIconColor(stableId, colorHex);
            });
            evt.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        cell.RootElement.Add(swatch);
        return cell;
    }

    /// <summary>
    /// Builds the fixed footer: a separator, a bulk row aligned with the list columns, and a row of
    /// action buttons ending with the resize grip.
    /// </summary>
    private UiComponent CreateBulkFooter(CalendarSnapshot snapshot)
    {
        var wrapper = new Column(7.px())
            .AlignSelfStretch()
            .FlexShrink(0.0f)
            .PaddingTopBottom(5.px());
        UiComponent separator = new UiComponent()
            .AlignSelfStretch()
            .Height(1.px());
        separator.RootElement.style.backgroundColor = new Color(0.41f, 0.41f, 0.43f, 0.86f);
        wrapper.Add(separator);
        // A null button list is treated as empty, which leaves every bulk toggle unchecked and
        // disabled.
        IReadOnlyList<CalendarButtonSnapshot> buttons = snapshot.Buttons ?? Array.Empty<CalendarButtonSnapshot>();
        CalendarButtonSnapshot[] hideable = buttons.Where(button => button?.CanHide == true).ToArray();
        CalendarButtonSnapshot[] collapsible = buttons.Where(button => button?.CanCollapse == true).ToArray();
        Row row = new Row(5.px()).AlignSelfStretch().AlignItemsCenter().PaddingLeftRight(6.px());
        row.RootElement.style.minHeight = 28.0f;
        // The bulk Enabled box is checked only when at least one button can be hidden and all of
        // those are shown. With none, it is unchecked and disabled. Each bulk toggle goes through
        // ApplyBulkChange, so it can be undone.
        row.Add(CreateBulkToggleCell(EnabledColumnWidth, hideable.Length != 0 && hideable.All(button => !button.Hidden), hideable.Length != 0, value => ApplyBulkChange(() => CalendarDiscovery.SetAllShown(value))));
        // The bulk view boxes count every collapsible button, hidden ones included, and also need
        // the collapse feature to be on.
        row.Add(CreateBulkToggleCell(CollapsedColumnWidth, collapsible.Length != 0 && collapsible.All(button => button.ShowWhenCollapsed), snapshot.CollapseFeatureEnabled && collapsible.Length != 0, value => ApplyBulkChange(() => CalendarDiscovery.SetAllShowWhenCollapsed(value))));
        row.Add(CreateBulkToggleCell(ExpandedColumnWidth, collapsible.Length != 0 && collapsible.All(button => button.ShowWhenExpanded), snapshot.CollapseFeatureEnabled && collapsible.Length != 0, value => ApplyBulkChange(() => CalendarDiscovery.SetAllShowWhenExpanded(value))));
        row.Add(CreateBulkColorCell(buttons));
        row.Add(CreateFooterDescription());
        wrapper.Add(row);
        // Refresh only asks CalendarDiscovery to rescan immediately.
        var refreshButton = new ButtonText(Button.General, "Refresh".AsModLoc(), CalendarDiscovery.RefreshNow)
            .Compact()
            .Width(112.px());
        AddTooltip(refreshButton, "Re-scan the live calendar for buttons added, removed, or changed by other mods. This does not reset your saved settings.");
        // The click action is null because the inline confirmation runs the reset. The undo
        // snapshot is dropped first so it cannot restore over the reset.
        var resetDefaults = new ButtonText(Button.General, "Reset to defaults".AsModLoc(), null)
            .Compact()
            .Width(156.px());
        resetDefaults.AttachConfirmationInline(
            "Reset calendar buttons".AsModLoc(),
            () => "Reset every calendar button's order and visibility settings to defaults? Calendar and window positions will not change.".AsModLoc(),
            () =>
            {
                m_bulkUndo = null;
                CalendarDiscovery.ResetButtonsToDefaults();
            });
        AddTooltip(resetDefaults, "Restore the original discovered button order and default visibility. If Speed++ is loaded, its native speed-button defaults are used. Calendar and window positions are never changed.");
        var mixedLayout = new ButtonText(Button.General, "Apply Speed / Mod layout".AsModLoc(), null)
            .Compact()
            .Width(194.px());
        mixedLayout.AttachConfirmationInline(
            "Apply Speed / Mod layout".AsModLoc(),
            () => (snapshot.HoverRevealEnabled
                    ? "Set up At Rest for pause and speed controls, and On Hover for every discovered button? This enables revealable buttons and re-enables all discovered buttons."
                    : "Set up View 1 / At Rest for pause and speed controls, and View 2 / On Hover for every other discovered button? This enables revealable buttons and re-enables all discovered buttons.")
                .AsModLoc(),
            () =>
            {
                // Like reset, applying the layout discards any pending bulk undo.
                m_bulkUndo = null;
                CalendarDiscovery.ApplySpeedAndModLayout();
            });
        AddTooltip(
            mixedLayout,
            snapshot.HoverRevealEnabled
                ? "Place pause and speed controls in At Rest, then reveal every enabled calendar button On Hover. The current expansion direction determines their visual order."
                : "Place pause and speed controls in View 1 / At Rest and every other discovered button in View 2 / On Hover. The current expansion direction determines their visual order.");
        Row resetRow = new Row(5.px())
            .AlignSelfStretch()
            .AlignItemsCenter()
            .PaddingLeftRight(6.px());
        resetRow.RootElement.style.minHeight = 28.0f;
        // This overrides the 6px right padding set just above, so the resize grip at the end of
        // the row reaches the panel edge.
        resetRow.RootElement.style.paddingRight = 0.0f;
        UiComponent spacer = new UiComponent().FlexGrow(1.0f);
        UiComponent resetControls = new Row(0.px()).AlignItemsCenter();
        resetControls.Add(resetDefaults);
        // The grip is a raw VisualElement, so it is added to the row's root element rather than
        // through Add.
        resetControls.RootElement.Add(m_verticalResizer.Grip);
        resetRow.Add(refreshButton, spacer, mixedLayout, resetControls);
        wrapper.Add(resetRow);
        return wrapper;
    }

    /// <summary>
    /// Narrows the vertical scrollbar of the first ScrollView found inside the column. If none is
    /// found, the defaults stay.
    /// </summary>
    private static void ConfigureScroller(ScrollColumn scroller)
    {
        if (scroller?.RootElement == null)
        {
            return;
        }
        ScrollView? scrollView = FindDescendant<ScrollView>(scroller.RootElement);
        if (scrollView == null)
        {
            return;
        }
        // Always show a narrow vertical scrollbar without its arrow buttons.
        scrollView.verticalScrollerVisibility = ScrollerVisibility.AlwaysVisible;
        Scroller verticalScroller = scrollView.verticalScroller;
        // Width, min and max are all pinned, so layout cannot widen the scrollbar beyond the
        // gutter the header reserves.
        verticalScroller.style.width = ScrollbarGutterWidth;
        verticalScroller.style.minWidth = ScrollbarGutterWidth;
        verticalScroller.style.maxWidth = ScrollbarGutterWidth;
        verticalScroller.lowButton.style.display = DisplayStyle.None;
        verticalScroller.highButton.style.display = DisplayStyle.None;
    }

    /// <summary>
    /// Depth-first search that checks the root first and walks the hierarchy children, which
    /// include internal elements. It returns the first match, or null for a null root or when
    /// nothing matches.
    /// </summary>
    private static T? FindDescendant<T>(VisualElement? root) where T : VisualElement
    {
        if (root is T match)
        {
            return match;
        }
        if (root == null)
        {
            return null;
        }
        for (int childIndex = 0; childIndex < root.hierarchy.childCount; childIndex++)
        {
            T? descendant = FindDescendant<T>(root.hierarchy[childIndex]);
            if (descendant != null)
            {
                return descendant;
            }
        }
        return null;
    }

    /// <summary>
    /// Builds the bulk color cell. It collects the distinct normalized colors of non-gear buttons,
    /// and no tint counts as one value of its own.
    /// </summary>
    private UiComponent CreateBulkColorCell(IReadOnlyList<CalendarButtonSnapshot>? buttons)
    {
        var cell = new UiComponent().Width(ColorColumnWidth.px()).FlexShrink(0.0f);
        cell.RootElement.style.alignItems = Align.Center;
        cell.RootElement.style.justifyContent = Justify.Center;
        string[] customizable = (buttons ?? Array.Empty<CalendarButtonSnapshot>())
            .Where(button => button != null && !button.IsGear)
            .Select(button => CalendarIconColors.NormalizeOptionalHex(button.IconColorHex))
            .Distinct(System.StringComparer.OrdinalIgnoreCase)
            .ToArray();
        // Only a single shared value is shown. For example, two untinted buttons and one tinted
        // button give 2 values, so the swatch shows Original and the tooltip says the colors are
        // mixed. With no buttons, there are 0 values and the plain tooltip is used.
        string? displayed = customizable.Length == 1 ? customizable[0] : null;
        var swatch = new VisualElement();
        StyleOptionalColorSwatch(swatch, displayed);
        swatch.style.width = 28.0f;
        swatch.style.height = 22.0f;
        swatch.tooltip = customizable.Length <= 1
            ? ModTranslation.Get("Apply an icon color to every calendar button")
            : ModTranslation.Get("Mixed icon colors — click to apply one color to every calendar button");
        swatch.RegisterCallback<PointerUpEvent>(evt =>
        {
            if (evt.button != 0)
            {
                return;
            }
            // The chosen color, or null for Original, is applied to every button through
            // ApplyBulkChange, so it can be undone.
            ShowColorPickerPopup(swatch, "Apply color to all button icons", displayed, allowOriginal: true, colorHex =>
                ApplyBulkChange(() => CalendarDiscovery.SetAllButtonIconColors(colorHex)));
            evt.StopPropagation();
        }, TrickleDown.NoTrickleDown);
        cell.RootElement.Add(swatch);
        return cell;
    }

    /// <summary>
    /// A null or blank color shows a dark fill with the Original tooltip. Otherwise the parsed
    /// color is shown. In both cases the border is a light 1px line with rounded corners.
    /// </summary>
    private static void StyleOptionalColorSwatch(VisualElement swatch, string? colorHex)
    {
        string? normalized = CalendarIconColors.NormalizeOptionalHex(colorHex);
        if (normalized == null)
        {
            swatch.style.backgroundColor = new Color(0.2f, 0.22f, 0.25f, 1.0f);
            swatch.tooltip = ModTranslation.Get("Original icon color");
        }
        else
        {
            swatch.style.backgroundColor = CalendarIconColors.ParseOrDefault(normalized);
        }
        swatch.style.borderTopLeftRadius = swatch.style.borderTopRightRadius = swatch.style.borderBottomLeftRadius = swatch.style.borderBottomRightRadius = 4.0f;
        var border = new StyleColor(new Color(0.72f, 0.74f, 0.78f, 1.0f));
        swatch.style.borderTopWidth = swatch.style.borderBottomWidth = swatch.style.borderLeftWidth = swatch.style.borderRightWidth = 1.0f;
        swatch.style.borderTopColor = border;
        swatch.style.borderBottomColor = border;
        swatch.style.borderLeftColor = border;
        swatch.style.borderRightColor = border;
    }

    /// <summary>
    /// Builds the footer caption. It turns into a gold undo link only when m_bulkUndo was set at
    /// build time.
    /// </summary>
    private UiComponent CreateFooterDescription()
    {
        var cell = new UiComponent()
            .FlexGrow(1.0f)
            .FlexShrink(1.0f);
        cell.RootElement.style.alignItems = Align.Center;
        cell.RootElement.style.justifyContent = Justify.Center;
        string description = m_bulkUndo == null
            ? ModTranslation.Get("Applies to all calendar buttons")
            : ModTranslation.Get("Undo last bulk change");
        var label = new Label(description.AsLoc());
        label.RootElement.style.whiteSpace = WhiteSpace.NoWrap;
        label.RootElement.style.overflow = Overflow.Hidden;
        label.RootElement.style.textOverflow = TextOverflow.Ellipsis;
        if (m_bulkUndo != null)
        {
            label.Color(Gold);
            cell.RootElement.RegisterCallback<PointerUpEvent>(evt =>
            {
                // The snapshot is checked again on click because single edits clear it without
                // rebuilding the footer.
                if (evt.button != 0 || m_bulkUndo == null)
                {
                    return;
                }
                // The snapshot is taken and cleared before restoring, so one click performs one
                // undo and a second click does nothing.
                CalendarBulkStateSnapshot snapshot = m_bulkUndo;
                m_bulkUndo = null;
                CalendarDiscovery.RestoreBulkState(snapshot);
                evt.StopPropagation();
            }, TrickleDown.NoTrickleDown);
            AddTooltip(cell, "Restore the button settings from before the last bulk change.");
        }
        cell.Add(label);
        return cell;
    }

    /// <summary>
    /// Keeps one level of undo: each bulk change overwrites the previous snapshot. The state is
    /// captured even when change is null.
    /// </summary>
    private void ApplyBulkChange(Action? change)
    {
        // Capture the pre-change state so the footer can undo this bulk change.
        m_bulkUndo = CalendarDiscovery.CaptureBulkState();
        change?.Invoke();
    }

    /// <summary>
    /// Called before every single edit, so an older bulk snapshot cannot undo over later individual
    /// changes.
    /// </summary>
    private void ClearBulkUndo()
    {
        m_bulkUndo = null;
    }

    /// <summary>
    /// A positive width gives a fixed, non-shrinking cell. Zero or less makes it flexible. The
    /// caption and the info glyph share one tooltip on the whole cell.
    /// </summary>
    private static Row CreateHeaderCell(string label, string tooltip, float width)
    {
        Row row = new Row(3.px()).AlignItemsCenter();
        if (width > 0.0f)
        {
            row.Width(width.px()).FlexShrink(0.0f);
        }
        else
        {
            row.FlexGrow(1.0f).FlexShrink(1.0f);
        }
        row.RootElement.style.justifyContent = Justify.Center;
        var caption = new Label(label.AsLoc());
        caption.RootElement.style.color = Color.white;
        caption.RootElement.style.whiteSpace = WhiteSpace.NoWrap;
        row.Add(caption, new Label("ⓘ".AsLoc()));
        AddTooltip(row, tooltip);
        return row;
    }

    /// <summary>
    /// Builds a fixed-width cell with a centered toggle. The handler is attached after the initial
    /// value is set.
    /// </summary>
    private static UiComponent CreateToggleCell(
        float width,
        bool value,
        bool enabled,
        Action<bool> changed)
    {
        var cell = new UiComponent().Width(width.px()).FlexShrink(0.0f);
        cell.RootElement.style.alignItems = Align.Center;
        cell.RootElement.style.justifyContent = Justify.Center;
        var toggle = new Toggle(true).Value(value).Enabled(enabled);
        toggle.OnValueChanged(changed);
        cell.Add(toggle);
        return cell;
    }

    /// <summary>
    /// Bulk cells use the same layout as row cells, so they share column widths.
    /// </summary>
    private static UiComponent CreateBulkToggleCell(float width, bool value, bool enabled, Action<bool> changed)
    {
        return CreateToggleCell(width, value, enabled, changed);
    }

    /// <summary>
    /// Fills a column for rows with no toggles, such as the gear row, so the following cells keep
    /// their positions.
    /// </summary>
    private static UiComponent CreateEmptyToggleCell(float width)
    {
        return new UiComponent().Width(width.px()).FlexShrink(0.0f);
    }

    /// <summary>
    /// The enabled state is taken at build time. RefreshSelection updates it later, and each press
    /// clears the bulk undo before moving.
    /// </summary>
    private ButtonIconGlow CreateMoveButton(string iconPath, int direction, string tooltip)
    {
        var button = new ButtonIconGlow(iconPath, () =>
        {
            ClearBulkUndo();
            CalendarDiscovery.MoveSelected(direction);
        })
            .FlexShrink(0.0f)
            .Enabled(CalendarDiscovery.CanMoveSelected(direction));
        AddTooltip(button, tooltip);
        return button;
    }

    /// <summary>
    /// Every tooltip string is localized through the mod's translations.
    /// </summary>
    private static void AddTooltip(UiComponent component, string tooltip)
    {
        component.Tooltip(tooltip.AsModLoc());
    }

    /// <summary>
    /// An offset of 0 or less needs no restore. A positive one is applied now and again once the
    /// layout pass has run.
    /// </summary>
    private void RestoreScrollOffset(ScrollColumn scroller, float scrollOffset)
    {
        if (scroller == null || scrollOffset <= 0.0f)
        {
            return;
        }
        scroller.ScrollTo(scrollOffset);
        // The list is rebuilt after changes. Reapply the same offset once layout exists so a
        // promptly refreshed list remains anchored while the player is interacting with it.
        scroller.RootElement.schedule.Execute(() =>
        {
            // The scheduled restore is skipped if a later Refresh has already replaced this scroll
            // column.
            if (ReferenceEquals(m_scroller, scroller))
            {
                scroller.ScrollTo(scrollOffset);
            }
        });
    }

    /// <summary>
    /// The open frame is stamped on every open, even when the handler is already registered.
    /// </summary>
    private void RegisterEscapeHandler()
    {
        m_openFrame = Time.frameCount;
        if (!m_escapeRegistered && m_escapeManager != null)
        {
            m_escapeManager.AddRootEscapeHandler(this);
            m_escapeRegistered = true;
        }
    }

    /// <summary>
    /// Clears the handler only if this window added it, then marks it as released.
    /// </summary>
    private void UnregisterEscapeHandler()
    {
        if (m_escapeRegistered && m_escapeManager != null)
        {
            m_escapeManager.ClearRootEscapeHandler(this);
            m_escapeRegistered = false;
        }
    }

    /// <summary>
    /// Shared panel style: stretched across its parent with a 3px gap and inner padding.
    /// </summary>
    private static Panel CreatePanel()
    {
        Panel panel = new Panel(true).AlignSelfStretch();
        panel.Body
            .Gap(3.px())
            .PaddingLeftRight(7.px())
            .PaddingTopBottom(5.px());
        return panel;
    }
}
