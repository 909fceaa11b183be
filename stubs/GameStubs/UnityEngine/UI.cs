/*
 * Stand-in for Unity's events and its UI widgets (Text, InputField, Button, Dropdown). The widgets
 * hold their values and raise their change and click events the way the engine's do; nothing is
 * drawn, and the host reads and sets them in place of the mouse and keyboard.
 */
using System;
using System.Collections.Generic;

namespace UnityEngine.Events
{
    public delegate void UnityAction();

    public delegate void UnityAction<T0>(T0 arg0);

    public class UnityEvent
    {
        private readonly List<UnityAction> m_listeners = new List<UnityAction>();

        public void AddListener(UnityAction call) => m_listeners.Add(call);

        public void Invoke()
        {
            foreach (UnityAction listener in m_listeners.ToArray())
            {
                listener();
            }
        }
    }

    public class UnityEvent<T0>
    {
        private readonly List<UnityAction<T0>> m_listeners = new List<UnityAction<T0>>();

        public void AddListener(UnityAction<T0> call) => m_listeners.Add(call);

        public void Invoke(T0 arg0)
        {
            foreach (UnityAction<T0> listener in m_listeners.ToArray())
            {
                listener(arg0);
            }
        }
    }
}

namespace UnityEngine.UI
{
    using UnityEngine.Events;

    public class Text : MonoBehaviour
    {
        public string text { get; set; } = string.Empty;

        public Font font { get; set; }

        public int fontSize { get; set; }

        public Color color { get; set; }

        public TextAnchor alignment { get; set; }

        public RectTransform rectTransform => GetComponent<RectTransform>();
    }

    public class InputField : MonoBehaviour
    {
        private string m_text = string.Empty;

        public enum ContentType
        {
            Standard
        }

        public class OnChangeEvent : UnityEvent<string>
        {
        }

        public ContentType contentType { get; set; }

        public Text placeholder { get; set; }

        public OnChangeEvent onValueChanged { get; } = new OnChangeEvent();

        /// <summary>
        /// Setting a different text raises onValueChanged, as typing does.
        /// </summary>
        public string text
        {
            get => m_text;
            // Unlike Unity's InputField, this setter applies no character limit or validation
            // before storing the text and raising onValueChanged.
            set
            {
                value ??= string.Empty;
                if (value == m_text)
                {
                    return;
                }
                m_text = value;
                onValueChanged.Invoke(value);
            }
        }
    }

    public class Button : MonoBehaviour
    {
        public class ButtonClickedEvent : UnityEvent
        {
        }

        public bool interactable { get; set; } = true;

        public ButtonClickedEvent onClick { get; } = new ButtonClickedEvent();
    }

    public class Dropdown : MonoBehaviour
    {
        private int m_value;

        public class OptionData
        {
            public OptionData(string text)
            {
                this.text = text;
            }

            public string text { get; set; }
        }

        public class DropdownEvent : UnityEvent<int>
        {
        }

        public List<OptionData> options { get; } = new List<OptionData>();

        public DropdownEvent onValueChanged { get; } = new DropdownEvent();

        /// <summary>
        /// Kept within the options; a different value raises onValueChanged.
        /// </summary>
        public int value
        {
            get => m_value;
            set
            {
                // With no options this stub clamps to 0 and may still compare and raise the event,
                // whereas Unity's Dropdown returns without any change when the option list is
                // empty.
                value = Math.Max(0, Math.Min(value, options.Count - 1));
                if (value == m_value)
                {
                    return;
                }
                m_value = value;
                onValueChanged.Invoke(value);
            }
        }

        public void ClearOptions()
        {
            options.Clear();
            m_value = 0;
        }

        public void AddOptions(List<OptionData> newOptions) => options.AddRange(newOptions);
    }
}
