/*
 * Connects the sidebar's UI Toolkit controls to two stores: the PhotoParams object held by the
 * mesh builder (flatten, pre-blur, height and detilt) and fields set directly on the builder
 * (tessellation, border, relief, cut and paint resolution). Initialize must run first; it looks up
 * the named elements, registers change callbacks that write into those stores and mark the rebuild
 * note stale, and subscribes Refresh to builds and photo loads. Refresh runs the other way,
 * pushing stored values into the controls while the suppress flag stops the callbacks from writing
 * them back. Rebuild hands the build to the settings panel or the window, passing whether the user
 * set the cut reference height.
 */
using System.Collections.Generic;
using JalnoNor.PBR;
using JalnoNor.PBR.Photo;
using UnityEngine;
using UnityEngine.UIElements;

// The sidebar panel for the photo-to-mesh settings. It drives the same
// PhotoMeshBuilder as the photo mesh window, and Rebuild commits what the
// sliders are showing before building.
public class PhotoMeshSidebarPanel : MonoBehaviour
{
    public PhotoMeshBuilder meshBuilder;
    public PhotoMeshWindowController photoMeshWindow;
    public PhotoMeshSettingsPanel settingsPanel;
    public StatusBarController statusBar;
    /// <summary>
    /// When no theme is assigned, Initialize looks one up, including inactive objects, before any
    /// segmented control or checkbox is built with it.
    /// </summary>
    public UIThemeController theme;

    // Photo-derived surface.
    Toggle flattenToggle;
    SliderInt preBlurSlider;
    Label preBlurValue;
    Slider preBlurAmountSlider;
    Label preBlurAmountValue;

    Slider maxHeightSlider;
    Label maxHeightValue;
    SegmentedControl detiltSeg;
    Slider detiltAmountSlider;
    Label detiltAmountValue;
    Toggle heightInvertToggle;

    // Mesh.
    SegmentedControl tessSeg;
    Label tessNote;
    SliderInt borderSlider;
    Label borderValue;
    Toggle oneSidedToggle;
    Toggle flipReliefToggle;

    Toggle cutStretchToggle;
    Label cutStretchNote;
    VisualElement cutParams;
    Slider cutSlopeSlider;
    Label cutSlopeValue;
    Slider cutRefSlider;
    Label cutRefValue;

    SegmentedControl paintResSeg;

    Label stateNote;
    Label rebuildNote;

    /// <summary>
    /// True only while Refresh copies model values into the controls; every change callback returns
    /// early while it is set, so showing a value never writes it back or marks the mesh stale.
    /// </summary>
    bool suppress;
    /// <summary>
    /// Set whenever the reference-height slider writes a value outside Refresh, and cleared when a
    /// new photo loads; Rebuild passes its negation, so the builder measures the reference itself
    /// unless the user moved the slider since the last photo.
    /// </summary>
    bool cutRefUserSet;

    // -------------------------------------------------------------------------

    public void Initialize(UIDocument doc)
    {
        // Without a document nothing is wired or subscribed, and the panel stays inert.
        if (doc == null || doc.rootVisualElement == null) return;
        VisualElement root = doc.rootVisualElement;

        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

        // The state line says which mesh the sliders are editing and what
        // rebuilding will do to it.
        stateNote = root.Q<Label>("photomesh-state-note");
        rebuildNote = root.Q<Label>("photomesh-rebuild-note");

        WirePhoto(root);
        WireMesh(root);

        Button rebuild = root.Q<Button>("photomesh-rebuild-btn");
        if (rebuild != null) rebuild.clicked += Rebuild;

        // Both subscriptions are removed again in OnDestroy.
        if (meshBuilder != null) meshBuilder.OnBuilt += Refresh;
        if (photoMeshWindow != null) photoMeshWindow.OnPhotoLoaded += HandlePhotoLoaded;

        // Runs after every control has been queried, so the controls show the builder's current
        // values instead of their UXML defaults.
        Refresh();
    }

    void OnDestroy()
    {
        if (meshBuilder != null) meshBuilder.OnBuilt -= Refresh;
        if (photoMeshWindow != null) photoMeshWindow.OnPhotoLoaded -= HandlePhotoLoaded;
    }

