// Stand-in for UnityEngine.UIElements.Foldout (Unity UI Toolkit, not available here): a toggle header and a content container shown only while open.
namespace UnityEngine.UIElements
{
    public class Foldout : VisualElement, INotifyValueChanged<bool>
    {
        public static readonly string ussClassName = "unity-foldout";
        public static readonly string toggleUssClassName = ussClassName + "__toggle";
        public static readonly string contentUssClassName = ussClassName + "__content";
        private readonly Toggle toggle;
        private readonly VisualElement content;
        private bool open = true;

        public Foldout()
        {
            AddToClassList(ussClassName);
            toggle = new Toggle { value = true };
            toggle.AddToClassList(toggleUssClassName);
            toggle.RegisterValueChangedCallback(e =>
            {
                value = toggle.value;
                e.StopPropagation();
            });
            hierarchy.Add(toggle);
            content = new VisualElement { name = "unity-content" };
            content.AddToClassList(contentUssClassName);
            hierarchy.Add(content);
        }

        public override VisualElement contentContainer => content;
        public Toggle toggleElement => toggle;

        public string text
        {
            get { return toggle.text; }
            set { toggle.text = value; }
        }

        public bool value
        {
            get { return open; }
            set
            {
                if (open != value)
                {
                    bool previous = open;
                    SetValueWithoutNotify(value);
                    ValueChange.Send(this, previous, value);
                }
            }
        }

        public void SetValueWithoutNotify(bool newValue)
        {
            open = newValue;
            toggle.SetValueWithoutNotify(newValue);
            content.style.display = newValue ? DisplayStyle.Flex : DisplayStyle.None;
        }
    }
}
