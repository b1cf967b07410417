// Stand-in for UnityEngine.UI's selectables: Selectable (interactable state, explicit
// navigation, the pointer/selection/move event handlers the EventSystem calls), Button (click
// event) and Slider (clamped, optionally whole-number value that reports changes).
using System;
using System.Runtime.CompilerServices;
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    /// <summary>How a selectable finds its neighbours (a class here, as the interop layer shows the value type).</summary>
    public class Navigation : Il2CppSystem.Object
    {
        public enum Mode
        {
            None = 0,
            Horizontal = 1,
            Vertical = 2,
            Automatic = 3,
            Explicit = 4,
        }

        public Navigation()
        {
        }

        public Mode mode { get; set; } = Mode.Automatic;
        public Selectable selectOnUp { get; set; }
        public Selectable selectOnDown { get; set; }

        internal Navigation Copy() => new() { mode = mode, selectOnUp = selectOnUp, selectOnDown = selectOnDown };
    }

    public class Selectable : MonoBehaviour
    {
        private Navigation m_Navigation = new();
        private bool m_Interactable = true;

        /// <summary>A value type in the game: reading it hands out a copy, and writing it stores one.</summary>
        public Navigation navigation
        {
            get => m_Navigation.Copy();
            set => m_Navigation = value.Copy();
        }

        public bool interactable
        {
            get => m_Interactable;
            set => m_Interactable = value;
        }

        public bool IsInteractable() => m_Interactable && isActiveAndEnabled;

        /// <summary>
        /// Unity selects only on a left-button press and only when the navigation mode is not None;
        /// this stub selects on any button whatever the mode.
        /// </summary>
        public virtual void OnPointerDown(PointerEventData eventData)
        {
            if (!IsInteractable()) return;
            eventData.eventSystem?.SetSelectedGameObject(gameObject, eventData);
        }

        /// <summary>
        /// Empty here; in Unity the pointer-up, select and deselect handlers update the pressed or
        /// selected state and its transition visuals.
        /// </summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnPointerUp(PointerEventData eventData)
        {
        }

        public virtual void OnSelect(BaseEventData eventData)
        {
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnDeselect(BaseEventData eventData)
        {
        }

        /// <summary>Up and down follow the explicit navigation to the next selectable.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void OnMove(AxisEventData eventData)
        {
            // Unity also moves left and right and, in Automatic mode, finds neighbours by
            // position; this stub follows only the explicit up and down targets, whatever the
            // mode.
            Selectable next = eventData.moveDir switch
            {
                MoveDirection.Up => m_Navigation?.selectOnUp,
                MoveDirection.Down => m_Navigation?.selectOnDown,
                _ => null,
            };
            if (next != null && next.IsInteractable())
                eventData.eventSystem?.SetSelectedGameObject(next.gameObject, eventData);
        }
    }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent
        {
            public ButtonClickedEvent()
            {
            }
        }

        private ButtonClickedEvent m_OnClick = new();

        public ButtonClickedEvent onClick
        {
            get => m_OnClick;
            set => m_OnClick = value;
        }

        /// <summary>A click on an active, interactable button raises onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData)
        {
            if (!IsInteractable()) return;
            m_OnClick?.Invoke();
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float>
        {
            public SliderEvent()
            {
            }
        }

        private float m_MinValue;
        private float m_MaxValue = 1f;
        private bool m_WholeNumbers;
        private float m_Value;
        private SliderEvent m_OnValueChanged = new();

        public float minValue
        {
            get => m_MinValue;
            set
            {
                if (m_MinValue == value) return;
                m_MinValue = value;
                Set(m_Value, true);
            }
        }

        public float maxValue
        {
            get => m_MaxValue;
            set
            {
                if (m_MaxValue == value) return;
                m_MaxValue = value;
                Set(m_Value, true);
            }
        }

        public bool wholeNumbers
        {
            get => m_WholeNumbers;
            set
            {
                if (m_WholeNumbers == value) return;
                m_WholeNumbers = value;
                Set(m_Value, true);
            }
        }

        public float value
        {
            get => m_WholeNumbers ? MathF.Round(m_Value) : m_Value;
            set => Set(value, true);
        }

        public SliderEvent onValueChanged
        {
            get => m_OnValueChanged;
            set => m_OnValueChanged = value;
        }

        public void SetValueWithoutNotify(float input) => Set(input, false);

        /// <summary>Left and right step the value (a tenth of the range, or 1 for whole numbers).</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public override void OnMove(AxisEventData eventData)
        {
            if (!IsInteractable() || (eventData.moveDir != MoveDirection.Left && eventData.moveDir != MoveDirection.Right))
            {
                base.OnMove(eventData);
                return;
            }
            float step = m_WholeNumbers ? 1f : (m_MaxValue - m_MinValue) * 0.1f;
            Set(value + (eventData.moveDir == MoveDirection.Right ? step : -step), true);
        }

        private void Set(float input, bool sendCallback)
        {
            float low = Math.Min(m_MinValue, m_MaxValue), high = Math.Max(m_MinValue, m_MaxValue);
            float next = Math.Clamp(input, low, high);
            if (m_WholeNumbers) next = MathF.Round(next);
            if (m_Value == next) return;
            m_Value = next;
            if (sendCallback) m_OnValueChanged?.Invoke(next);
        }
    }
}
