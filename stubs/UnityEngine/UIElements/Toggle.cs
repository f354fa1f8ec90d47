// Stand-in for UnityEngine.UIElements BaseBoolField, Toggle and RadioButton (Unity UI Toolkit, not available here): a click or submit flips the value.
namespace UnityEngine.UIElements
{
    public abstract class BaseBoolField : BaseField<bool>
    {
        private Label textLabel;

        protected BaseBoolField(string label) : base(label, null)
        {
            checkmark = new VisualElement();
            visualInput.Add(checkmark);
            var click = new Clickable(OnClick);
            click.target = this;
            RegisterCallback<NavigationSubmitEvent>(e => { OnClick(); e.StopPropagation(); });
        }

        internal VisualElement checkmark { get; }

        public string text
        {
            get { return textLabel?.text; }
            set
            {
                if (textLabel == null)
                {
                    textLabel = new Label();
                    visualInput.Add(textLabel);
                }
                textLabel.text = value;
            }
        }

        protected virtual void ToggleValue()
        {
            value = !value;
        }

        private void OnClick()
        {
            if (enabledInHierarchy)
            {
                ToggleValue();
            }
        }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            EnableInClassList("unity-toggle--checked", newValue);
            checkmark?.EnableInClassList("unity-toggle__checkmark--checked", newValue);
        }
    }

    public class Toggle : BaseBoolField
    {
        public new static readonly string ussClassName = "unity-toggle";
        public new static readonly string labelUssClassName = ussClassName + "__label";
        public new static readonly string inputUssClassName = ussClassName + "__input";
        public static readonly string checkmarkUssClassName = ussClassName + "__checkmark";

        public Toggle() : this(null)
        {
        }

        public Toggle(string label) : base(label)
        {
            AddToClassList(ussClassName);
            labelElement.AddToClassList(labelUssClassName);
            visualInput.AddToClassList(inputUssClassName);
            checkmark.AddToClassList(checkmarkUssClassName);
        }
    }

    public class RadioButton : BaseBoolField
    {
        public new static readonly string ussClassName = "unity-radio-button";

        public RadioButton() : this(null)
        {
        }

        public RadioButton(string label) : base(label)
        {
            AddToClassList(ussClassName);
        }

        protected override void ToggleValue()
        {
            if (!value)
            {
                value = true;
            }
        }

        public override void SetValueWithoutNotify(bool newValue)
        {
            base.SetValueWithoutNotify(newValue);
            if (newValue && hierarchy.parent != null)
            {
                foreach (VisualElement sibling in hierarchy.parent.hierarchy.Children())
                {
                    if (sibling != this && sibling is RadioButton other && other.value)
                    {
                        other.value = false;
                    }
                }
            }
        }
    }
}
