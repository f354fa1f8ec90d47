/*
 * Tracks one keyboard chord as a set of modifier names plus an ordered group of main keys. Each
 * main key is held across five parallel lists (label, control, press position, drag label, base
 * label), which AddMain, RemoveMainAt and Repeat keep index-aligned. Every mutation sets dirty.
 * SameAs and IsSinglePress decide whether chords match by comparing modifiers regardless of order
 * and base labels in order.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;
using UnityEngine.InputSystem.Controls;

/// <summary>
/// One modifier + main-key chord tracked by the presentation keyboard HUD.
/// </summary>
public class PresentationChord {
    public bool hiddenPending;
    public bool isTyping;   // true while a typing chord is the active/pending chord
    public bool isScroll;   // true while a scroll chord is the active/pending chord
    public int scrollDirection;
    public float firstPressTime;
    public float lastActivity;
    public VisualElement row;

    public bool HasMains { get { return mainLabels.Count > 0; } }
    public bool AnyMainHeld() {
        for (int i = 0; i < mainControls.Count; i++) {
            if (mainControls[i] != null && mainControls[i].isPressed) return true;
        }
        return false;
    }
    /// <summary>
    /// Skips keys whose press began this frame, so a key pressed just now returns false while one
    /// held since an earlier frame returns true.
    /// </summary>
    public bool AnyMainHeldBefore() {
        for (int i = 0; i < mainControls.Count; i++) {
            var c = mainControls[i];
            if (c != null && c.isPressed && !c.wasPressedThisFrame) return true;
        }
        return false;
    }
    public List<string> modifiers = new List<string>();
    public List<string> mainLabels = new List<string>();
    public List<ButtonControl> mainControls = new List<ButtonControl>();
    public List<Vector2> mainPressPositions = new List<Vector2>();
    public List<string> mainDragLabels = new List<string>();
    public List<string> mainBaseLabels = new List<string>();
    public int repeatCount = 1;
    public float closedAt = -1f;
    public bool dirty = true;

    public void AddModifier(string name) {
        // Duplicates are ignored, so modifiers never holds the same name twice.
        if (modifiers.Contains(name)) return;
        modifiers.Add(name);
        dirty = true;
    }
    public void AddMain(string label, ButtonControl control, Vector2 pressPosition, string dragLabel) {
        mainLabels.Add(label);
        mainControls.Add(control);
        mainPressPositions.Add(pressPosition);
        // A null drag label is stored as an empty string, so that list gets an entry like the
        // others and stays aligned.
        mainDragLabels.Add(dragLabel ?? "");
        // The base label starts equal to the label. Repeat restores the label from it, and the
        // comparisons read it rather than mainLabels.
        mainBaseLabels.Add(label);
        dirty = true;
    }
    /// <summary>
    /// The index must be valid for all five lists, and removing from each one keeps them aligned.
    /// </summary>
    public void RemoveMainAt(int i) {
        mainLabels.RemoveAt(i);
        mainControls.RemoveAt(i);
        mainPressPositions.RemoveAt(i);
        mainDragLabels.RemoveAt(i);
        mainBaseLabels.RemoveAt(i);
        dirty = true;
    }
    /// <summary>
    /// Only the most recent main key is refreshed, and its drag label is left unchanged. With no
    /// mains, only the count rises.
    /// </summary>
    public void Repeat(ButtonControl control, Vector2 pressPosition) {
        repeatCount++;
        if (mainLabels.Count > 0) {
            int last = mainLabels.Count - 1;
            mainLabels[last] = mainBaseLabels[last];
            // A null control keeps the previously stored control.
            if (control != null) mainControls[last] = control;
            mainPressPositions[last] = pressPosition;
        }
        dirty = true;
    }
    public bool SameAs(PresentationChord other) {
        if (other == null) return false;
        if (isTyping != other.isTyping || isScroll != other.isScroll) return false;
        // Two scroll chords with the same modifiers but opposite directions are not the
        // same logical chord.
        if (isScroll && scrollDirection != other.scrollDirection) return false;
        if (SameModifiers(other.modifiers) == false) return false;
        // Order matters here, so mains A then B do not match mains B then A.
        if (mainBaseLabels.Count != other.mainBaseLabels.Count) return false;
        for (int i = 0; i < mainBaseLabels.Count; i++) {
            if (mainBaseLabels[i] != other.mainBaseLabels[i]) return false;
        }
        return true;
    }
    public bool IsSinglePress(List<string> mods, string label) {
        return mainBaseLabels.Count == 1
            && mainBaseLabels[0] == label
            && SameModifiers(mods);
    }
    public bool SameModifiers(List<string> mods) {
        // Order does not matter, so a chord holding Ctrl and Shift matches a list of Shift and
        // Ctrl.
        if (mods.Count != modifiers.Count) return false;
        for (int i = 0; i < mods.Count; i++) {
            if (!modifiers.Contains(mods[i])) return false;
        }
        return true;
    }
}