    // A different photo means any reference the user set before no longer
    // applies - let the next build measure it again.
    void HandlePhotoLoaded()
    {
        cutRefUserSet = false;
        Refresh();
    }

    public PhotoParams Params()
    {
        // With no builder, a default parameter set is returned that this code does not store, so
        // writes made through it are not kept here. With a builder but no parameters, defaults are
        // assigned once so later writes land in the builder.
        if (meshBuilder == null) return PhotoParams.AppDefault();
        if (meshBuilder.parameters == null) meshBuilder.parameters = PhotoParams.AppDefault();
        return meshBuilder.parameters;
    }

    // -------------------------------------------------------------------------
    // Wiring
    // -------------------------------------------------------------------------

    void WirePhoto(VisualElement root)
    {
        flattenToggle = root.Q<Toggle>("photomesh-flatten-toggle");
        // The write lambdas call Params() each time a value changes, instead of holding on to one
        // object, so they follow whatever parameters object the builder holds then.
        BindToggle(flattenToggle, v => Params().global.flatten = v);

        preBlurSlider = root.Q<SliderInt>("photomesh-preblur-slider");
        preBlurValue = root.Q<Label>("photomesh-preblur-value");
        BindInt(preBlurSlider, preBlurValue, "0", v => Params().global.preBlur = v);

        preBlurAmountSlider = root.Q<Slider>("photomesh-preblur-amount-slider");
        preBlurAmountValue = root.Q<Label>("photomesh-preblur-amount-value");
        BindFloat(preBlurAmountSlider, preBlurAmountValue, "F2", v => Params().global.preBlurAmount = v);

        maxHeightSlider = root.Q<Slider>("photomesh-maxheight-slider");
        maxHeightValue = root.Q<Label>("photomesh-maxheight-value");
        BindFloat(maxHeightSlider, maxHeightValue, "F2", v => Params().height.maxHeight = v);

        detiltAmountSlider = root.Q<Slider>("photomesh-detilt-amount-slider");
        detiltAmountValue = root.Q<Label>("photomesh-detilt-amount-value");
        BindFloat(detiltAmountSlider, detiltAmountValue, "F2", v => Params().height.detiltAmount = v);

        heightInvertToggle = root.Q<Toggle>("photomesh-height-invert-toggle");
        BindToggle(heightInvertToggle, v => Params().height.invert = v);

        VisualElement detiltHost = root.Q("photomesh-detilt-seg");
        if (detiltHost != null)
        {
            detiltSeg = new SegmentedControl(theme);
            // This callback does not go through the Bind helpers, so it checks suppress and calls
            // MarkStale itself.
            detiltSeg.onChange = value =>
            {
                if (suppress) return;
                Params().height.detilt = value;    // "off" | "plane" | "quadratic"
                MarkStale();
            };
            detiltHost.Add(detiltSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "off", label = "Off", tooltip = "Leave the height exactly as it comes out." },
                new SegmentedControl.Option { value = "plane", label = "Plane", tooltip = "Subtract a flat tilt - the lean uneven lighting bakes in." },
                new SegmentedControl.Option { value = "quadratic", label = "Quadratic", tooltip = "Also subtract doming, which is what a vignette produces." },
            }, Params().height.detilt));
        }
    }

    void WireMesh(VisualElement root)
    {
        VisualElement tessHost = root.Q("photomesh-tess-seg");
        tessNote = root.Q<Label>("photomesh-tess-note");
        if (tessHost != null)
        {
            tessSeg = new SegmentedControl(theme);
            tessSeg.onChange = value =>
            {
                if (suppress || meshBuilder == null) return;
                // A non-numeric option value falls back to 256; choosing "512" stores 512.
                meshBuilder.tessellation = ParseInt(value, 256);
                // Keep the window's own tessellation field in step with the builder.
                if (photoMeshWindow != null) photoMeshWindow.SyncFromBuilder();
                // Runs after the new tessellation is stored, so the predicted vertex count
                // reflects the choice just made.
                RefreshTessNote();
                MarkStale();
            };
            // The initial selection is fixed at "256" here; the Refresh at the end of Initialize
            // then selects the builder's actual value.
            tessHost.Add(tessSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "128", label = "128", tooltip = "Fastest. Broad shapes only." },
                new SegmentedControl.Option { value = "256", label = "256", tooltip = "Balanced - about 65k vertices." },
                new SegmentedControl.Option { value = "512", label = "512", tooltip = "Detailed. About 260k vertices." },
                new SegmentedControl.Option { value = "1024", label = "1024", tooltip = "Very heavy - about a million vertices. Slow to build and to paint." },
            }, "256"));
        }

        borderSlider = root.Q<SliderInt>("photomesh-border-slider");
        borderValue = root.Q<Label>("photomesh-border-value");
        // Mesh-side write lambdas check the builder themselves, since these values live on the
        // builder rather than in Params().
        BindInt(borderSlider, borderValue, "0", v => { if (meshBuilder != null) meshBuilder.borderFlattenCells = v; });

        oneSidedToggle = root.Q<Toggle>("photomesh-onesided-toggle");
        BindToggle(oneSidedToggle, v => { if (meshBuilder != null) meshBuilder.oneSidedRelief = v; });

        flipReliefToggle = root.Q<Toggle>("photomesh-flip-relief-toggle");
        // Both surfaces' Invert reach the same builder, so the window is synced
        // from it afterwards.
        BindToggle(flipReliefToggle, v =>
        {
            if (meshBuilder == null) return;
            meshBuilder.invertHeight = v;
            if (photoMeshWindow != null) photoMeshWindow.SyncFromBuilder();
        });

        // ---- Cut stretched triangles.

        cutStretchToggle = root.Q<Toggle>("photomesh-cutstretch-toggle");
        cutStretchNote = root.Q<Label>("photomesh-cutstretch-note");
        cutParams = root.Q<VisualElement>("photomesh-cut-params");

        // Besides storing and saving the choice, this shows or hides the slope and reference rows;
        // BindToggle then marks the mesh stale after the write.
        BindToggle(cutStretchToggle, v =>
        {
            if (meshBuilder != null) meshBuilder.cutStretchedTriangles = v;
            // Remember the choice as a user preference.
            UserPreferences.SavePhotoMeshCutStretched(v);
            RefreshCutRows();
        });

        cutSlopeSlider = root.Q<Slider>("photomesh-cutslope-slider");
        cutSlopeValue = root.Q<Label>("photomesh-cutslope-value");
        // Widen the slope range.
        if (cutSlopeSlider != null) { cutSlopeSlider.lowValue = 0.25f; cutSlopeSlider.highValue = 64f; }
        BindFloat(cutSlopeSlider, cutSlopeValue, "F2",
            v => { if (meshBuilder != null) meshBuilder.stretchCutSlope = v; });

        cutRefSlider = root.Q<Slider>("photomesh-cutref-slider");
        cutRefValue = root.Q<Label>("photomesh-cutref-value");
        BindFloat(cutRefSlider, cutRefValue, "F2", v =>
        {
            if (meshBuilder != null) meshBuilder.stretchCutReferenceHeight = v;
            cutRefUserSet = true;
        });

        VisualElement rebHost = root.Q("photomesh-paintres-seg");
        if (rebHost != null)
        {
            paintResSeg = new SegmentedControl(theme);
            paintResSeg.onChange = value =>
            {
                if (suppress || meshBuilder == null) return;
                // A non-numeric option value falls back to 2048.
                meshBuilder.paintResolution = ParseInt(value, 2048);
                MarkStale();
            };
            rebHost.Add(paintResSeg.Build(new List<SegmentedControl.Option>
            {
                new SegmentedControl.Option { value = "1024", label = "1K", tooltip = "Light. Fine for a rough or a preview." },
                new SegmentedControl.Option { value = "2048", label = "2K", tooltip = "The default." },
                new SegmentedControl.Option { value = "4096", label = "4K", tooltip = "Heavy, and worth it only on a sharp photo." },
            }, "2048"));
        }
    }

    void BindToggle(Toggle t, System.Action<bool> write)
    {
        if (t == null) return;
        // Order per change: skip while suppressed, write the new value, then mark the mesh stale.
        t.RegisterValueChangedCallback(e => { if (suppress) return; write(e.newValue); MarkStale(); });
        CheckboxToggle.Attach(t, theme);
    }

    void BindInt(SliderInt s, Label readout, string format, System.Action<int> write)
    {
        if (s == null) return;
        s.RegisterValueChangedCallback(e =>
        {
            // The readout follows the slider before the suppress check, so the label stays in step
            // even when the write is skipped; format "0" turns 3 into "3", and "F2" in BindFloat
            // turns 1.5 into "1.50".
            if (readout != null) readout.text = e.newValue.ToString(format);
            if (suppress) return;
            write(e.newValue); MarkStale();
        });
    }

    void BindFloat(Slider s, Label readout, string format, System.Action<float> write)
    {
        if (s == null) return;
        s.RegisterValueChangedCallback(e =>
        {
            if (readout != null) readout.text = e.newValue.ToString(format);
            if (suppress) return;
            write(e.newValue); MarkStale();
        });
    }

    // -------------------------------------------------------------------------
    // Model -> view
    // -------------------------------------------------------------------------

    public void Refresh()
    {
        // SetValueWithoutNotify raises no change event, and the segmented controls' onChange
        // checks this flag too, so nothing in this pass writes to the model.
        suppress = true;

        PhotoParams p = Params();
        SetToggle(flattenToggle, p.global.flatten);
        // The stored pre-blur is passed through Mathf.RoundToInt for the integer slider, so a
        // stored 2.6 would show as 3.
        SetInt(preBlurSlider, preBlurValue, Mathf.RoundToInt(p.global.preBlur), "0");
        SetFloat(preBlurAmountSlider, preBlurAmountValue, p.global.preBlurAmount, "F2");

        SetFloat(maxHeightSlider, maxHeightValue, p.height.maxHeight, "F2");
        SetFloat(detiltAmountSlider, detiltAmountValue, p.height.detiltAmount, "F2");
        SetToggle(heightInvertToggle, p.height.invert);
        if (detiltSeg != null) detiltSeg.SetValue(p.height.detilt);

        // Without a builder the mesh controls keep whatever they last showed.
        if (meshBuilder != null)
        {
            // Builder numbers are turned into strings to match the option values, such as "512" or
            // "2048".
            if (tessSeg != null) tessSeg.SetValue(meshBuilder.tessellation.ToString());
            if (paintResSeg != null) paintResSeg.SetValue(meshBuilder.paintResolution.ToString());

            SetInt(borderSlider, borderValue, meshBuilder.borderFlattenCells, "0");
            SetToggle(oneSidedToggle, meshBuilder.oneSidedRelief);
            SetToggle(flipReliefToggle, meshBuilder.invertHeight);

            SetToggle(cutStretchToggle, meshBuilder.cutStretchedTriangles);
            SetFloat(cutSlopeSlider, cutSlopeValue, meshBuilder.stretchCutSlope, "F2");
            SetFloat(cutRefSlider, cutRefValue, meshBuilder.stretchCutReferenceHeight, "F2");
        }

        suppress = false;

        // The notes run after suppress is cleared; they only read the builder and write labels.
        RefreshTessNote();
        RefreshCutRows();
        RefreshStateNote();
    }

    void SetToggle(Toggle t, bool value)
    {
        if (t == null) return;
        t.SetValueWithoutNotify(value);
        // No change event fires after SetValueWithoutNotify, so the checkbox styling is redrawn
        // here explicitly.
        CheckboxToggle.Refresh(t, theme);
    }

    void SetInt(SliderInt s, Label readout, int value, string format)
    {
        if (s != null) s.SetValueWithoutNotify(value);
        if (readout != null) readout.text = value.ToString(format);
    }

    void SetFloat(Slider s, Label readout, float value, string format)
    {
        if (s != null) s.SetValueWithoutNotify(value);
        if (readout != null) readout.text = value.ToString(format);
    }

    void RefreshTessNote()
    {
        if (tessNote == null) return;
        if (meshBuilder == null) { tessNote.text = ""; return; }
        // A count of zero or less gets the generic text; a positive count such as 65536 is shown
        // as "About 65,536 vertices." in a culture that groups digits with commas.
        int predicted = meshBuilder.PredictedVertexCount();
        tessNote.text = predicted > 0
            ? "About " + predicted.ToString("N0") + " vertices. Cost rises with the SQUARE of this."
            : "Vertices along the longest edge. Cost rises with the SQUARE of this.";
    }

    void RefreshCutRows()
    {
        // The slope and reference rows show only when a builder exists and cutting is on.
        bool on = meshBuilder != null && meshBuilder.cutStretchedTriangles;
        if (cutParams != null)
            cutParams.style.display = on ? DisplayStyle.Flex : DisplayStyle.None;

        if (cutStretchNote != null)
        {
            // Statistics appear only after a build counted triangles, so a "0 of 0" line is never
            // shown.
            if (on && meshBuilder != null && meshBuilder.lastTotalTriangles > 0)
                cutStretchNote.text = "Last build dropped " + meshBuilder.lastCutTriangles.ToString("N0")
                    + " of " + meshBuilder.lastTotalTriangles.ToString("N0") + " triangles.";
            else
                cutStretchNote.text = "Leaves out the triangles that smear across a depth edge, turning the sheet into cut-out flats floating at different depths.";
        }
    }

    // Says which mesh these sliders are editing and what pressing Rebuild will do
    // to it.
    void RefreshStateNote()
    {
        if (stateNote == null) return;
        // Whether a mesh is loaded picks the message; Refresh re-checks it after every build.
        bool loaded = meshBuilder != null && meshBuilder.HasMesh();
        stateNote.text = loaded
            ? "Editing the loaded photo mesh. Press Rebuild Mesh to see any change."
            : "No photo mesh yet. These settings apply to the next one you build.";
    }

    void MarkStale()
    {
        // Called from every change callback outside Refresh; the wording depends on whether a mesh
        // exists to be out of date.
        if (rebuildNote == null) return;
        bool loaded = meshBuilder != null && meshBuilder.HasMesh();
        rebuildNote.text = loaded
            ? "Changed. The model on screen is still the OLD build - press Rebuild Mesh."
            : "Nothing above takes effect until a mesh is built.";
    }

    // -------------------------------------------------------------------------
    // Build
    // -------------------------------------------------------------------------

    // Rebuilds through the settings panel when there is one, otherwise through the
    // window's current settings.
    public void Rebuild()
    {
        // Both references are required even though the settings-panel path uses only the panel.
        if (meshBuilder == null || photoMeshWindow == null)
        {
            Report("Nothing to rebuild - open Settings > PHOTOPBR > Photo To Mesh first.");
            return;
        }
        // Without a photo mesh there is nothing to rebuild; the settings wait for
        // the next build.
        if (!meshBuilder.HasMesh())
        {
            Report("No photo mesh loaded. These settings will be used the next time you build one.");
            return;
        }

        if (settingsPanel != null)
        {
            // Unless the user set the reference, let the builder measure it from
            // the photo.
            settingsPanel.RebuildFromSettings(!cutRefUserSet);
        }
        else
        {
            // Used only when no settings panel is assigned; the window builds from its own current
            // settings.
            photoMeshWindow.GenerateWithCurrentSettings();
        }

        // Re-reads the builder so the controls and notes show what the build used, then the
        // rebuild note is overwritten to report success.
        Refresh();
        if (rebuildNote != null) rebuildNote.text = "Rebuilt with the settings above.";
    }

    static int ParseInt(string s, int fallback)
    {
        int v;
        // Any string TryParse rejects, such as "abc" or null, yields the fallback.
        return int.TryParse(s, out v) ? v : fallback;
    }

    void Report(string message)
    {
        // Each message is logged as a warning and, when a status bar is assigned, shown there too.
        Debug.LogWarning("[PhotoMeshSidebar] " + message);
        if (statusBar != null) statusBar.SetStatus(message);
    }
}
