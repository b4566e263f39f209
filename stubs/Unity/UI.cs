// Stand-in for Unity's UI events, UI components and TextMeshPro (UnityEngine.Events,
// UnityEngine.UI, TMPro): graphics that keep their colour, texts that keep their settings, and
// an input field whose text setter raises onValueChanged. Nothing is drawn.
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> _listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => _listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in _listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    public struct Navigation
    {
        /// <summary>
        /// Unity also has Horizontal, Vertical and Explicit modes.
        /// </summary>
        public enum Mode
        {
            None = 0,
            Automatic = 3
        }

        public Mode mode;
    }

    public class Graphic : Behaviour
    {
        public Color color = Color.white;
        public bool raycastTarget = true;
    }

    public class Image : Graphic
    {
        public Sprite sprite;
    }

    public class Selectable : Behaviour
    {
        public Navigation navigation;
    }
}

namespace TMPro
{
    using UnityEngine;
    using UnityEngine.Events;
    using UnityEngine.UI;

    public enum TextAlignmentOptions
    {
        TopLeft = 257,
        Center = 514
    }

    public sealed class TMP_FontAsset : Object
    {
    }

    public class TMP_Text : Graphic
    {
        public string text = "";
        public TMP_FontAsset font;
        public float fontSize = 36f;
        public TextAlignmentOptions alignment = TextAlignmentOptions.TopLeft;
        public bool richText = true;
    }

    public sealed class TextMeshProUGUI : TMP_Text
    {
    }

    /// <summary>Focus comes only from ActivateInputField, as no pointer or keyboard events exist.</summary>
    public class TMP_InputField : Selectable
    {
        public TMP_Text textComponent;
        public Graphic placeholder;
        private string _text = "";
        private bool _focused;

        public UnityEvent<string> onValueChanged { get; } = new UnityEvent<string>();

        public bool isFocused => _focused;

        public string text
        {
            get { return _text; }
            set
            {
                string next = value ?? "";
                if (next == _text)
                {
                    return;
                }
                _text = next;
                if (textComponent != null)
                {
                    textComponent.text = next;
                }
                onValueChanged.Invoke(next);
            }
        }

        /// <summary>
        /// Focus is taken at once, while TextMeshPro's field takes it on its next update, so
        /// isFocused here is true straight after the call.
        /// </summary>
        public void ActivateInputField() => _focused = true;

        public void DeactivateInputField() => _focused = false;
    }
}
