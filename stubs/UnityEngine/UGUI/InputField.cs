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

        string value = "";

        public ContentType contentType { get; set; }
        public Text textComponent { get; set; }
        public bool isFocused => false;
        public SubmitEvent onEndEdit { get; set; } = new SubmitEvent();

        public string text
        {
            get => value;
            set
            {
                this.value = value ?? "";
                if (textComponent != null)
                {
                    textComponent.text = this.value;
                }
            }
        }
    }
}
