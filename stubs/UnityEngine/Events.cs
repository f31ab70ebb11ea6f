// Stand-in for Unity's UI Toolkit (UnityEngine.UIElements), written for this project so the mod
// can build and run here without Unity. It is not part of the mod. The event classes the mod
// names; a host creates them with `new` and sends them with VisualElement.SendEvent.
namespace UnityEngine.UIElements
{
    public delegate void EventCallback<in TEventType>(TEventType evt);

    /// <summary>Whether a callback runs on the way down (TrickleDown) or at the target and up.</summary>
    public enum TrickleDown
    {
        NoTrickleDown,
        TrickleDown,
    }

    public abstract class EventBase
    {
        /// <summary>The element the event was sent to; set by SendEvent.</summary>
        public object target { get; internal set; }

        internal bool IsPropagationStopped { get; private set; }

        internal bool IsImmediatePropagationStopped { get; private set; }

        /// <summary>Events that reach their target only, with no trickle-down or bubble-up.</summary>
        internal virtual bool TargetOnly => false;

        /// <summary>The current element's remaining callbacks still run; no further element does.</summary>
        public void StopPropagation()
        {
            IsPropagationStopped = true;
        }

        /// <summary>No further callback runs, not even on the current element.</summary>
        public void StopImmediatePropagation()
        {
            IsPropagationStopped = true;
            IsImmediatePropagationStopped = true;
        }

        internal void BeginDispatch(VisualElement newTarget)
        {
            target = newTarget;
            IsPropagationStopped = false;
            IsImmediatePropagationStopped = false;
        }
    }

    /// <summary>What a host fills in for a pointer or click event.</summary>
    public abstract class PointerEventBase : EventBase
    {
        public int button { get; set; }
        public int pointerId { get; set; }
        public Vector2 position { get; set; }
    }

    public sealed class PointerDownEvent : PointerEventBase
    {
    }

    public sealed class PointerMoveEvent : PointerEventBase
    {
    }

    public sealed class PointerUpEvent : PointerEventBase
    {
    }

    public sealed class ClickEvent : PointerEventBase
    {
    }

    public sealed class PointerEnterEvent : PointerEventBase
    {
        internal override bool TargetOnly => true;
    }

    public sealed class PointerLeaveEvent : PointerEventBase
    {
        internal override bool TargetOnly => true;
    }

    public sealed class MouseOverEvent : EventBase
    {
    }

    public sealed class MouseOutEvent : EventBase
    {
    }

    public sealed class PointerCaptureEvent : EventBase
    {
        internal override bool TargetOnly => true;
    }

    public sealed class PointerCaptureOutEvent : EventBase
    {
        internal override bool TargetOnly => true;
    }

    public sealed class GeometryChangedEvent : EventBase
    {
        internal override bool TargetOnly => true;
    }

    public sealed class AttachToPanelEvent : EventBase
    {
        internal override bool TargetOnly => true;
    }

    public sealed class DetachFromPanelEvent : EventBase
    {
        internal override bool TargetOnly => true;
    }
}
