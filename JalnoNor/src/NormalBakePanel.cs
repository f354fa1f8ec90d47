/*
 * Connects the normal-bake controls in a UI document to the bake manager, the high-poly source
 * list and the normal baker. Initialize looks up the named elements, restores the saved cage,
 * resolution and flip-green values onto the bakers, and hooks the change callbacks.
 * RefreshSourcePicker rebuilds the picker, and it runs again whenever the source raises
 * OnSourcesChanged. The bake button goes through BakeNow, which may send a heavy source through a
 * confirmation dialog before RunBake starts the manager's bake with progress and completion
 * callbacks. The shared baking flag keeps the button disabled and blocks a second start until the
 * completion callback clears it.
 */
using System.Collections.Generic;
using System.Globalization;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// "MAKE NORMALS" row - turn a dense sculpt into a baked normal map painted onto a
/// low-poly asset.
///
/// A source picker, a live route readout, and the bake. The bake itself is
/// MeshBakeManager.StartBakeNormals; this class only owns the presentation.
///
/// What is on offer as a source, and which one is picked, comes from HighPolyBakeSource.
/// </summary>
public class NormalBakePanel : MonoBehaviour
{
    // ================================================================
    // SCENE WIRING
    // ================================================================

    public UIThemeController theme;
    /// <summary>
    /// Initialize overwrites this field and bakeSource with its arguments, so anything assigned in
    /// the inspector for these two is replaced, even by null.
    /// </summary>
    public MeshBakeManager bakeManager;    // StartBakeNormals + cageMultiplier + resolution
    public HighPolyBakeSource bakeSource;  // what is on offer, and which one is picked
    public NormalMapBaker normalBaker;     // flipGreen
    public StatusBarController statusBar;
    public BakeProgressDialogController bakeProgress;
    public HeavyBakeConfirmDialogController heavyConfirm;

    // ================================================================
    // CONTROLS
    // ================================================================

    DarkDropdown sourceDropdown;
    VisualElement sourceSlot;
    Toggle showSourceToggle;
    Slider cageSlider;
    Label cageValue;
    Slider resSlider;
    Label resValue;
    Toggle flipGreenToggle;
    Label statusLabel;
    Button bakeButton;

    /// <summary>
    /// True from the start of RunBake until the bake's completion callback. RefreshSourcePicker
    /// uses it to keep the bake button disabled, and BakeNow uses it to ignore clicks.
    /// </summary>
    bool baking;

    // ================================================================
    // LIFECYCLE
    // ================================================================

