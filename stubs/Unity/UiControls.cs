// Stand-in for UnityEngine.UI (engine UI): Selectable, Button, Slider, Scrollbar, ScrollRect, ColorBlock, Navigation.
#nullable disable
using UnityEngine.Events;
using UnityEngine.EventSystems;

namespace UnityEngine.UI
{
    public struct ColorBlock
    {
        public Color highlightedColor, selectedColor;
        public static ColorBlock defaultColorBlock => new() { highlightedColor = new Color(.96f, .96f, .96f, 1), selectedColor = new Color(.96f, .96f, .96f, 1) };
    }

    public struct Navigation
    {
        public enum Mode { None, Horizontal, Vertical, Automatic, Explicit }
        public Mode mode { get; set; }
    }

    public class Selectable : UIBehaviour
    {
        public enum Transition { None, ColorTint, SpriteSwap, Animation }
        public bool interactable { get; set; } = true;
        public Graphic targetGraphic { get; set; }
        public ColorBlock colors { get; set; } = ColorBlock.defaultColorBlock;
        public Navigation navigation { get; set; } = new() { mode = Navigation.Mode.Automatic };
        public Transition transition { get; set; } = Transition.ColorTint;
        /// <summary>Interactable, active, and no parent CanvasGroup turns interaction off.</summary>
        public bool IsInteractable() => interactable && isActiveAndEnabled && !System.Array.Exists(GetComponentsInParent<CanvasGroup>(), g => !g.interactable);
    }

    public class Button : Selectable, IPointerClickHandler, ISubmitHandler
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick { get; set; } = new();
        /// <summary>The engine's click delivery: an interactable button invokes onClick.</summary>
        public virtual void OnPointerClick(PointerEventData eventData) { if (IsInteractable()) onClick.Invoke(); }
        /// <summary>Submit (Enter) on the selected button presses it like a click.</summary>
        public virtual void OnSubmit(BaseEventData eventData) { if (IsInteractable()) onClick.Invoke(); }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        float current;
        public RectTransform fillRect { get; set; }
        public RectTransform handleRect { get; set; }
        public bool wholeNumbers { get; set; }
        public float minValue { get; set; }
        public float maxValue { get; set; } = 1;
        public SliderEvent onValueChanged { get; set; } = new();
        /// <summary>Clamped to min..max (rounded with wholeNumbers); a change raises onValueChanged.</summary>
        public float value
        {
            get => current;
            set
            {
                float v = Mathf.Clamp(value, minValue, maxValue); if (wholeNumbers) v = Mathf.Round(v);
                if (v == current) return;
                current = v; onValueChanged.Invoke(v);
            }
        }
    }

    public class Scrollbar : Selectable
    {
        public enum Direction { LeftToRight, RightToLeft, BottomToTop, TopToBottom }
        public RectTransform handleRect { get; set; }
        public Direction direction { get; set; }
        /// <summary>
        /// A plain stored float: setting it neither moves the handle nor raises an event. Unity
        /// does both.
        /// </summary>
        public float value { get; set; }
    }

    public class ScrollRect : UIBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform content { get; set; }
        public RectTransform viewport { get; set; }
        public bool horizontal { get; set; } = true;
        public bool vertical { get; set; } = true;
        public MovementType movementType { get; set; } = MovementType.Elastic;
        public bool inertia { get; set; } = true;
        public float scrollSensitivity { get; set; } = 1;
        public Scrollbar verticalScrollbar { get; set; }
        float Hidden => content == null ? 0 : content.rect.height - (viewport != null ? viewport.rect.height : 0);
        /// <summary>1 = content top at the viewport top, 0 = content bottom at the viewport bottom; moves the content and the scrollbar.</summary>
        public float verticalNormalizedPosition
        {
            get => Hidden <= 0 ? 1 : 1 - Mathf.Clamp01(content.anchoredPosition.y / Hidden);
            set
            {
                if (Hidden > 0) content.anchoredPosition = new Vector2(content.anchoredPosition.x, (1 - Mathf.Clamp01(value)) * Hidden);
                if (verticalScrollbar != null) verticalScrollbar.value = verticalNormalizedPosition;
            }
        }
    }
}
