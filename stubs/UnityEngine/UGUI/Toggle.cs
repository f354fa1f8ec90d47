// Stand-in for UnityEngine.UI.Toggle (Unity UI package, not available here).
using System;
using UnityEngine.Events;

namespace UnityEngine.UI
{
    public class Toggle : Selectable
    {
        [Serializable]
        public class ToggleEvent : UnityEvent<bool>
        {
        }

        bool on;

        public Graphic graphic { get; set; }
        public ToggleEvent onValueChanged { get; set; } = new ToggleEvent();

        public bool isOn
        {
            get => on;
            set
            {
                if (on == value)
                {
                    return;
                }
                SetIsOnWithoutNotify(value);
                onValueChanged.Invoke(value);
            }
        }

        public void SetIsOnWithoutNotify(bool value)
        {
            on = value;
            if (graphic != null)
            {
                graphic.enabled = value;
            }
        }
    }
}