    /// <summary>
    /// Bind the panel to the document and to the bake manager and source.
    /// </summary>
    public void Initialize(UIDocument doc, MeshBakeManager manager, HighPolyBakeSource source)
    {
        bakeManager = manager;
        bakeSource = source;

        // Returning here leaves every control field null. Each later method checks its controls
        // for null before touching them, so the panel then shows nothing.
        if (doc == null || doc.rootVisualElement == null) return;
        var r = doc.rootVisualElement;

        // Dark popup in the named slot.
        if (theme == null) theme = UnityEngine.Object.FindObjectOfType<UIThemeController>(true);
        // The slot's existing children are cleared before the new dropdown is added, so running
        // Initialize again leaves one dropdown in the slot, not two.
        sourceSlot = r.Q<VisualElement>("hpbake-source-slot");
        if (sourceSlot != null)
        {
            sourceSlot.Clear();
            sourceDropdown = new DarkDropdown();
            sourceDropdown.name = "hpbake-source-dropdown";
            sourceDropdown.placeholder = "No high-poly source";
            sourceDropdown.theme = theme;   // before SetChoices builds the popup's rows
            sourceSlot.Add(sourceDropdown);
        }
        showSourceToggle = r.Q<Toggle>("hpbake-show-source");
        cageSlider = r.Q<Slider>("hpbake-cage-slider");
        cageValue = r.Q<Label>("hpbake-cage-value");
        resSlider = r.Q<Slider>("hpbake-res-slider");
        resValue = r.Q<Label>("hpbake-res-value");
        flipGreenToggle = r.Q<Toggle>("hpbake-flip-green");
        statusLabel = r.Q<Label>("hpbake-status");
        bakeButton = r.Q<Button>("hpbake-bake-btn");

        // Restore the last values from the saved preferences.
        if (cageSlider != null)
        {
            // The saved preference is read with the manager's current cageMultiplier as the
            // default, or 1.0 when no manager is wired.
            float savedCage = UserPreferences.GetHPBakeCage(
                bakeManager != null ? bakeManager.cageMultiplier : 1.0f);
            // SetValueWithoutNotify keeps the callback registered next from firing. ApplyCage is
            // then called once directly, so the manager, the label and the saved value all match
            // the slider from the start.
            cageSlider.SetValueWithoutNotify(savedCage);
            cageSlider.RegisterValueChangedCallback(e => ApplyCage(e.newValue));
            ApplyCage(savedCage);
        }
        if (resSlider != null)
        {
            // Same pattern as the cage slider, with 1024 as the default when no manager is wired.
            float savedRes = UserPreferences.GetHPBakeResolution(
                bakeManager != null ? bakeManager.resolution : 1024);
            resSlider.SetValueWithoutNotify(savedRes);
            resSlider.RegisterValueChangedCallback(e => ApplyResolution(e.newValue));
            // ApplyResolution snaps the restored value and writes it back to the slider and
            // preferences. For example, a stored 900 becomes 1024.
            ApplyResolution(savedRes);
        }
        if (flipGreenToggle != null)
        {
            // The default is the baker's current flipGreen, or false when no baker is wired.
            bool savedFlip = UserPreferences.GetHPBakeFlipGreen(
                normalBaker != null && normalBaker.flipGreen);
            flipGreenToggle.SetValueWithoutNotify(savedFlip);
            flipGreenToggle.RegisterValueChangedCallback(e => ApplyFlipGreen(e.newValue));
            CheckboxToggle.Attach(flipGreenToggle, theme);
            ApplyFlipGreen(savedFlip);
        }
        if (sourceDropdown != null)
            sourceDropdown.onIndexChanged += OnSourceChanged;

        if (showSourceToggle != null)
        {
            showSourceToggle.RegisterValueChangedCallback(e => ApplyShowSource(e.newValue));
            CheckboxToggle.Attach(showSourceToggle, theme);
        }
        if (bakeButton != null) bakeButton.clicked += BakeNow;

        // Subscribed here and removed in OnDestroy, so the picker follows changes to the source
        // list for as long as the panel lives.
        if (bakeSource != null) bakeSource.OnSourcesChanged += RefreshSourcePicker;

        // Fills the picker, the toggle, the button state and the status line for the sources
        // already present at startup.
        RefreshSourcePicker();
    }

    void OnDestroy()
    {
        if (bakeSource != null) bakeSource.OnSourcesChanged -= RefreshSourcePicker;
        // Close the popup so it does not outlive the panel.
        if (sourceDropdown != null) sourceDropdown.ClosePopup();
    }

    // ================================================================
    // SOURCE PICKER
    // ================================================================

    /// <summary>
    /// Rebuild the dropdown from the source's current offer and say whether the bake
    /// has anything to bake from. Called whenever the sources change.
    /// </summary>
    public void RefreshSourcePicker()
    {
        // One flag gates the dropdown, the show-source toggle and the bake button together.
        bool haveChoices = bakeSource != null && bakeSource.SourceCount > 0;

        if (sourceDropdown != null)
        {
            if (haveChoices)
            {
                // A new list is built from sourceNames, so the dropdown holds its own list rather
                // than the source's.
                sourceDropdown.SetChoices(new List<string>(bakeSource.sourceNames));

                // The stored selection is clamped into range before it is shown. With three names,
                // a selectedIndex of 5 shows item 2 and -1 shows item 0. Only the dropdown changes
                // here; bakeSource.selectedIndex itself is left as it was.
                int idx = Mathf.Clamp(bakeSource.selectedIndex, 0,
                                      bakeSource.sourceNames.Count - 1);
                sourceDropdown.SetIndex(idx);
            }
            else
            {
                sourceDropdown.SetChoices(new List<string>());
                // An empty choice list with index -1 marks that nothing is selected.
                sourceDropdown.SetIndex(-1);
            }
            sourceDropdown.ClosePopup();          // never a popup over a rebuild
            sourceDropdown.SetEnabled(haveChoices);
        }

        if (showSourceToggle != null)
        {
            showSourceToggle.SetEnabled(haveChoices);
            // Set without notify, so a refresh mirrors the source's visibility without calling
            // ApplyShowSource.
            showSourceToggle.SetValueWithoutNotify(
                bakeSource != null && bakeSource.sourceVisible);
            CheckboxToggle.Refresh(showSourceToggle, theme);
        }

        if (bakeButton != null)
        {
            // Stays off during a bake even if the sources change meanwhile. The completion
            // callback clears baking first and then calls this method to turn the button back on.
            bakeButton.SetEnabled(haveChoices && !baking);
        }

        UpdateStatusLabel();
    }

