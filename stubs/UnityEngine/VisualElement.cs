// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), written for this project so the mod
// can build and run here without Unity. It is not part of the mod. The element: its tree, panel
// attach/detach, a plain layout, event dispatch, pointer capture and its scheduler.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public enum PickingMode { Position, Ignore }

    public class VisualElement
    {
        /// <summary>Which element holds each captured pointer id.</summary>
        private static readonly Dictionary<int, VisualElement> s_pointerCaptures = new Dictionary<int, VisualElement>();

        private readonly List<VisualElement> m_children = new List<VisualElement>();
        private readonly List<Registration> m_callbacks = new List<Registration>();
        private VisualElement m_parent;

        public VisualElement()
        {
            style = new InlineStyle();
            resolvedStyle = new ResolvedStyle(this);
            schedule = new VisualElementScheduler(this);
        }

        public string name { get; set; }
        public string tooltip { get; set; }
        public PickingMode pickingMode { get; set; }
        public InlineStyle style { get; }
        public ResolvedStyle resolvedStyle { get; }
        public VisualElementScheduler schedule { get; }

        /// <summary>False after SetEnabled(false): the element shows as disabled.</summary>
        public bool enabledSelf { get; private set; } = true;

        public void SetEnabled(bool value) => enabledSelf = value;

        /// <summary>Set only on a panel's visualTree root.</summary>
        internal RuntimePanel OwnerPanel { get; set; }

        // ---- Tree ----

        public VisualElement parent => m_parent;

        /// <summary>The panel whose visualTree is this element's root, or null.</summary>
        public IPanel panel
        {
            get
            {
                VisualElement root = this;
                while (root.m_parent != null)
                {
                    root = root.m_parent;
                }
                return root.OwnerPanel;
            }
        }

        public int childCount => m_children.Count;

        public VisualElement this[int index] => m_children[index];

        /// <summary>The same children; this stand-in has no separate content container.</summary>
        public Hierarchy hierarchy => new Hierarchy(this);

        public readonly struct Hierarchy
        {
            private readonly VisualElement m_owner;

            internal Hierarchy(VisualElement owner)
            {
                m_owner = owner;
            }

            public int childCount => m_owner.childCount;

            public VisualElement this[int index] => m_owner[index];
        }

        public void Add(VisualElement child)
        {
            Insert(m_children.Count, child);
        }

        /// <summary>An element that already has a parent leaves it first (with its detach events).</summary>
        public void Insert(int index, VisualElement child)
        {
            if (child == null)
            {
                throw new ArgumentNullException(nameof(child));
            }
            if (child.Contains(this))
            {
                throw new ArgumentException("An element cannot be added under itself or its own descendant.");
            }

            child.RemoveFromHierarchy();
            index = Math.Max(0, Math.Min(index, m_children.Count));
            m_children.Insert(index, child);
            child.m_parent = this;
            if (panel != null)
            {
                child.SendToSubtree<AttachToPanelEvent>();
            }
        }

        public void Remove(VisualElement child)
        {
            if (child == null || child.m_parent != this)
            {
                throw new ArgumentException("The element is not a child of this element.");
            }

            // Detach callbacks still see the panel, as in Unity.
            if (panel != null)
            {
                child.SendToSubtree<DetachFromPanelEvent>();
            }
            m_children.Remove(child);
            child.m_parent = null;
        }

        public void RemoveFromHierarchy()
        {
            m_parent?.Remove(this);
        }

        /// <summary>True for the element itself or any of its descendants.</summary>
        public bool Contains(VisualElement child)
        {
            for (VisualElement current = child; current != null; current = current.m_parent)
            {
                if (current == this)
                {
                    return true;
                }
            }
            return false;
        }

        public int IndexOf(VisualElement element)
        {
            return m_children.IndexOf(element);
        }

        /// <summary>Nothing in this stand-in adds style classes, so every element has none.</summary>
        public IEnumerable<string> GetClasses()
        {
            return Array.Empty<string>();
        }

        private void SendToSubtree<T>() where T : EventBase, new()
        {
            SendEvent(new T());
            foreach (VisualElement child in m_children.ToArray())
            {
                // A callback may have moved the child away meanwhile; it then had its own events.
                if (child.m_parent == this)
                {
                    child.SendToSubtree<T>();
                }
            }
        }

        // ---- Layout (computed on every read; no renderer) ----

        public Rect worldBound
        {
            get
            {
                Vector2 position = LayoutPosition();
                Vector2 size = LayoutSize();
                return new Rect(position.x, position.y, size.x, size.y);
            }
        }

        /// <summary>A world point relative to this element's top-left corner.</summary>
        public Vector2 WorldToLocal(Vector2 p)
        {
            Vector2 position = LayoutPosition();
            return new Vector2(p.x - position.x, p.y - position.y);
        }

        /// <summary>
        /// A panel root spans the panel; display None is 0 x 0; otherwise the inline width/height,
        /// else a label's text (8 px a character, 16 px high), else the displayed in-flow children:
        /// summed along the flex direction, the largest across it.
        /// </summary>
        internal Vector2 LayoutSize()
        {
            if (OwnerPanel != null)
            {
                return new Vector2(OwnerPanel.width, OwnerPanel.height);
            }
            if (resolvedStyle.display == DisplayStyle.None)
            {
                return Vector2.zero;
            }

            Vector2 content = ContentSize();
            float width = style.width.keyword == StyleKeyword.Undefined ? style.width.value : content.x;
            float height = style.height.keyword == StyleKeyword.Undefined ? style.height.value : content.y;
            return new Vector2(width, height);
        }

        private Vector2 ContentSize()
        {
            if (this is TextElement textElement)
            {
                return new Vector2(8f * (textElement.text ?? string.Empty).Length, 16f);
            }

            bool row = IsRow;
            float along = 0f;
            float across = 0f;
            foreach (VisualElement child in m_children)
            {
                if (!child.TakesRoom)
                {
                    continue;
                }
                Vector2 size = child.LayoutSize();
                along += row ? size.x : size.y;
                across = Math.Max(across, row ? size.y : size.x);
            }
            return row ? new Vector2(along, across) : new Vector2(across, along);
        }

        /// <summary>
        /// Top-left corner in world space. A root sits at 0,0. An absolute element sits at its
        /// parent's corner; an in-flow one after the room-taking siblings before it along the
        /// parent's direction. Either is then moved by its numeric left and top.
        /// </summary>
        internal Vector2 LayoutPosition()
        {
            if (m_parent == null)
            {
                return Vector2.zero;
            }

            Vector2 origin = m_parent.LayoutPosition();
            float x = origin.x + Numeric(style.left);
            float y = origin.y + Numeric(style.top);
            if (!IsAbsolute)
            {
                bool row = m_parent.IsRow;
                foreach (VisualElement sibling in m_parent.m_children)
                {
                    if (sibling == this)
                    {
                        break;
                    }
                    if (!sibling.TakesRoom)
                    {
                        continue;
                    }
                    Vector2 size = sibling.LayoutSize();
                    if (row)
                    {
                        x += size.x;
                    }
                    else
                    {
                        y += size.y;
                    }
                }
            }
            return new Vector2(x, y);
        }

        private bool IsRow => style.flexDirection.keyword == StyleKeyword.Undefined
            && style.flexDirection.value == FlexDirection.Row;

        private bool IsAbsolute => style.position.keyword == StyleKeyword.Undefined
            && style.position.value == Position.Absolute;

        private bool TakesRoom => !IsAbsolute && resolvedStyle.display != DisplayStyle.None;

        private static float Numeric(StyleLength length)
        {
            return length.keyword == StyleKeyword.Undefined ? length.value : 0f;
        }

        // ---- Events ----

        private sealed class Registration
        {
            internal Type EventType;
            internal Delegate Callback;
            internal TrickleDown Phase;
            internal Action<EventBase> Invoke;
        }

        /// <summary>The same callback registered twice for the same phase is kept once.</summary>
        public void RegisterCallback<TEventType>(EventCallback<TEventType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            if (callback == null || Find(typeof(TEventType), callback, useTrickleDown) != null)
            {
                return;
            }
            m_callbacks.Add(new Registration
            {
                EventType = typeof(TEventType),
                Callback = callback,
                Phase = useTrickleDown,
                Invoke = evt => callback((TEventType)evt),
            });
        }

        public void UnregisterCallback<TEventType>(EventCallback<TEventType> callback,
            TrickleDown useTrickleDown = TrickleDown.NoTrickleDown) where TEventType : EventBase
        {
            Registration registration = Find(typeof(TEventType), callback, useTrickleDown);
            if (registration != null)
            {
                m_callbacks.Remove(registration);
            }
        }

        private Registration Find(Type eventType, Delegate callback, TrickleDown phase)
        {
            return m_callbacks.Find(r => r.EventType == eventType && r.Phase == phase && Equals(r.Callback, callback));
        }

        /// <summary>
        /// Sets the event's target to this element, then runs the TrickleDown callbacks from the
        /// root down to the parent, this element's own callbacks, and the NoTrickleDown callbacks
        /// from the parent up to the root. Target-only events (enter/leave, capture, geometry,
        /// panel) skip the ancestors.
        /// </summary>
        public void SendEvent(EventBase evt)
        {
            evt.BeginDispatch(this);

            var ancestors = new List<VisualElement>();
            if (!evt.TargetOnly)
            {
                for (VisualElement current = m_parent; current != null; current = current.m_parent)
                {
                    ancestors.Add(current);
                }
            }

            for (int i = ancestors.Count - 1; i >= 0; i--)
            {
                if (!ancestors[i].Invoke(evt, TrickleDown.TrickleDown))
                {
                    return;
                }
            }
            if (!Invoke(evt, null))
            {
                return;
            }
            foreach (VisualElement ancestor in ancestors)
            {
                if (!ancestor.Invoke(evt, TrickleDown.NoTrickleDown))
                {
                    return;
                }
            }
        }

        /// <summary>Runs this element's callbacks for the event (all phases when phase is null); false once propagation stopped.</summary>
        private bool Invoke(EventBase evt, TrickleDown? phase)
        {
            foreach (Registration registration in m_callbacks.ToArray())
            {
                // A callback unregistered by an earlier one in this loop no longer runs.
                if (registration.EventType != evt.GetType() || (phase != null && registration.Phase != phase)
                    || !m_callbacks.Contains(registration))
                {
                    continue;
                }
                registration.Invoke(evt);
                if (evt.IsImmediatePropagationStopped)
                {
                    return false;
                }
            }
            return !evt.IsPropagationStopped;
        }

        // ---- Pointer capture ----

        /// <summary>The previous holder of the pointer gets PointerCaptureOutEvent, this element PointerCaptureEvent.</summary>
        public void CapturePointer(int pointerId)
        {
            s_pointerCaptures.TryGetValue(pointerId, out VisualElement previous);
            if (previous == this)
            {
                return;
            }
            s_pointerCaptures[pointerId] = this;
            previous?.SendEvent(new PointerCaptureOutEvent());
            SendEvent(new PointerCaptureEvent());
        }

        /// <summary>Only the holder can release; it then gets PointerCaptureOutEvent.</summary>
        public void ReleasePointer(int pointerId)
        {
            if (!HasPointerCapture(pointerId))
            {
                return;
            }
            s_pointerCaptures.Remove(pointerId);
            SendEvent(new PointerCaptureOutEvent());
        }

        public bool HasPointerCapture(int pointerId)
        {
            return s_pointerCaptures.TryGetValue(pointerId, out VisualElement holder) && holder == this;
        }

        internal static void ClearPointerCaptures()
        {
            s_pointerCaptures.Clear();
        }
    }
}
