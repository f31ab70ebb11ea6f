// Stand-in for the game's Mafi assemblies, written for this project so the mod can build and run
// here without the game. It is not part of the mod. The UI root and the base component: a
// UiComponent owns a RootElement whose children mirror its component children.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Mafi.Localization;
using Mafi.Unity.UiToolkit.Component;
using Mafi.Unity.UiToolkit.Library;
using UnityEngine;
using UnityEngine.UIElements;

namespace Mafi.Unity.UiToolkit
{
    /// <summary>The screen: a panel whose root element holds the HUD, windows and floating panels.</summary>
    public sealed class UiRoot
    {
        private static readonly ConditionalWeakTable<IPanel, UiRoot> s_byPanel = new ConditionalWeakTable<IPanel, UiRoot>();

        public UiRoot(float screenWidth = 1920f, float screenHeight = 1080f)
        {
            Panel = new RuntimePanel(screenWidth, screenHeight);
            s_byPanel.Add(Panel, this);
        }

        public RuntimePanel Panel { get; }

        public VisualElement RootElement => Panel.visualTree;

        /// <summary>The UiRoot whose panel holds the element, or null.</summary>
        internal static UiRoot Of(VisualElement element)
        {
            IPanel panel = element?.panel;
            return panel != null && s_byPanel.TryGetValue(panel, out UiRoot root) ? root : null;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Component
{
    /// <summary>
    /// A UI component. Add, InsertAt, RemoveFromHierarchy and Clear keep the component children and
    /// their elements (under ContentElement) in step; a child whose element is moved directly within
    /// ContentElement (RootElement.Insert) moves with it.
    /// </summary>
    public class UiComponent
    {
        private readonly List<UiComponent> m_children = new List<UiComponent>();
        private UiComponent m_parent;
        private float m_gap;

        public UiComponent() : this(new VisualElement())
        {
        }

        private protected UiComponent(VisualElement rootElement)
        {
            RootElement = rootElement;
            ContentElement = rootElement;
        }

        public VisualElement RootElement { get; }

        /// <summary>Where the children's elements go: the root, unless a control keeps an inner container.</summary>
        internal VisualElement ContentElement { get; private protected set; }

        /// <summary>False after Enabled(false): the control ignores clicks.</summary>
        internal bool IsEnabled => RootElement.enabledSelf;

        public Option<UiComponent> Parent => m_parent;

        public bool HasParent => m_parent != null;

        public int ChildrenCount => m_children.Count;

        public UiComponent this[int index] => FollowElements()[index];

        /// <summary>A copy, so callers may move children while walking it.</summary>
        public IEnumerable<UiComponent> AllChildren => FollowElements().ToArray();

        public Option<SimpleTooltipPromise> ExistingTooltip { get; internal set; }

        public void Add(params UiComponent[] components)
        {
            foreach (UiComponent component in components)
            {
                InsertAt(m_children.Count, component, true);
            }
        }

        /// <summary>
        /// Inserts the child at the clamped index; a child that has a parent leaves it first. The
        /// element always moves with the component here, whatever updateElement says.
        /// </summary>
        public void InsertAt(int index, UiComponent component, bool updateElement)
        {
            if (component == null || component == this)
            {
                return;
            }

            component.RemoveFromHierarchy();
            FollowElements();
            index = Math.Max(0, Math.Min(index, m_children.Count));
            VisualElement next = index < m_children.Count ? m_children[index].RootElement : null;
            int elementIndex = next != null && next.parent == ContentElement
                ? ContentElement.IndexOf(next)
                : ContentElement.childCount;
            m_children.Insert(index, component);
            component.m_parent = this;
            ContentElement.Insert(elementIndex, component.RootElement);
            ApplyGap();
        }

        public void RemoveFromHierarchy()
        {
            UiComponent parent = m_parent;
            if (parent != null)
            {
                parent.m_children.Remove(this);
                m_parent = null;
                parent.ApplyGap();
            }
            RootElement.RemoveFromHierarchy();
        }

        public void Clear()
        {
            foreach (UiComponent child in m_children)
            {
                child.m_parent = null;
                child.RootElement.RemoveFromHierarchy();
            }
            m_children.Clear();
        }

        internal int IndexOfChild(UiComponent child) => FollowElements().IndexOf(child);

        /// <summary>Puts the children in their elements' order (one whose element left ContentElement goes last).</summary>
        private List<UiComponent> FollowElements()
        {
            UiComponent[] ordered = m_children.OrderBy(child => child.RootElement.parent == ContentElement
                ? ContentElement.IndexOf(child.RootElement) : int.MaxValue).ToArray();
            m_children.Clear();
            m_children.AddRange(ordered);
            return m_children;
        }

        internal void SetGap(float gap)
        {
            m_gap = gap;
            ApplyGap();
        }

        /// <summary>The gap is a margin after every child but the last, along the flex direction.</summary>
        private void ApplyGap()
        {
            if (m_gap <= 0f)
            {
                return;
            }
            bool row = ContentElement.style.flexDirection.keyword == StyleKeyword.Undefined
                && ContentElement.style.flexDirection.value == FlexDirection.Row;
            for (int i = 0; i < m_children.Count; i++)
            {
                float margin = i < m_children.Count - 1 ? m_gap : 0f;
                if (row)
                {
                    m_children[i].RootElement.style.marginRight = margin;
                }
                else
                {
                    m_children[i].RootElement.style.marginBottom = margin;
                }
            }
        }
    }

    /// <summary>A length in pixels.</summary>
    public readonly struct Px
    {
        public Px(float value)
        {
            Value = value;
        }

        public float Value { get; }
    }

    public static class PxExtensions
    {
        public static Px px(this int value) => new Px(value);

        public static Px px(this float value) => new Px(value);
    }

    /// <summary>A fixed tooltip text, kept by the component it was given to.</summary>
    public sealed class SimpleTooltipPromise
    {
        public SimpleTooltipPromise(LocStrFormatted text)
        {
            Text = text;
        }

        public LocStrFormatted Text { get; }
    }

    /// <summary>
    /// Fluent settings: each writes the component's element style (or state) and returns the
    /// receiver. The engine stand-in has no flex-grow, stretch or flex-start values and its layout
    /// neither grows, stretches nor aligns, so FlexGrow, AlignSelfStretch, AlignItemsStretch and
    /// AlignItemsStart have nothing to write.
    /// </summary>
    public static class UiComponentExtensions
    {
        public static T AlignSelfStretch<T>(this T component) where T : UiComponent => component;

        public static T AlignItemsStretch<T>(this T component) where T : UiComponent => component;

        public static T AlignItemsStart<T>(this T component) where T : UiComponent => component;

        public static T FlexGrow<T>(this T component, float grow) where T : UiComponent => component;

        public static T AlignItemsCenter<T>(this T component) where T : UiComponent
        {
            component.RootElement.style.alignItems = Align.Center;
            return component;
        }

        public static T FlexShrink<T>(this T component, float shrink) where T : UiComponent
        {
            component.RootElement.style.flexShrink = shrink;
            return component;
        }

        public static T Width<T>(this T component, Px width) where T : UiComponent
        {
            component.RootElement.style.width = width.Value;
            return component;
        }

        public static T Height<T>(this T component, Px height) where T : UiComponent
        {
            component.RootElement.style.height = height.Value;
            return component;
        }

        public static T Padding<T>(this T component, Px padding) where T : UiComponent
        {
            return component.PaddingLeftRight(padding).PaddingTopBottom(padding);
        }

        public static T PaddingLeftRight<T>(this T component, Px padding) where T : UiComponent
        {
            component.RootElement.style.paddingLeft = padding.Value;
            component.RootElement.style.paddingRight = padding.Value;
            return component;
        }

        public static T PaddingTopBottom<T>(this T component, Px padding) where T : UiComponent
        {
            component.RootElement.style.paddingTop = padding.Value;
            component.RootElement.style.paddingBottom = padding.Value;
            return component;
        }

        public static T Gap<T>(this T component, Px gap) where T : UiComponent
        {
            component.SetGap(gap.Value);
            return component;
        }

        /// <summary>Enabled(false) shows the control disabled (its element's enabledSelf) and makes it ignore clicks.</summary>
        public static T Enabled<T>(this T component, bool enabled) where T : UiComponent
        {
            component.RootElement.SetEnabled(enabled);
            return component;
        }

        /// <summary>Sets ExistingTooltip to a SimpleTooltipPromise with the text.</summary>
        public static T Tooltip<T>(this T component, LocStrFormatted text) where T : UiComponent
        {
            component.ExistingTooltip = new SimpleTooltipPromise(text);
            return component;
        }

        /// <summary>
        /// Calls the action with the UiRoot once the component's element is in that UiRoot's panel;
        /// at once if it already is.
        /// </summary>
        public static T RunWhenAttached<T>(this T component, Action<UiRoot> action) where T : UiComponent
        {
            UiRoot root = UiRoot.Of(component.RootElement);
            if (root != null)
            {
                action(root);
                return component;
            }

            EventCallback<AttachToPanelEvent> onAttach = null;
            onAttach = _ =>
            {
                UiRoot attachedTo = UiRoot.Of(component.RootElement);
                if (attachedTo != null)
                {
                    component.RootElement.UnregisterCallback(onAttach);
                    action(attachedTo);
                }
            };
            component.RootElement.RegisterCallback(onAttach);
            return component;
        }
    }
}

namespace Mafi.Unity.UiToolkit.Library.FloatingPanel
{
    public static class FloatingPanelExtensions
    {
        /// <summary>
        /// While the pointer is over the component (PointerEnterEvent to PointerLeaveEvent), the
        /// panel the builder returns floats in the UiRoot just below it; it closes when the
        /// component leaves its panel too.
        /// </summary>
        public static T Floater<T>(this T component, Func<Option<UiComponent>> builder) where T : UiComponent
        {
            UiComponent shown = null;
            void Hide()
            {
                shown?.RootElement.RemoveFromHierarchy();
                shown = null;
            }

            component.RootElement.RegisterCallback<PointerEnterEvent>(_ =>
            {
                UiRoot root = UiRoot.Of(component.RootElement);
                if (shown != null || root == null)
                {
                    return;
                }
                Option<UiComponent> built = builder();
                if (!built.HasValue)
                {
                    return;
                }
                shown = built.Value;
                Rect bounds = component.RootElement.worldBound;
                shown.RootElement.style.position = Position.Absolute;
                shown.RootElement.style.left = bounds.x;
                shown.RootElement.style.top = bounds.yMax + 4f;
                root.RootElement.Add(shown.RootElement);
            });
            component.RootElement.RegisterCallback<PointerLeaveEvent>(_ => Hide());
            component.RootElement.RegisterCallback<DetachFromPanelEvent>(_ => Hide());
            return component;
        }

        /// <summary>The floating look: a dark, bordered, rounded panel.</summary>
        public static Panel StyleFloater(this Panel panel)
        {
            InlineStyle style = panel.RootElement.style;
            style.backgroundColor = new UnityEngine.Color(0.11f, 0.12f, 0.14f, 0.97f);
            style.borderTopWidth = style.borderBottomWidth = style.borderLeftWidth = style.borderRightWidth = 1f;
            style.borderTopLeftRadius = style.borderTopRightRadius = style.borderBottomLeftRadius = style.borderBottomRightRadius = 4f;
            return panel;
        }
    }
}
