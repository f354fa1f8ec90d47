// Stand-in for UnityEngine.InputSystem.Keyboard (Unity Input System package, not available here). No keyboard device exists, so current is null.
using System.Collections.Generic;
using UnityEngine.InputSystem.Controls;

namespace UnityEngine.InputSystem
{
    public class Keyboard : InputDevice
    {
        readonly KeyControl[] keys;

        public Keyboard()
        {
            name = "Keyboard";
            List<KeyControl> list = new List<KeyControl>();
            foreach (Key k in System.Enum.GetValues(typeof(Key)))
            {
                if (k != Key.None && list.Count < (int)k)
                {
                    list.Add(new KeyControl { keyCode = k, name = k.ToString(), displayName = k.ToString(), device = this });
                }
            }
            keys = list.ToArray();
            // In this stub, shiftKey, ctrlKey and altKey are separate controls with no link to
            // leftShiftKey, rightShiftKey and the other left and right keys. In Unity, each of
            // them reads as pressed whenever either side's key is pressed.
            shiftKey = new ButtonControl { name = "shift", displayName = "Shift", device = this };
            ctrlKey = new ButtonControl { name = "ctrl", displayName = "Control", device = this };
            altKey = new ButtonControl { name = "alt", displayName = "Alt", device = this };
        }

        public static Keyboard current { get; private set; }
        public IReadOnlyList<KeyControl> allKeys => keys;
        /// <summary>
        /// Key.None, or a value past the last key, fails here with IndexOutOfRangeException from
        /// the array. Unity checks the index and throws ArgumentOutOfRangeException.
        /// </summary>
        public KeyControl this[Key key] => keys[(int)key - 1];
        public ButtonControl shiftKey { get; }
        public ButtonControl ctrlKey { get; }
        public ButtonControl altKey { get; }
        public KeyControl aKey => this[Key.A];
        public KeyControl backspaceKey => this[Key.Backspace];
        public KeyControl dKey => this[Key.D];
        public KeyControl deleteKey => this[Key.Delete];
        public KeyControl digit1Key => this[Key.Digit1];
        public KeyControl digit2Key => this[Key.Digit2];
        public KeyControl digit3Key => this[Key.Digit3];
        public KeyControl digit4Key => this[Key.Digit4];
        public KeyControl digit5Key => this[Key.Digit5];
        public KeyControl digit6Key => this[Key.Digit6];
        public KeyControl digit7Key => this[Key.Digit7];
        public KeyControl digit8Key => this[Key.Digit8];
        public KeyControl digit9Key => this[Key.Digit9];
        public KeyControl downArrowKey => this[Key.DownArrow];
        public KeyControl eKey => this[Key.E];
        public KeyControl enterKey => this[Key.Enter];
        public KeyControl escapeKey => this[Key.Escape];
        public KeyControl f2Key => this[Key.F2];
        public KeyControl f7Key => this[Key.F7];
        public KeyControl fKey => this[Key.F];
        public KeyControl gKey => this[Key.G];
        public KeyControl hKey => this[Key.H];
        public KeyControl iKey => this[Key.I];
        public KeyControl jKey => this[Key.J];
        public KeyControl kKey => this[Key.K];
        public KeyControl leftAltKey => this[Key.LeftAlt];
        public KeyControl leftArrowKey => this[Key.LeftArrow];
        public KeyControl leftBracketKey => this[Key.LeftBracket];
        public KeyControl leftCommandKey => this[Key.LeftMeta];
        public KeyControl leftCtrlKey => this[Key.LeftCtrl];
        public KeyControl leftMetaKey => this[Key.LeftMeta];
        public KeyControl leftShiftKey => this[Key.LeftShift];
        public KeyControl nKey => this[Key.N];
        public KeyControl numpad1Key => this[Key.Numpad1];
        public KeyControl numpad2Key => this[Key.Numpad2];
        public KeyControl numpad3Key => this[Key.Numpad3];
        public KeyControl numpad4Key => this[Key.Numpad4];
        public KeyControl numpad5Key => this[Key.Numpad5];
        public KeyControl numpad6Key => this[Key.Numpad6];
        public KeyControl numpad7Key => this[Key.Numpad7];
        public KeyControl numpad8Key => this[Key.Numpad8];
        public KeyControl numpad9Key => this[Key.Numpad9];
        public KeyControl numpadEnterKey => this[Key.NumpadEnter];
        public KeyControl oKey => this[Key.O];
        public KeyControl qKey => this[Key.Q];
        public KeyControl quoteKey => this[Key.Quote];
        public KeyControl rKey => this[Key.R];
        public KeyControl rightAltKey => this[Key.RightAlt];
        public KeyControl rightArrowKey => this[Key.RightArrow];
        public KeyControl rightBracketKey => this[Key.RightBracket];
        public KeyControl rightCommandKey => this[Key.RightMeta];
        public KeyControl rightCtrlKey => this[Key.RightCtrl];
        public KeyControl rightMetaKey => this[Key.RightMeta];
        public KeyControl rightShiftKey => this[Key.RightShift];
        public KeyControl sKey => this[Key.S];
        public KeyControl spaceKey => this[Key.Space];
        public KeyControl upArrowKey => this[Key.UpArrow];
        public KeyControl vKey => this[Key.V];
        public KeyControl wKey => this[Key.W];
        public KeyControl xKey => this[Key.X];
        public KeyControl yKey => this[Key.Y];
        public KeyControl zKey => this[Key.Z];

        public override void MakeCurrent()
        {
            current = this;
        }
    }
}
