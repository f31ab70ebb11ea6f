// Stand-in for the game's Mafi assemblies, written for this project so the mod can build and run
// here without the game. It is not part of the mod. The UI library: layout containers, labels,
// buttons, toggles, panels, the scroll column and windows.
using System;
using System.Collections.Generic;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit.Library
{
    /// <summary>Lays its children out top to bottom, the gap between them.</summary>
    public class Column : UiComponent
    {
        public Column(Px gap)
        {
            RootElement.style.flexDirection = FlexDirection.Column;
            this.Gap(gap);
        }
    }

    /// <summary>Lays its children out left to right, the gap between them.</summary>
    public class Row : UiComponent
    {
        public Row(Px gap)
        {
            RootElement.style.flexDirection = FlexDirection.Row;
            this.Gap(gap);
        }
    }

    /// <summary>Shows its text in a UIElements Label (its RootElement).</summary>
    public class Label : UiComponent
    {
        public Label(LocStrFormatted text) : base(new UnityEngine.UIElements.Label(text.Value))
        {
        }

        public Label Color(ColorRgba color)
        {
            RootElement.style.color = color.ToUnityColor();
            return this;
        }

        /// <summary>Two pixels larger than now (14 when unset).</summary>
        public Label IncFontSize()
        {
            StyleLength size = RootElement.style.fontSize;
            RootElement.style.fontSize = (size.keyword == StyleKeyword.Undefined ? size.value : 14f) + 2f;
            return this;
        }
    }

    /// <summary>A button's look.</summary>
    public sealed class ButtonStyle
    {
        internal ButtonStyle(UnityEngine.Color fill)
        {
            Fill = fill;
        }

        internal UnityEngine.Color Fill { get; }
    }

    /// <summary>
    /// Base of the buttons: a left-button ClickEvent sent to the RootElement runs the action kept
    /// in m_onClick, unless the button is disabled.
    /// </summary>
    public class Button : UiComponent
    {
        public static readonly ButtonStyle General = new ButtonStyle(new UnityEngine.Color(0.27f, 0.28f, 0.31f, 1f));
        public static readonly ButtonStyle Primary = new ButtonStyle(new UnityEngine.Color(0.18f, 0.42f, 0.65f, 1f));

        private Option<Action> m_onClick;

        private protected Button(VisualElement rootElement, Action onClick) : base(rootElement)
        {
            m_onClick = onClick;
            RootElement.RegisterCallback<ClickEvent>(HandleClick);
        }

        private protected void SetOnClick(Action onClick)
        {
            m_onClick = onClick;
        }

        private void HandleClick(ClickEvent evt)
        {
            if (evt.button == 0 && IsEnabled)
            {
                m_onClick.ValueOrNull?.Invoke();
            }
        }
    }

    /// <summary>A text button; its RootElement is a UIElements Label with the text.</summary>
    public class ButtonText : Button
    {
        private UiComponent m_confirmation;

        public ButtonText(ButtonStyle style, LocStrFormatted text, Action onClick)
            : base(new UnityEngine.UIElements.Label(text.Value), onClick)
        {
            RootElement.style.backgroundColor = style.Fill;
            this.PaddingLeftRight(12.px()).PaddingTopBottom(6.px());
        }

        /// <summary>Less padding.</summary>
        public ButtonText Compact()
        {
            return this.PaddingLeftRight(6.px()).PaddingTopBottom(3.px());
        }

        /// <summary>
        /// A click then shows, beside the button, the title and message with a "Confirm" and a
        /// "Cancel" button; Confirm closes it and runs onConfirm, Cancel (or another click) closes it.
        /// </summary>
        public ButtonText AttachConfirmationInline(LocStrFormatted title, Func<LocStrFormatted> message, Action onConfirm)
        {
            SetOnClick(() => ToggleConfirmation(title, message, onConfirm));
            return this;
        }

        private void ToggleConfirmation(LocStrFormatted title, Func<LocStrFormatted> message, Action onConfirm)
        {
            if (CloseConfirmation())
            {
                return;
            }

            var row = new Row(6.px()).AlignItemsCenter();
            row.Add(
                new Label(title),
                new Label(message()),
                new ButtonText(Primary, "Confirm".AsLoc(), () =>
                {
                    CloseConfirmation();
                    onConfirm?.Invoke();
                }),
                new ButtonText(General, "Cancel".AsLoc(), () => CloseConfirmation()));
            m_confirmation = row;
            if (HasParent)
            {
                UiComponent parent = Parent.Value;
                parent.InsertAt(parent.IndexOfChild(this) + 1, row, true);
            }
            else if (RootElement.parent != null)
            {
                RootElement.parent.Insert(RootElement.parent.IndexOf(RootElement) + 1, row.RootElement);
            }
        }

        private bool CloseConfirmation()
        {
            if (m_confirmation == null)
            {
                return false;
            }
            m_confirmation.RemoveFromHierarchy();
            m_confirmation = null;
            return true;
        }
    }

    /// <summary>A 32 x 32 icon button.</summary>
    public class ButtonIconGlow : Button
    {
        public ButtonIconGlow(string iconPath, Action onClick) : base(new VisualElement(), onClick)
        {
            RootElement.style.width = 32f;
            RootElement.style.height = 32f;
            RootElement.style.alignItems = Align.Center;
            RootElement.style.justifyContent = Justify.Center;
            Add(new Icon(iconPath));
        }
    }

    /// <summary>
    /// An image whose background is a blank placeholder asset named by its path: a vector image
    /// for .svg, a texture otherwise.
    /// </summary>
    public class Icon : UiComponent
    {
        public Icon(string assetPath)
        {
            Background background = assetPath.EndsWith(".svg", StringComparison.OrdinalIgnoreCase)
                ? Background.FromVectorImage(new VectorImage { name = assetPath })
                : Background.FromTexture2D(new Texture2D { name = assetPath });
            RootElement.style.backgroundImage = new StyleBackground(background);
            RootElement.style.width = 24f;
            RootElement.style.height = 24f;
        }
    }

    /// <summary>
    /// A check box showing "✓" when on. A left-button ClickEvent on its RootElement flips it,
    /// unless disabled, and calls each OnValueChanged listener with the new value.
    /// </summary>
    public class Toggle : UiComponent
    {
        private readonly UnityEngine.UIElements.Label m_mark = new UnityEngine.UIElements.Label();
        private readonly List<Action<bool>> m_listeners = new List<Action<bool>>();
        private bool m_value;

        public Toggle(bool initialValue)
        {
            RootElement.style.width = 20f;
            RootElement.style.height = 20f;
            RootElement.style.backgroundColor = new UnityEngine.Color(0.2f, 0.21f, 0.24f, 1f);
            RootElement.Add(m_mark);
            RootElement.RegisterCallback<ClickEvent>(HandleClick);
            Value(initialValue);
        }

        /// <summary>Sets the value without calling the listeners.</summary>
        public Toggle Value(bool value)
        {
            m_value = value;
            m_mark.text = value ? "✓" : string.Empty;
            return this;
        }

        public Toggle OnValueChanged(Action<bool> listener)
        {
            m_listeners.Add(listener);
            return this;
        }

        private void HandleClick(ClickEvent evt)
        {
            if (evt.button != 0 || !IsEnabled)
            {
                return;
            }
            Value(!m_value);
            foreach (Action<bool> listener in m_listeners.ToArray())
            {
                listener(m_value);
            }
        }
    }

    /// <summary>A panel holding a Body column.</summary>
    public class Panel : UiComponent
    {
        public Panel(bool withBackground)
        {
            if (withBackground)
            {
                RootElement.style.backgroundColor = new UnityEngine.Color(0.16f, 0.17f, 0.19f, 0.95f);
            }
            Body = new Column(0.px()).Padding(8.px());
            Add(Body);
        }

        public Column Body { get; }

        public Panel BodyAdd(UiComponent component)
        {
            Body.Add(component);
            return this;
        }

        public Panel BrightText()
        {
            RootElement.style.color = UnityEngine.Color.white;
            return this;
        }

        public Panel ReducedPadding()
        {
            Body.Padding(4.px());
            return this;
        }
    }

    /// <summary>A column whose content sits in a UIElements ScrollView (with its vertical Scroller).</summary>
    public class ScrollColumn : UiComponent
    {
        private readonly ScrollView m_scrollView = new ScrollView();

        public ScrollColumn()
        {
            RootElement.Add(m_scrollView);
            ContentElement = m_scrollView;
        }

        public float ScrollOffsetY { get; private set; }

        /// <summary>Never below 0.</summary>
        public void ScrollTo(float y)
        {
            ScrollOffsetY = Math.Max(0f, y);
        }
    }

    /// <summary>
    /// A window: its RootElement holds a header with the title and the Body column. Open puts it
    /// into the UiRoot's panel (centred the first time), Close takes it out.
    /// </summary>
    public class Window : UiComponent
    {
        public Window(LocStrFormatted title, bool showCloseButton)
        {
            RootElement.style.position = Position.Absolute;
            RootElement.style.backgroundColor = new UnityEngine.Color(0.13f, 0.14f, 0.16f, 0.98f);
            var header = new Row(8.px()).AlignItemsCenter().Padding(6.px());
            header.Add(new Label(title).IncFontSize());
            if (showCloseButton)
            {
                header.Add(new ButtonText(Button.General, "Close".AsLoc(), Close));
            }
            Body = new Column(0.px());
            Add(header, Body);
        }

        public Column Body { get; }

        public bool IsOpen { get; private set; }

        public event Action OnOpenStart;

        public event Action<Window> OnCloseStart;

        public void WindowSize(Px width, Px height)
        {
            RootElement.style.width = width.Value;
            RootElement.style.height = height.Value;
        }

        /// <summary>Nothing to do here: windows are not dragged and positions are not saved.</summary>
        public void MakeMovableAndEnablePositionSaving()
        {
        }

        public void Open(UiRoot uiRoot)
        {
            OnOpenStart?.Invoke();
            uiRoot.RootElement.Add(RootElement);
            if (RootElement.style.left.keyword != StyleKeyword.Undefined)
            {
                Rect screen = uiRoot.RootElement.worldBound;
                RootElement.style.left = Math.Max(0f, (screen.width - RootElement.resolvedStyle.width) / 2f);
                RootElement.style.top = Math.Max(0f, (screen.height - RootElement.resolvedStyle.height) / 2f);
            }
            IsOpen = true;
        }

        public void Close()
        {
            OnCloseStart?.Invoke(this);
            RootElement.RemoveFromHierarchy();
            IsOpen = false;
        }
    }
}
