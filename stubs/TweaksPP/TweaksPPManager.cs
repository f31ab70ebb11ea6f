// Stand-in for the Tweaks++ mod (assembly TweaksPP), written for this project from the mod's use
// of it, so the mod's Tweaks++ support can run here. It is not part of the mod. Tweaks++ lets the
// player drag HUD parts: it moves the calendar into a holder of its own on the screen and drags it
// sideways with the left mouse button.
using System;
using System.Collections.Generic;
using System.Reflection;
using Mafi.Unity.Ui.Hud;
using Mafi.Unity.UiToolkit.Component;
using UnityEngine.UIElements;

namespace TweaksPP
{
    public sealed class TweaksPPManager
    {
        private TweaksPPManager(HudLayout hudLayout)
        {
            HudLayout = hudLayout;
        }

        /// <summary>The running instance; null before Start and after Dispose.</summary>
        public static TweaksPPManager Instance { get; private set; }

        public HudLayout HudLayout { get; }

        /// <summary>
        /// Started with the game's HUD, as the game loads the mod: the HUD's private calendar is
        /// moved into a draggable holder, and the manager becomes Instance.
        /// </summary>
        public static TweaksPPManager Start(HudController hud)
        {
            var calendar = (UiComponent)typeof(HudController)
                .GetField("m_calendarControls", BindingFlags.Instance | BindingFlags.NonPublic)
                .GetValue(hud ?? throw new ArgumentNullException(nameof(hud)));

            Instance?.Dispose();
            var layout = new HudLayout();
            layout.MakeDraggable("calendar", calendar.RootElement);
            Instance = new TweaksPPManager(layout);
            return Instance;
        }

        /// <summary>The mod unloads: every HUD part goes back where it was and Instance is cleared.</summary>
        public void Dispose()
        {
            HudLayout.Restore();
            if (Instance == this)
            {
                Instance = null;
            }
        }
    }

    /// <summary>The draggable HUD parts, each with its manipulator, by name.</summary>
    public sealed class HudLayout
    {
        private readonly Dictionary<string, HudDragManipulator> _manipulators = new Dictionary<string, HudDragManipulator>();

        /// <summary>
        /// Moves the element into an absolutely positioned holder placed where the element was on
        /// the screen (the panel's root), and gives it a manipulator.
        /// </summary>
        internal void MakeDraggable(string key, VisualElement element)
        {
            VisualElement screen = element.panel?.visualTree
                ?? throw new InvalidOperationException("The element is not on a screen.");
            UnityEngine.Rect bounds = element.worldBound;
            var holder = new VisualElement { name = "TweaksPP." + key };
            holder.style.position = Position.Absolute;
            holder.style.left = bounds.x;
            holder.style.top = bounds.y;

            VisualElement originalParent = element.parent;
            int originalIndex = originalParent?.IndexOf(element) ?? -1;
            screen.Add(holder);
            holder.Add(element);
            _manipulators[key] = new HudDragManipulator(element, holder, originalParent, originalIndex);
        }

        internal void Restore()
        {
            foreach (HudDragManipulator manipulator in _manipulators.Values)
            {
                manipulator.Restore();
            }
            _manipulators.Clear();
        }
    }

    /// <summary>
    /// Drags its target sideways: a left PointerDown captures the pointer; once the pointer has
    /// moved more than 3 px the target's style.left follows the pointer's x movement, starting from
    /// the translation it last had; PointerUp (or losing the capture) ends the drag.
    /// </summary>
    public sealed class HudDragManipulator
    {
        private const float DragThreshold = 3f;

        private readonly VisualElement _holder;
        private readonly VisualElement _originalParent;
        private readonly int _originalIndex;
        private float _currentTranslateX;
        private float _dragStartTranslateX;
        private float _pointerStartX;
        private int _pointerId = -1;

        internal HudDragManipulator(VisualElement target, VisualElement holder, VisualElement originalParent, int originalIndex)
        {
            this.target = target;
            _holder = holder;
            _originalParent = originalParent;
            _originalIndex = originalIndex;
            target.style.left = _currentTranslateX;
            target.RegisterCallback<PointerDownEvent>(OnPointerDown);
            target.RegisterCallback<PointerMoveEvent>(OnPointerMove);
            target.RegisterCallback<PointerUpEvent>(OnPointerUp);
            target.RegisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
        }

        public VisualElement target { get; }

        /// <summary>True while the target sits in this manipulator's holder.</summary>
        public bool IsReparented => target.parent == _holder;

        public bool IsDragging { get; private set; }

        private void OnPointerDown(PointerDownEvent evt)
        {
            if (evt.button != 0 || _pointerId >= 0)
            {
                return;
            }
            _pointerId = evt.pointerId;
            _pointerStartX = evt.position.x;
            _dragStartTranslateX = _currentTranslateX;
            target.CapturePointer(evt.pointerId);
        }

        private void OnPointerMove(PointerMoveEvent evt)
        {
            if (_pointerId < 0 || evt.pointerId != _pointerId || !target.HasPointerCapture(_pointerId))
            {
                return;
            }
            float dx = evt.position.x - _pointerStartX;
            if (!IsDragging && Math.Abs(dx) <= DragThreshold)
            {
                return;
            }
            IsDragging = true;
            _currentTranslateX = _dragStartTranslateX + dx;
            target.style.left = _currentTranslateX;
        }

        private void OnPointerUp(PointerUpEvent evt)
        {
            if (_pointerId >= 0 && evt.pointerId == _pointerId)
            {
                // Releasing sends PointerCaptureOutEvent, which ends the drag.
                target.ReleasePointer(_pointerId);
            }
        }

        private void OnPointerCaptureOut(PointerCaptureOutEvent evt)
        {
            _pointerId = -1;
            IsDragging = false;
        }

        internal void Restore()
        {
            target.UnregisterCallback<PointerDownEvent>(OnPointerDown);
            target.UnregisterCallback<PointerMoveEvent>(OnPointerMove);
            target.UnregisterCallback<PointerUpEvent>(OnPointerUp);
            target.UnregisterCallback<PointerCaptureOutEvent>(OnPointerCaptureOut);
            target.style.left = StyleKeyword.Null;
            target.style.right = StyleKeyword.Null;
            if (_originalParent != null)
            {
                _originalParent.Insert(_originalIndex, target);
            }
            _holder.RemoveFromHierarchy();
        }
    }
}
