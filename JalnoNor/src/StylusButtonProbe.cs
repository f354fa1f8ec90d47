using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// Watches every physical button and reports which ones the OS actually delivers at all.
///
/// An input that looks inert in the app is not proof that the button is dead. The input stack
/// may simply never see it, and this probe shows whether it does.
/// </summary>
public class StylusButtonProbe : MonoBehaviour
{
    public bool logPen = true;
    public bool logMouse = true;
    public bool logPenState;
    public bool logKeyboard = true;

    public void Update()
    {
        if (logPen) PollPen();
        if (logMouse) PollMouse();
        if (logKeyboard) PollKeyboard();
    }

    void PollPen()
    {
        Pen pen = Pen.current;
        if (pen == null) return;

        Report("PEN tip", pen.tip);
        Report("PEN press", pen.press);
        Report("PEN eraser", pen.eraser);
        Report("PEN firstBarrelButton", pen.firstBarrelButton);
        Report("PEN secondBarrelButton", pen.secondBarrelButton);
        // Off by default; inRange toggles whenever the pen hovers near or leaves the surface.
        if (logPenState) Report("PEN inRange", pen.inRange);
    }

    void PollMouse()
    {
        Mouse mouse = Mouse.current;
        if (mouse == null) return;

        Report("MOUSE leftButton", mouse.leftButton);
        Report("MOUSE rightButton", mouse.rightButton);
        Report("MOUSE middleButton", mouse.middleButton);
        Report("MOUSE forwardButton", mouse.forwardButton);
        Report("MOUSE backButton", mouse.backButton);
    }

    void PollKeyboard()
    {
        Keyboard keyboard = Keyboard.current;
        if (keyboard == null) return;

        // Every key is reported, not only modifiers or a chosen few.
        foreach (KeyControl key in keyboard.allKeys)
        {
            Report("KEY " + key.keyCode.ToString(), key);
        }
    }

    void Report(string label, ButtonControl button)
    {
        if (button == null) return;
        // Both checks run, so a press and release within one frame log both lines.
        if (button.wasPressedThisFrame) Debug.Log("[StylusProbe] " + label + " DOWN");
        if (button.wasReleasedThisFrame) Debug.Log("[StylusProbe] " + label + " UP");
    }
}