    /// <summary>
    /// The dropdown index is passed straight to the source, and the status line then shows the new
    /// selection's name and triangle count.
    /// </summary>
    void OnSourceChanged(int index)
    {
        if (bakeSource == null) return;
        bakeSource.SetSelectedIndex(index);
        UpdateStatusLabel();
    }

    void ApplyShowSource(bool on)
    {
        if (bakeSource == null) return;
        bakeSource.SetSourceVisible(on);

        // The toggle is re-synced to sourceVisible after the call. If the source ends up in a
        // different state than the one requested, the checkbox shows the source's actual state.
        if (showSourceToggle != null && showSourceToggle.value != bakeSource.sourceVisible)
        {
            showSourceToggle.SetValueWithoutNotify(bakeSource.sourceVisible);
            CheckboxToggle.Refresh(showSourceToggle, theme);
        }

        UpdateStatusLabel();
    }

    void UpdateStatusLabel()
    {
        if (statusLabel == null) return;

        // Three messages, checked in order: no sources at all; sources but none selected
        // (HasSource false); and a selected source with its triangle count.
        if (bakeSource == null || bakeSource.SourceCount == 0)
        {
            statusLabel.text = "No high-poly source available. Load a model whose file " +
                               "carries a denser level (LODs), or import the sculpt " +
                               "alongside the low-poly, then pick it here.";
            return;
        }

        if (!bakeSource.HasSource)
        {
            statusLabel.text = "Pick a source to bake from.";
            return;
        }

        // "N0" with the invariant culture groups thousands with commas and shows no decimals, so
        // 1234567 becomes "1,234,567".
        long tris = bakeSource.SelectedTriangleCount();
        string note = "Baking from " + bakeSource.SelectedName() +
                      " (" + tris.ToString("N0", CultureInfo.InvariantCulture) + " triangles).";

        // The same IsSelectedHeavy test decides in BakeNow whether the confirm dialog is shown.
        if (bakeSource.IsSelectedHeavy())
            note += " That is dense enough that preparing it will take a while - " +
                    "JalnoNor will ask before it starts.";

        statusLabel.text = note;
    }

    // ================================================================
    // SCALARS
    // ================================================================
    //
    // The bakers expose these as plain public fields, so there is nothing to mirror into.

    void ApplyCage(float v)
    {
        // Writes straight into the manager field. The label shows two decimals, so 1.5 reads
        // "1.50x auto". The value is saved on every change, including the first call from
        // Initialize.
        if (bakeManager != null) bakeManager.cageMultiplier = v;
        if (cageValue != null) cageValue.text = v.ToString("0.00") + "x auto";
        UserPreferences.SaveHPBakeCage(v);
    }

    void ApplyResolution(float v)
    {
        // A power-of-two slider: snap to 256/512/1024/2048 so it lands on a size
        // nothing downstream has to guess at.
        int snapped = SnapResolution(Mathf.RoundToInt(v));
        if (bakeManager != null) bakeManager.resolution = snapped;
        if (resValue != null) resValue.text = snapped + "px";
        // The snapped size is written back so the slider thumb sits on the size actually used. It
        // is set without notify so this does not re-enter ApplyResolution.
        if (resSlider != null && !Mathf.Approximately(resSlider.value, snapped))
            resSlider.SetValueWithoutNotify(snapped);
        UserPreferences.SaveHPBakeResolution(snapped);
    }

    /// <summary>
    /// The thresholds sit halfway between neighbouring sizes. For example, 700 gives 512 and 800
    /// gives 1024. Anything from 1536 up gives 2048, and anything below 384, negatives included,
    /// gives 256.
    /// </summary>
    static int SnapResolution(int v)
    {
        if (v < 384) return 256;
        if (v < 768) return 512;
        if (v < 1536) return 1024;
        return 2048;
    }

    void ApplyFlipGreen(bool v)
    {
        // The preference is saved even when no baker is wired.
        if (normalBaker != null) normalBaker.flipGreen = v;
        UserPreferences.SaveHPBakeFlipGreen(v);
    }

