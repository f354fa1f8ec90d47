/*
 * LabChoice pairs a stored value with its on-screen label. LabFactoryManager is the abstract base
 * of a lab: a subclass's Declare fills the knob, page, preset and map-kind lists, and EnsureReady
 * then loads settings from prefs under prefsPrefix. RollSeed, ApplyPreset and GenerateMap call
 * EnsureReady first, so Declare has always run before they touch settings. GenerateMap passes a
 * clone of the settings to Render and the job to Map, then flips the top-down pixels into a
 * texture.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using JalnoNor.TextureFactory;

namespace JalnoNor.LabFactory
{
    // One choice in a dropdown: a stored value plus the label on screen.
    public class LabChoice
    {
        public string value = "";
        public string label = "";
        public LabChoice(string value, string label) { this.value = value; this.label = label; }
    }

    // Base of a lab: declares its knobs, renders a job from settings and turns it into maps.
    public abstract class LabFactoryManager : MonoBehaviour
    {
        public string title = "Lab Factory";
        public string prefsPrefix = "smp.labfactory.";
        public string shortName = "Lab";
        public string presetsNote = "A preset only sets the controls on the other pages. Change anything after and you are on your own settings.";

        public List<LabKnob> knobs = new List<LabKnob>();
        public List<string> pages = new List<string>();
        public List<LabPreset> presets = new List<LabPreset>();
        public List<LabChoice> presetGroups = new List<LabChoice>();
        public List<LabChoice> mapKinds = new List<LabChoice>();
        public HashSet<string> remapOnly = new HashSet<string>();
        public List<string> keepOnPreset = new List<string>();
        public string modelPage = "";

        public LabSettings settings;
        public int outputSize = 1024;
        public string presetLabel = "";
        public bool ready;

        // --- What a lab must provide ----------------------------------------------------------------

        protected abstract void Declare();
        /// <summary>
        /// A null job makes GenerateMap return null instead of a texture.
        /// </summary>
        public abstract LabJob Render(LabSettings s, int size);                 // size x size, render order
        public abstract Color32[] Map(LabJob job, string kind);                 // top-down

        // Optional swatch colours for a knob value; none by default.
        public virtual List<Color32> Swatch(string knobKey, string value) { return null; }

        public virtual string Describe(LabJob job)
        {
            // Default description reads the integer "seed" setting, for example "Seed 4821".
            return "Seed " + job.s.Int("seed");
        }

        void Awake() { EnsureReady(); }

        public void EnsureReady()
        {
            // The ready flag makes Declare and the prefs load run once per instance; Load needs
            // the declared knobs, so Declare must come first.
            if (ready) return;
            Declare();
            settings = LabSettings.Load(prefsPrefix, knobs);
            ready = true;
        }

        public void Save()
        {
            if (settings != null) settings.Save(prefsPrefix, knobs);
        }

        public LabKnob Knob(string key)
        {
            for (int i = 0; i < knobs.Count; i++)
                if (knobs[i].key == key) return knobs[i];
            return null;
        }

        public void RollSeed()
        {
            EnsureReady();
            // The integer Range excludes its upper bound, so seeds fall in 1 to 99998.
            settings.Set("seed", UnityEngine.Random.Range(1, 99999));
        }

        public void ApplyPreset(int index)
        {
            EnsureReady();
            // An out-of-range index changes neither the settings nor presetLabel.
            if (index < 0 || index >= presets.Count) return;
            settings = PresetSettings(index, settings);
            presetLabel = presets[index].label;
        }

        public LabSettings PresetSettings(int index, LabSettings cur)
        {
            // Starting from defaults resets every knob the preset leaves out; preset keys that
            // name no declared knob are dropped.
            LabSettings ns = LabSettings.Defaults(knobs);
            LabPreset pr = presets[index];
            foreach (var kv in pr.num)  if (Knob(kv.Key) != null) ns.num[kv.Key] = kv.Value;
            foreach (var kv in pr.text) if (Knob(kv.Key) != null) ns.text[kv.Key] = kv.Value;

            // Keys in keepOnPreset carry their current values over the preset's values, in both
            // the number and text maps.
            if (cur != null)
                for (int i = 0; i < keepOnPreset.Count; i++)
                {
                    string k = keepOnPreset[i];
                    if (cur.num.ContainsKey(k))  ns.num[k] = cur.num[k];
                    if (cur.text.ContainsKey(k)) ns.text[k] = cur.text[k];
                }

            // The current page is kept, so applying a preset does not move the window to another
            // page.
            if (cur != null) ns.page = cur.page;
            return ns;
        }

        /// <summary>
        /// Two settings that differ only in remapOnly knobs give the same key.
        /// </summary>
        public string RenderKey(LabSettings s) { return s.KeyExcept(remapOnly); }

        // Top-down pixels -> a square RGBA32 Texture2D laid out bottom-up.
        public Texture2D PixelsToTexture(Color32[] topDown, int size, string name)
        {
            if (topDown == null) return null;
            // Map returns rows top-down, but Texture2D pixel data starts at the bottom row, so
            // rows are flipped first.
            return TfField.MakeTexture(TfColorMap.FlipRows(topDown, size, size), size, size, name);
        }

        public Texture2D GenerateMap(string kind, int size)
        {
            EnsureReady();
            LabJob job = Render(settings.Clone(), size);
            if (job == null) return null;
            return PixelsToTexture(Map(job, kind), size, title + " " + kind);
        }

        public string MapLabel(string kind)
        {
            for (int i = 0; i < mapKinds.Count; i++)
                if (mapKinds[i].value == kind) return mapKinds[i].label;
            // An unknown kind falls back to the raw kind string as its label.
            return kind;
        }

        // What the Textures library calls the tile, and what a PNG is named for.
        public virtual string OutputName()
        {
            // presetLabel is set by ApplyPreset; until a preset is applied the short name is used.
            if (!string.IsNullOrEmpty(presetLabel)) return presetLabel;
            return shortName;
        }
    }
}
