// Stand-in for UnityEngine.UIElements.Button (Unity UI Toolkit, not available here): clicked fires from its Clickable and on NavigationSubmitEvent.
using System;

namespace UnityEngine.UIElements
{
    public class Button : TextElement
    {
        public new static readonly string ussClassName = "unity-button";
        private Clickable clickableValue;

        public Button() : this(null)
        {
        }

        public Button(Action clickEvent)
        {
            AddToClassList(ussClassName);
            focusable = true;
            tabIndex = 0;
            clickable = new Clickable(clickEvent);
            RegisterCallback<NavigationSubmitEvent>(OnSubmit);
        }

        public Clickable clickable
        {
            get { return clickableValue; }
            set
            {
                if (clickableValue != null)
                {
                    clickableValue.target = null;
                }
                clickableValue = value;
                if (clickableValue != null)
                {
                    clickableValue.target = this;
                }
            }
        }

        public event Action clicked
        {
            add
            {
                if (clickableValue == null)
                {
                    clickable = new Clickable(value);
                }
                else
                {
                    clickableValue.clicked += value;
                }
            }
            // Removing the Action passed to the constructor does nothing here, because Clickable
            // keeps it apart from clicked; in Unity that Action becomes clicked, so it can be
            // removed.
            remove
            {
                if (clickableValue != null)
                {
                    clickableValue.clicked -= value;
                }
            }
        }

        private void OnSubmit(NavigationSubmitEvent e)
        {
            if (enabledInHierarchy && clickableValue != null)
            {
                clickableValue.Invoke();
                e.StopPropagation();
            }
        }
    }
}
