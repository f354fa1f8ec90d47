// The project's pointer layer: one read of mouse or pen (Input System) for every tool, with the pen pressure curve.
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.InputSystem.LowLevel;

/// <summary>
/// Reads the pointer from the mouse, or from the pen when pen input is on and a pen is current.
/// Pen tip = left button, first barrel = right, second barrel = middle. Pressure goes through a
/// curve: raw / pressureFullAt, clamped, raised to pressureGamma. Settings come from UserPreferences.
/// </summary>
public static class PointerInput
{
    /// <summary>One pen state that arrived between frames.</summary>
    public struct PenSample
    {
        public Vector2 position;
        public float pressure;
    }

    public static bool usePen = UserPreferences.GetPenDevice(true);
    public static bool usePressure = UserPreferences.GetPenPressure(true);
    public static float pressureFullAt = UserPreferences.GetPenFullAt(1f);
    public static float pressureGamma = UserPreferences.GetPenGamma(1f);
    /// <summary>True while the last pointer activity came from the pen.</summary>
    public static bool stylusMode;
    /// <summary>Space held counts as the navigation modifier (2D document mode).</summary>
    public static bool spaceIsNavModifier;

    private const int MaxPenSamples = 1024;
    private static readonly List<PenSample> penSamples = new List<PenSample>();
    private static bool penCaptureOn;
    private static bool deltaPrimed;
    private static Vector2 lastDeltaPos;

    private static Pen ActivePen()
    {
        Pen pen = usePen ? Pen.current : null;
        if (pen == null || !pen.enabled) return null;
        if (pen.inRange.isPressed || pen.tip.isPressed) stylusMode = true;
        else if (Mouse.current == null) stylusMode = true;
        else if (Mouse.current.leftButton.isPressed || Mouse.current.scroll.ReadValue().sqrMagnitude > 0f) stylusMode = false;
        return stylusMode ? pen : null;
    }

    public static bool HasDevice()
    {
        return ActivePen() != null || Mouse.current != null;
    }

    public static bool StylusMode()
    {
        return ActivePen() != null;
    }

    public static Vector2 Position()
    {
        Pen pen = ActivePen();
        if (pen != null) return pen.position.ReadValue();
        return Mouse.current != null ? Mouse.current.position.ReadValue() : Vector2.zero;
    }

    /// <summary>Pointer motion since the previous call (the first call primes and returns zero).</summary>
    public static Vector2 Delta()
    {
        Vector2 pos = Position();
        Vector2 d = deltaPrimed ? pos - lastDeltaPos : Vector2.zero;
        lastDeltaPos = pos;
        deltaPrimed = true;
        return d;
    }

    private static ButtonControl Button(int which)
    {
        Pen pen = ActivePen();
        if (pen != null) return which == 0 ? pen.tip : which == 1 ? pen.firstBarrelButton : pen.secondBarrelButton;
        Mouse m = Mouse.current;
        if (m == null) return null;
        return which == 0 ? m.leftButton : which == 1 ? m.rightButton : m.middleButton;
    }

    public static bool IsPressed() { ButtonControl b = Button(0); return b != null && b.isPressed; }
    public static bool WasPressedThisFrame() { ButtonControl b = Button(0); return b != null && b.wasPressedThisFrame; }
    public static bool WasReleasedThisFrame() { ButtonControl b = Button(0); return b != null && b.wasReleasedThisFrame; }
    public static bool IsRightPressed() { ButtonControl b = Button(1); return b != null && b.isPressed; }
    public static bool RightWasPressedThisFrame() { ButtonControl b = Button(1); return b != null && b.wasPressedThisFrame; }
    public static bool RightWasReleasedThisFrame() { ButtonControl b = Button(1); return b != null && b.wasReleasedThisFrame; }
    public static bool IsMiddlePressed() { ButtonControl b = Button(2); return b != null && b.isPressed; }
    public static bool MiddleWasPressedThisFrame() { ButtonControl b = Button(2); return b != null && b.wasPressedThisFrame; }
    public static bool MiddleWasReleasedThisFrame() { ButtonControl b = Button(2); return b != null && b.wasReleasedThisFrame; }

    public static float ScrollY()
    {
        return Mouse.current != null ? Mouse.current.scroll.ReadValue().y : 0f;
    }

    public static bool ShiftHeld()
    {
        Keyboard kb = Keyboard.current;
        return kb != null && (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed);
    }

    /// <summary>Alt or Command (and Space in 2D mode): the keys that turn a drag into camera navigation.</summary>
    public static bool NavModifierHeld()
    {
        Keyboard kb = Keyboard.current;
        if (kb == null) return false;
        if (kb.leftAltKey.isPressed || kb.rightAltKey.isPressed) return true;
        if (kb.leftCommandKey.isPressed || kb.rightCommandKey.isPressed) return true;
        return spaceIsNavModifier && kb.spaceKey.isPressed;
    }

    /// <summary>Raw pressure for a dab: the pen's 0..1 pressure while the pen is drawing with pressure on, else 1.</summary>
    public static float DabPressure()
    {
        Pen pen = ActivePen();
        if (pen == null || !usePressure || !pen.tip.isPressed) return 1f;
        return Mathf.Clamp01(pen.pressure.ReadValue());
    }

    public static float ApplyPressureCurve(float raw)
    {
        float full = Mathf.Max(0.01f, pressureFullAt);
        float t = Mathf.Clamp01(raw / full);
        return Mathf.Pow(t, Mathf.Max(0.01f, pressureGamma));
    }

    /// <summary>Stylus shows only a crosshair (the stylus-reticle setting).</summary>
    public static bool StylusCrosshairOnly()
    {
        return StylusMode() && UserPreferences.GetPenStylusReticle(false);
    }

    /// <summary>A hovering stylus (tip up) shows no brush cursor.</summary>
    public static bool SuppressStylusHoverCursor()
    {
        Pen pen = ActivePen();
        return pen != null && !pen.tip.isPressed;
    }

    /// <summary>Starts buffering every pen state event, so strokes can use the samples between frames.</summary>
    public static void EnablePenSampleCapture()
    {
        if (penCaptureOn) return;
        penCaptureOn = true;
        InputSystem.onEvent += OnInputEvent;
    }

    private static void OnInputEvent(InputEventPtr eventPtr, InputDevice device)
    {
        Pen pen = device as Pen;
        if (pen == null || !usePen) return;
        if (!eventPtr.IsA<StateEvent>() && !eventPtr.IsA<DeltaStateEvent>()) return;
        if (!pen.tip.isPressed) return;
        if (penSamples.Count >= MaxPenSamples) penSamples.RemoveAt(0);
        penSamples.Add(new PenSample { position = pen.position.ReadValue(), pressure = Mathf.Clamp01(pen.pressure.ReadValue()) });
    }

    /// <summary>Moves the buffered samples into <paramref name="into"/> (appended) and returns how many.</summary>
    public static int DrainPenSamples(List<PenSample> into)
    {
        int n = penSamples.Count;
        if (into != null) into.AddRange(penSamples);
        penSamples.Clear();
        return n;
    }

    public static void ClearPenSamples()
    {
        penSamples.Clear();
    }
}
