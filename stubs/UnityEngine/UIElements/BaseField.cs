// Stand-in for UnityEngine.UIElements.BaseField<T> (Unity UI Toolkit, not available here): a label, an input element and a value that sends ChangeEvent<T> when it changes.
using System.Collections.Generic;

namespace UnityEngine.UIElements
{
    public abstract class BaseField<TValueType> : VisualElement, INotifyValueChanged<TValueType>
    {
        public static readonly string ussClassName = "unity-base-field";
        public static readonly string labelUssClassName = ussClassName + "__label";
        public static readonly string inputUssClassName = ussClassName + "__input";
        public static readonly string noLabelVariantUssClassName = ussClassName + "--no-label";
        private TValueType fieldValue;

        protected BaseField(string label, VisualElement visualInput)
        {
            AddToClassList(ussClassName);
            focusable = true;
            labelElement = new Label { focusable = true };
            labelElement.AddToClassList(labelUssClassName);
            this.visualInput = visualInput ?? new VisualElement();
            this.visualInput.AddToClassList(inputUssClassName);
            hierarchy.Add(this.visualInput);
            this.label = label;
        }

        public Label labelElement { get; }
        protected VisualElement visualInput { get; }
        internal VisualElement inputElement => visualInput;

        public string label
        {
            get { return labelElement.text; }
            set
            {
                labelElement.text = value;
                if (string.IsNullOrEmpty(value))
                {
                    AddToClassList(noLabelVariantUssClassName);
                    labelElement.RemoveFromHierarchy();
                }
                else if (labelElement.hierarchy.parent != this)
                {
                    RemoveFromClassList(noLabelVariantUssClassName);
                    hierarchy.Insert(0, labelElement);
                }
            }
        }

        public virtual TValueType value
        {
            get { return fieldValue; }
            set
            {
                // Unity sends the ChangeEvent only when the field is in a panel, but this stub
                // calls ValueChange.Send whether or not it is, and it skips the call when
                // SetValueWithoutNotify leaves the value equal to the previous one.
                if (!EqualityComparer<TValueType>.Default.Equals(fieldValue, value))
                {
                    TValueType previous = fieldValue;
                    SetValueWithoutNotify(value);
                    if (!EqualityComparer<TValueType>.Default.Equals(previous, fieldValue))
                    {
                        ValueChange.Send(this, previous, fieldValue);
                    }
                }
            }
        }

        protected TValueType rawValue
        {
            get { return fieldValue; }
            set { fieldValue = value; }
        }

        public virtual void SetValueWithoutNotify(TValueType newValue)
        {
            fieldValue = newValue;
            MarkDirtyRepaint();
        }
    }
}
