// Stand-in for Unity's UI (UnityEngine.UI), its events (UnityEngine.Events) and TextMeshPro (TMPro):
// the widgets keep their values and fire their events; nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> listeners = new List<UnityAction>();
        public void AddListener(UnityAction call) => listeners.Add(call);
        public void Invoke() { foreach (UnityAction call in listeners.ToArray()) call(); }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> listeners = new List<UnityAction<T0>>();
        public void AddListener(UnityAction<T0> call) => listeners.Add(call);
        public void Invoke(T0 arg0) { foreach (UnityAction<T0> call in listeners.ToArray()) call(arg0); }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Graphic : MonoBehaviour { public Color color = Color.white; public bool raycastTarget = true; }
    public class Image : Graphic { }
    public class Text : Graphic { public string text = ""; public Font font; public int fontSize = 14; public bool supportRichText = true; }
    public class RectMask2D : MonoBehaviour { }

    public class Selectable : MonoBehaviour { public bool interactable = true; public Graphic targetGraphic; }

    public class Button : Selectable
    {
        public class ButtonClickedEvent : UnityEvent { }
        public ButtonClickedEvent onClick = new ButtonClickedEvent();
    }

    /// <summary>The player's typing sets text; pressing Enter fires onEndEdit with it.</summary>
    public class InputField : Selectable
    {
        public class SubmitEvent : UnityEvent<string> { }
        public SubmitEvent onEndEdit = new SubmitEvent();
        public Text textComponent;
        public int characterLimit;
        private string value = "";
        public string text { get => value; set => SetTextWithoutNotify(value); }
        public void SetTextWithoutNotify(string input)
        {
            value = characterLimit > 0 && input.Length > characterLimit ? input.Substring(0, characterLimit) : input;
            if (textComponent != null) textComponent.text = value;
        }
    }

    public class Slider : Selectable
    {
        public class SliderEvent : UnityEvent<float> { }
        public SliderEvent onValueChanged = new SliderEvent();
        public RectTransform fillRect, handleRect;
        /// <summary>
        /// Changing minValue or maxValue leaves the current value as it is until it is next set.
        /// Unity's Slider clamps the value again whenever either bound changes.
        /// </summary>
        public float minValue, maxValue = 1;
        public bool wholeNumbers;
        private float current;
        /// <summary>Clamped to the range, whole when asked; a change fires onValueChanged.</summary>
        public float value { get => current; set => Set(value, true); }
        public void SetValueWithoutNotify(float input) => Set(input, false);
        private void Set(float input, bool notify)
        {
            input = Mathf.Clamp(input, minValue, maxValue); if (wholeNumbers) input = Mathf.Round(input);
            if (input == current) return;
            current = input; if (notify) onValueChanged.Invoke(current);
        }
    }

    public class ScrollRect : MonoBehaviour
    {
        public enum MovementType { Unrestricted, Elastic, Clamped }
        public RectTransform viewport, content;
        public bool horizontal = true;
        public MovementType movementType = MovementType.Elastic;
        public float scrollSensitivity = 1;
    }
}

namespace TMPro
{
    using UnityEngine;

    public enum TextAlignmentOptions { TopLeft, Top, Center }
    public enum TextOverflowModes { Overflow, Ellipsis, Truncate }
    public sealed class TMP_FontAsset : Object { public Material material; }

    public class TMP_Text : UnityEngine.UI.Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public Material fontSharedMaterial;
        public float fontSize = 36;
        public bool enableAutoSizing;
        public TextAlignmentOptions alignment;
        public TextOverflowModes overflowMode;
        public Vector4 margin;
    }

    public class TextMeshProUGUI : TMP_Text { }
}
