// Stand-in for UnityEngine.UI.InputField (Unity UI package, not available here): keeps its text; nothing can focus it, so no edit events come by themselves.
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class InputField : Selectable
    {
        public enum ContentType
        {
            Standard,
            Autocorrected,
            IntegerNumber,
            DecimalNumber,
            Alphanumeric,
            Name,
            EmailAddress,
            Password,
            Pin,
            Custom
        }

        [Serializable]
        public class SubmitEvent : UnityEvent<string>
        {
        }

        [Serializable]
        public class OnChangeEvent : UnityEvent<string>
        {
        }

        string value = "";

        public ContentType contentType { get; set; }
        public Text textComponent { get; set; }
        public Graphic placeholder { get; set; }
        public int characterLimit { get; set; }
        public bool isFocused => false;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();
        public OnChangeEvent onValueChanged { get; set; } = new OnChangeEvent();

        public string text
        {
            get => value;
            set
            {
                string v = value ?? "";
                if (characterLimit > 0 && v.Length > characterLimit)
                {
                    v = v.Substring(0, characterLimit);
                }
                if (v == this.value)
                {
                    return;
                }
                SetTextWithoutNotify(v);
                onValueChanged.Invoke(v);
            }
        }

        public void SetTextWithoutNotify(string input)
        {
            value = input ?? "";
            if (textComponent != null)
            {
                textComponent.text = value;
            }
        }
    }
}