    // ================================================================
    // BAKE
    // ================================================================

    void BakeNow()
    {
        // Clicks are ignored while this panel or the manager is already baking, so a click during
        // a bake does not start another.
        if (baking || bakeManager == null || bakeSource == null) return;
        if (bakeManager.isBaking) return;

        // This is caught before the heavy check, because SelectedTriangleCount and SelectedName
        // are only used once a source is picked.
        if (!bakeSource.HasSource)
        {
            SetStatus("Pick a high-poly source to bake from.");
            return;
        }

        // A heavy source is not refused, but the user is asked before it starts.
        if (bakeSource.IsSelectedHeavy() && heavyConfirm != null)
        {
            // RunBake is the confirm action, and the cancel action only reports. When no confirm
            // dialog is wired, a heavy source bakes straight away.
            heavyConfirm.Show(bakeSource.SelectedTriangleCount(),
                              bakeSource.SelectedName(),
                              RunBake,
                              () => SetStatus("Normal bake canceled."));
            return;
        }

        RunBake();
    }

    void RunBake()
    {
        // Set first, so RefreshSourcePicker and BakeNow treat the bake as running from this point.
        baking = true;
        // The button's current caption is captured so the completion callback can restore it. The
        // literal is used only when there is no button.
        string original = bakeButton != null ? bakeButton.text : "Bake Normal Map";
        if (bakeButton != null)
        {
            bakeButton.text = "Baking...";
            bakeButton.SetEnabled(false);
        }
        SetStatus("Baking the normal map...");

        // The dialog's cancel action asks the manager to stop. The outcome still arrives through
        // the completion callback, where lastBakeCanceled is read.
        if (bakeProgress != null)
            bakeProgress.Show("Baking Normal Map",
                              "Tracing every point on the low-poly surface out to the " +
                              "high-poly mesh and recording which way it faces. You can " +
                              "cancel any time.",
                              () => bakeManager.RequestCancel());

        // The first callback forwards each progress value and its detail text to the dialog. The
        // second receives whether the bake succeeded and does all of the cleanup.
        bakeManager.StartBakeNormals(
            (p, detail) =>
            {
                if (bakeProgress != null) bakeProgress.SetProgress(p, detail);
            },
            (bool ok) =>
            {
                if (bakeButton != null)
                {
                    bakeButton.text = original;
                    bakeButton.SetEnabled(true);
                }

                string msg;
                if (ok)
                {
                    // Uses the singular "submesh" only when exactly one was baked.
                    int n = bakeManager.lastSubmeshesBaked;
                    msg = "Normal map baked onto " + n + " submesh" + (n == 1 ? "" : "es") + ".";

                    // A mostly-missed bake is the failure the user needs to see coming:
                    // patches of the output simply stay flat and nothing else explains why.
                    if (normalBaker != null && normalBaker.lastTexelsMissed > 0 &&
                        normalBaker.lastTexelsEncoded > 0 &&
                        normalBaker.lastTexelsMissed > normalBaker.lastTexelsEncoded / 4)
                    {
                        // The hint shows when missed texels exceed a quarter of the encoded
                        // texels, using integer division. With 1000 encoded, 251 missed triggers
                        // it and 250 does not.
                        msg += " A lot of the surface found nothing to trace - try raising Cage.";
                    }
                }
                else if (bakeManager.lastBakeCanceled)
                {
                    // A false result is reported as canceled when the manager flagged a cancel,
                    // and as a failure otherwise.
                    msg = "Normal bake canceled.";
                }
                else
                {
                    msg = "Normal bake failed - check that a model is loaded and that the " +
                          "source is not the same mesh you are painting.";
                }

                // The dialog and the status bar get the same message.
                if (bakeProgress != null) bakeProgress.Finish(ok, msg);
                SetStatus(msg);
                // baking must be cleared before RefreshSourcePicker runs. Otherwise the refresh
                // would disable the button again, and it would stay off after the bake. The
                // refresh also turns the button off if no sources remain.
                baking = false;
                RefreshSourcePicker();
            });
    }

    /// <summary>
    /// Messages go to the status bar only when one is wired; otherwise they are dropped.
    /// </summary>
    void SetStatus(string msg)
    {
        if (statusBar != null) statusBar.SetStatus(msg);
    }
}
