// Stand-in for UnityEngine.UIElements DropdownField and EnumField (Unity UI Toolkit, not available here): the chosen value, its index in the choices, and the text shown; no menu opens.
using System;
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public class DropdownField : BaseField<string>
    {
        public new static readonly string ussClassName = "unity-base-popup-field";
        public static readonly string textUssClassName = ussClassName + "__text";
        private readonly TextElement textElement;
        private List<string> choiceList = new List<string>();

        public DropdownField() : this(null)
        {
        }

        public DropdownField(string label) : base(label, null)
        {
            AddToClassList(ussClassName);
            AddToClassList("unity-popup-field");
            textElement = new TextElement();
            textElement.AddToClassList(textUssClassName);
            visualInput.Add(textElement);
        }

        public DropdownField(List<string> choices, string defaultValue)
            : this(null, choices, defaultValue)
        {
        }

        public DropdownField(string label, List<string> choices, string defaultValue)
            : this(label)
        {
            this.choices = choices;
            SetValueWithoutNotify(defaultValue);
        }

        public DropdownField(List<string> choices, int defaultIndex)
            : this(null, choices, defaultIndex)
        {
        }

        public DropdownField(string label, List<string> choices, int defaultIndex)
            : this(label)
        {
            this.choices = choices;
            index = defaultIndex;
        }

        public string text => textElement.text;

        public List<string> choices
        {
            get { return choiceList; }
            set
            {
                choiceList = value ?? throw new ArgumentNullException(nameof(value));
                SetValueWithoutNotify(rawValue);
            }
        }

        public int index
        {
            get { return rawValue == null ? -1 : choiceList.IndexOf(rawValue); }
            set { this.value = value >= 0 && value < choiceList.Count ? choiceList[value] : null; }
        }

        public override void SetValueWithoutNotify(string newValue)
        {
            base.SetValueWithoutNotify(newValue);
            textElement?.SetValueWithoutNotify(newValue);
        }
    }

    public class EnumField : BaseField<Enum>
    {
        public new static readonly string ussClassName = "unity-enum-field";
        private readonly TextElement textElement;

        public EnumField() : this(null, null)
        {
        }

        public EnumField(Enum defaultValue) : this(null, defaultValue)
        {
        }

        public EnumField(string label, Enum defaultValue = null) : base(label, null)
        {
            AddToClassList(ussClassName);
            textElement = new TextElement();
            visualInput.Add(textElement);
            SetValueWithoutNotify(defaultValue);
        }

        public string text => textElement.text;

        public override void SetValueWithoutNotify(Enum newValue)
        {
            base.SetValueWithoutNotify(newValue);
            textElement?.SetValueWithoutNotify(newValue?.ToString() ?? string.Empty);
        }
    }
}
