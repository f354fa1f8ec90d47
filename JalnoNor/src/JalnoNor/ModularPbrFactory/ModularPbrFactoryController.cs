/*
 * Holds one PBR material being assembled for export as a .mpbr pack: eight texture slots plus
 * name, author, license and origin metadata, and a preview texture. Slots are filled by
 * ModularPbrSetReader (from a picked file, a folder or one file per slot), by hand-cleared slots,
 * or by ModularPbrMapMaker running in a coroutine that derives missing maps from Color. Each load,
 * make or clear ends in RebuildPreview so the thumbnail follows the slots. Saving builds entries
 * (preview first, then filled slots) and metadata, writes them with MpbrWriter and reopens the
 * file to describe it; temporary packs feed the library and model import, and Batch reuses the
 * same slots for one folder after another.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using JalnoNor.PBR.Mpbr;
using TriLibCore.SFB;
using UnityEngine;
using UnityEngine.UIElements;

namespace JalnoNor.ModularPbrFactory
{
    public class ModularPbrFactoryController : MonoBehaviour
    {
        /// <summary>
        /// Scene references; referenceController and uiDocument are only consulted by ResolveHost
        /// to find a host element, and personalLibrary and materialFolderImporter are looked up in
        /// the scene when left empty.
        /// </summary>
        public UIDocument uiDocument;
        public ReferenceImageController referenceController;
        public PersonalLibrary personalLibrary;
        public MaterialFolderImporter materialFolderImporter;
        public ModularPbrFactoryWindow window;
        /// <summary>
        /// The overlay element the window attaches to; once set, ResolveHost keeps it.
        /// </summary>
        public VisualElement host;

        public const string Tool = "JalnoNor ModularPBR Factory";

        /// <summary>
        /// Tags and Labels are parallel arrays: entry i of one names the same map as entry i of the
        /// other, so both must keep the same length and order.
        /// </summary>
        public static readonly string[] Tags = { "color", "normal", "metal", "rough", "ao", "height", "opacity", "emissive" };
        public static readonly string[] Labels = { "Color", "Normal", "Metal", "Rough", "AO", "Height", "Opacity", "Emissive" };

        /// <summary>
        /// After EnsureSlots, one slot per entry of Tags in the same order; other code finds them
        /// by tag through Slot.
        /// </summary>
        public List<ModularPbrSlot> slots = new List<ModularPbrSlot>();
        public string setName = "";
        public string author = "";
        public string license = "";
        public string origin = "";
        public string sourceDescription = "";
        /// <summary>
        /// Path of an author-chosen thumbnail image; empty means the lit-sphere preview is used.
        /// </summary>
        public string previewFile = "";
        /// <summary>
        /// When set, BuildEntries stores the Color and Emissive maps as JPEG even if they came in
        /// as PNG or were made here.
        /// </summary>
        public bool colorAsJpeg;
        /// <summary>
        /// The thumbnail texture owned by this component; it is destroyed whenever it is replaced,
        /// in ClearAll and in OnDestroy.
        /// </summary>
        public Texture2D preview;
        /// <summary>
        /// Set only by a successful MpbrWriter write inside SaveTo, so WriteTempPack and Batch
        /// compare it with the target path to learn whether a save happened.
        /// </summary>
        public string lastSavedPath = "";
        public long lastSavedBytes;
        public string lastReport = "";
        /// <summary>
        /// Reset at the start of every Batch call and summed there.
        /// </summary>
        public int batchWritten, batchSkipped;

        void Awake()
        {
            // Slots are created on Awake so UI calls made before any load still find all eight.
            EnsureSlots();
        }

        void OnDestroy()
        {
            for (int i = 0; i < slots.Count; i++)
                if (slots[i] != null) slots[i].Clear();
            if (preview != null) Destroy(preview);
        }

        public void EnsureSlots()
        {
            // The count is the only check: a list that already has eight entries is kept as it
            // stands, otherwise it is rebuilt from Tags and Labels.
            if (slots.Count == Tags.Length) return;
            slots.Clear();
            for (int i = 0; i < Tags.Length; i++)
            {
                var s = new ModularPbrSlot { tag = Tags[i], label = Labels[i] };
                // Color and Emissive are marked non-linear (sRGB picture data); Normal, Metal,
                // Rough, AO, Height and Opacity hold linear data.
                s.linear = Tags[i] != "color" && Tags[i] != "emissive";
                slots.Add(s);
            }
        }

        /// <summary>
        /// Linear search by exact, case-sensitive tag; an unknown tag such as "gloss" returns null,
        /// which callers turn into an empty message.
        /// </summary>
        public ModularPbrSlot Slot(string tag)
        {
            EnsureSlots();
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].tag == tag) return slots[i];
            return null;
        }

        /// <summary>
        /// Zero filled slots is the gate for Save, SaveToLibrary, UseOnModel and the sphere
        /// preview.
        /// </summary>
        public int FilledCount()
        {
            int n = 0;
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].Filled) n++;
            return n;
        }

        /// <summary>A new material: drop every slot.</summary>
        public void ClearAll()
        {
            EnsureSlots();
            for (int i = 0; i < slots.Count; i++) slots[i].Clear();
            // Author and license are left as they are, so they carry over to the next material.
            setName = ""; sourceDescription = ""; previewFile = ""; origin = "";
            if (preview != null) { Destroy(preview); preview = null; }
        }

        // -- the window --

        public bool IsWindowOpen()
        {
            // A window that was never created counts as closed.
            return window != null && !window.hidden;
        }

        public void OpenWindow()
        {
            EnsureSlots();
            ResolveHost();
            // Without a host the window cannot be placed, so nothing is created and the error is
            // only logged.
            if (host == null)
            {
                Debug.LogError("[ModularPbrFactory] No viewport-overlay host.");
                return;
            }
            // The first open creates the window as a child object of this one and lets Setup build
            // it; later opens only show the existing one.
            if (window == null)
            {
                var wgo = new GameObject("ModularPbrFactoryWindow");
                wgo.transform.SetParent(transform, false);
                window = wgo.AddComponent<ModularPbrFactoryWindow>();
                window.Setup(this, host);
            }
            else window.Show();
        }

        public void HideWindow()
        {
            if (window != null) window.HideVisual();
        }

        /// <summary>
        /// Order of preference: the reference controller's host, then an element named
        /// "viewport-overlay" under the UIDocument root; an already set host is never replaced.
        /// </summary>
        void ResolveHost()
        {
            if (host != null) return;
            if (referenceController != null && referenceController.Host != null)
                host = referenceController.Host;
            else if (uiDocument != null && uiDocument.rootVisualElement != null)
                host = uiDocument.rootVisualElement.Q("viewport-overlay");
        }

        // -- loading --

        /// <summary>Open any map of a set; its siblings follow.</summary>
        public string PickSet()
        {
            var sel = NativeDialogs.OpenFilePanel("Pick any one map of a PBR set (its other maps beside it come too)",
                                                  ImageDialogFolder.Start(), ImageFileExtensions.Filters("PBR maps"), false);
            // A cancelled dialog or an entry without data returns an empty message.
            if (sel == null || sel.Count == 0 || !sel[0].HasData) return "";
            return LoadSet(sel[0].Name);
        }

        public string LoadSet(string picked)
        {
            // The reader fills the slots directly on this controller; its report is a static
            // field, so it is copied right after the call.
            bool ok = ModularPbrSetReader.FromPick(this, picked);
            lastReport = ModularPbrSetReader.lastReport;
            Debug.Log("[ModularPbrFactory] Load " + picked + "\n" + lastReport);
            // The preview is rebuilt even when the read failed, so whatever did load still shows.
            RebuildPreview();
            if (!ok) return "Nothing could be read from " + Path.GetFileName(picked) + ".";
            return Loaded();
        }

        public string PickFolder()
        {
            string folder = ModernFolderPicker.PickFolder("Folder holding one PBR set", ImageDialogFolder.Start());
            if (string.IsNullOrEmpty(folder)) return "";
            return LoadFolder(folder);
        }

        public string LoadFolder(string folder)
        {
            bool ok = ModularPbrSetReader.FromFolder(this, folder);
            lastReport = ModularPbrSetReader.lastReport;
            Debug.Log("[ModularPbrFactory] Load folder " + folder + "\n" + lastReport);
            RebuildPreview();
            // For a folder the reader's own report explains the failure, rather than a fixed
            // message.
            if (!ok) return lastReport.Trim();
            return Loaded();
        }

        /// <summary>
        /// Builds the summary from the labels of filled slots in tag order, e.g. Color, Normal and
        /// Rough filled in set "Bricks" gives Loaded "Bricks": Color, Normal, Rough.
        /// </summary>
        string Loaded()
        {
            string parts = "";
            for (int i = 0; i < slots.Count; i++)
                if (slots[i].Filled) parts += (parts.Length > 0 ? ", " : "") + slots[i].label;
            return "Loaded \"" + setName + "\": " + parts + ".";
        }

        /// <summary>Fill one slot by hand - a shader the importer does not know, a
        /// map from somewhere else, a roughness pulled out of a gloss one.</summary>
        public string PickSlot(string tag)
        {
            ModularPbrSlot s = Slot(tag);
            if (s == null) return "";
            var sel = NativeDialogs.OpenFilePanel("The " + s.label + " map",
                                                  ImageDialogFolder.Start(),
                                                  ImageFileExtensions.Filters(s.label + " map"), false);
            if (sel == null || sel.Count == 0 || !sel[0].HasData) return "";
            bool ok = ModularPbrSetReader.IntoSlot(this, s, sel[0].Name);
            // A slot filled by hand names the set after that file only when no name exists yet.
            if (string.IsNullOrEmpty(setName)) setName = Path.GetFileNameWithoutExtension(sel[0].Name);
            RebuildPreview();
            if (!ok) return s.label + ": that file could not be read.";
            // The slot's note, when the reader left one, is shown in brackets after the file name.
            return s.label + ": " + Path.GetFileName(sel[0].Name) + (s.note.Length > 0 ? " (" + s.note + ")" : "") + ".";
        }

        public string ClearSlot(string tag)
        {
            ModularPbrSlot s = Slot(tag);
            // Unknown tags and slots that are already empty return an empty message with nothing
            // changed.
            if (s == null || !s.Filled) return "";
            s.Clear();
            RebuildPreview();
            return s.label + " cleared - it will not be in the pack.";
        }

        /// <summary>The thumbnail: the author's own picture if there is one,
        /// otherwise the loaded material lit on a sphere.</summary>
        public void RebuildPreview()
        {
            // A chosen image wins when the file exists and loads; if it is missing or fails to
            // load, the code falls through to the sphere preview below.
            if (previewFile.Length > 0 && File.Exists(previewFile))
            {
                Texture2D t = ImageFileLoader.Load(previewFile);
                if (t != null)
                {
                    if (preview != null) Destroy(preview);
                    preview = FitPreview(t);
                    return;
                }
            }
            if (preview != null) { Destroy(preview); preview = null; }
            // With nothing filled there is no sphere to render, and preview stays null.
            if (FilledCount() == 0) return;
            preview = ModularPbrPreview.Sphere(this);
        }

        /// <summary>Choose the thumbnail image; "" puts the sphere preview back.</summary>
        public void SetPreviewImage(string file)
        {
            // Only records the choice; callers run RebuildPreview afterwards.
            previewFile = string.IsNullOrEmpty(file) ? "" : file;
        }

        public string PickPreviewImage()
        {
            var sel = NativeDialogs.OpenFilePanel("Preview image for the pack",
                                                  ImageDialogFolder.Start(),
                                                  ImageFileExtensions.Filters("Images"), false);
            if (sel == null || sel.Count == 0 || !sel[0].HasData) return "";
            SetPreviewImage(sel[0].Name);
            RebuildPreview();
            return "Preview: " + Path.GetFileName(sel[0].Name) + ".";
        }

        public string UseSpherePreview()
        {
            SetPreviewImage("");
            RebuildPreview();
            return "Preview: the material on a lit sphere.";
        }

        /// <summary>
        /// Shrinks to at most 512 pixels on the longest side, keeping aspect: a 2048 x 1024 image
        /// gives k = 0.25 and a 512 x 256 result. Images already 512 or smaller are returned as
        /// they are; otherwise the input texture is destroyed and a new one returned.
        /// </summary>
        static Texture2D FitPreview(Texture2D t)
        {
            int longest = Mathf.Max(t.width, t.height);
            if (longest <= 512)
                return t;
            float k = 512f / longest;
            int w = Mathf.Max(1, Mathf.RoundToInt(t.width * k));
            int h = Mathf.Max(1, Mathf.RoundToInt(t.height * k));
            // The resize goes through a temporary sRGB render texture; the previously active
            // render texture is restored and the temporary one released before returning.
            var rt = RenderTexture.GetTemporary(w, h, 0, RenderTextureFormat.ARGB32, RenderTextureReadWrite.sRGB);
            Graphics.Blit(t, rt);
            var prev = RenderTexture.active;
            RenderTexture.active = rt;
            var small = new Texture2D(w, h, TextureFormat.RGBA32, false);
            small.ReadPixels(new Rect(0, 0, w, h), 0, 0);
            small.Apply(false, false);
            RenderTexture.active = prev;
            RenderTexture.ReleaseTemporary(rt);
            Destroy(t);
            return small;
        }

        // -- writing --

        /// <summary>Keep what came in as it came in - a JPEG as a JPEG, so a pack
        /// off the net is not grown by a disc-sized PNG - unless the pack is being
        /// told to expect opaque colour ("Color as JPEG"). Any map off the screen
        /// or out of Make is encoded.</summary>
        public string Save()
        {
            if (FilledCount() == 0)
                return "Load a PBR set first (Load a PBR Set... or Load a Folder...).";
            // The suggested name passes through SafeFileName, falling back to "Material" when the
            // set has no name.
            string suggest = SafeFileName(string.IsNullOrEmpty(setName) ? "Material" : setName);
            var item = NativeDialogs.SaveFilePanel("Save the ModularPBR pack",
                                                   FolderRouter.Start(FolderPurpose.ExportTexture),
                                                   suggest, new[] { new ExtensionFilter("ModularPBR pack", "mpbr") });
            if (item == null || string.IsNullOrEmpty(item.Name)) return "";
            string path = item.Name;
            // The extension test ignores case, so "Bricks.MPBR" is kept as typed and "Bricks"
            // becomes "Bricks.mpbr".
            if (!path.EndsWith(".mpbr", StringComparison.OrdinalIgnoreCase))
                path += ".mpbr";
            // Remembers the folder so the next export dialog starts there.
            FolderRouter.RecordUse(FolderPurpose.ExportTexture, path);
            return SaveTo(path);
        }

        public string SaveTo(string path)
        {
            string error;
            // A null list means an encode failure or nothing to pack, and error holds the message.
            var entries = BuildEntries(out error);
            if (entries == null) return error;
            if (!MpbrWriter.Write(path, BuildMeta(), entries, out error)) return error;
            lastSavedPath = path;
            // A size that cannot be read is reported as 0 KB rather than failing the save.
            try { lastSavedBytes = new FileInfo(path).Length; } catch (Exception) { lastSavedBytes = 0; }

            // read it straight back
            string err2;
            // The pack is reopened to confirm it parses and to describe its contents;
            // lastSavedPath is already set by then, so callers still count an unreadable pack as
            // written.
            MpbrFile back = MpbrFile.Open(path, out err2);
            if (back == null) return "Saved " + Path.GetFileName(path) + ", but it would not read back: " + err2;
            return "Saved " + Path.GetFileName(path) + " (" + MB(lastSavedBytes) + ", " + entries.Count
                 + " entries): " + back.Describe();
        }

        /// <summary>The `meta` blob: author, license, origin, when it was made.</summary>
        public List<KeyValuePair<string, string>> BuildMeta()
        {
            // Name is always present (defaulting to "Material"); origin, author and license are
            // added only when non-empty; created uses the local date.
            var meta = new List<KeyValuePair<string, string>>();
            meta.Add(new KeyValuePair<string, string>("name", string.IsNullOrEmpty(setName) ? "Material" : setName));
            if (!string.IsNullOrEmpty(origin)) meta.Add(new KeyValuePair<string, string>("origin", origin));
            if (!string.IsNullOrEmpty(author)) meta.Add(new KeyValuePair<string, string>("author", author));
            if (!string.IsNullOrEmpty(license)) meta.Add(new KeyValuePair<string, string>("license", license));
            meta.Add(new KeyValuePair<string, string>("created", DateTime.Now.ToString("yyyy-MM-dd")));
            meta.Add(new KeyValuePair<string, string>("tool", "JalnoNor ModularPBR Factory " + Application.version));
            return meta;
        }

        public List<MpbrWriteEntry> BuildEntries(out string error)
        {
            error = "";
            var entries = new List<MpbrWriteEntry>();
            // The thumbnail first, so a host reads it before it has walked a map.
            if (preview == null)
                RebuildPreview();
            if (preview != null)
            {
                var pe = new MpbrWriteEntry();
                pe.tag = "preview";
                pe.codec = "jpeg";
                pe.colorSpace = 1;
                pe.width = preview.width;
                pe.height = preview.height;
                // The thumbnail is always stored as a JPEG at quality 95, whatever its source.
                pe.data = preview.EncodeToJPG(95);
                entries.Add(pe);
            }
            for (int i = 0; i < slots.Count; i++)
            {
                ModularPbrSlot s = slots[i];
                if (!s.Filled) continue;
                var e = new MpbrWriteEntry();
                e.tag = s.tag;
                e.colorSpace = MpbrWriter.ColorSpaceOf(s.tag);
                e.width = s.tex.width;
                e.height = s.tex.height;
                // Codec choice, for example: a JPEG Color map is kept as JPEG bytes; a PNG map of
                // any slot keeps its PNG bytes; a JPEG Normal or a made map without raw bytes is
                // re-encoded as PNG; with colorAsJpeg on, Color and Emissive become JPEG.
                bool opaqueColour = s.tag == "color" || s.tag == "emissive";
                if (opaqueColour && colorAsJpeg)
                {
                    if (s.rawBytes != null && s.rawCodec == "jpeg")
                    { e.codec = "jpeg"; e.data = s.rawBytes; }
                    else
                    { e.codec = "jpeg"; e.data = EncodeOpaqueJpg(s.tex); }
                }
                else if (s.rawBytes != null
                         && (s.rawCodec == "png"
                             || (opaqueColour && s.rawCodec == "jpeg")))
                {
                    e.codec = s.rawCodec;
                    e.data = s.rawBytes;
                }
                else
                {
                    e.codec = "png";
                    e.data = s.tex.EncodeToPNG();
                }
                // One map that fails to encode aborts the whole pack, not just that entry.
                if (e.data == null || e.data.Length == 0)
                { error = "Could not encode the " + s.label + " map."; return null; }
                entries.Add(e);
            }
            // The preview is always added first, so checking entries[0] tells a preview-only list
            // apart from one that holds maps.
            if (entries.Count == 0 || (entries.Count == 1 && entries[0].tag == "preview"))
            { error = "Nothing to pack: every slot is empty."; return null; }
            return entries;
        }

        /// <summary>
        /// Encoded at the top JPEG quality, 100.
        /// </summary>
        static byte[] EncodeOpaqueJpg(Texture2D t)
        {
            // Alpha is presumed off when this option is on; a JPEG drops it.
            return t.EncodeToJPG(100);
        }

        // -- making the missing maps --

        public float bumpStrength = 1.5f;
        /// <summary>
        /// Range for bumpStrength, enforced by SetBump: SetBump(8) stores 5 and SetBump(0.1) stores
        /// 0.25.
        /// </summary>
        public const float MinBump = 0.25f;
        public const float MaxBump = 5f;

        /// <summary>Slider dragging: remember it, and re-make the normal.</summary>
        public string SetBump(float v)
        {
            bumpStrength = Mathf.Clamp(v, MinBump, MaxBump);
            ModularPbrSlot n = Slot("normal");
            // A filled Normal with no sourcePath is re-made at the new strength at once; one with
            // a sourcePath is left alone and the value waits for the next make.
            if (n != null && n.Filled && string.IsNullOrEmpty(n.sourcePath))
                return MakeSlot("normal");
            return "Bump " + bumpStrength.ToString("0.00") + "x - used the next time a Normal is made.";
        }

        /// <summary>Fill every empty slot there is a way to make, from Color.</summary>
        public string MakeMissing()
        {
            // Asks the maker for every tag it can make, but only into slots that are empty.
            return StartMake(new List<string>(ModularPbrMapMaker.MakeableTags), true);
        }

        /// <summary>Make one map outright, replacing what is there.</summary>
        public string MakeSlot(string tag)
        {
            // A single tag with onlyEmpty off, so a filled slot is overwritten.
            var tags = new List<string>();
            tags.Add(tag);
            return StartMake(tags, false);
        }

        string StartMake(List<string> tags, bool onlyEmpty)
        {
            // The making flag keeps a second coroutine from starting while one is running.
            if (making) return "Already making maps - one moment.";
            ModularPbrSlot d = Slot("color");
            // Every made map is derived from Color, so Color must be filled first.
            if (d == null || !d.Filled)
                return "Load a Color map (or any picture) first - the other maps are made from it.";
            StartCoroutine(MakeRoutine(tags, onlyEmpty));
            // Returns at once; the real outcome reaches the window later through ShowResult.
            return "Making maps from " + d.tex.width + " x " + d.tex.height + " Color...";
        }

        public bool making;

        IEnumerator MakeRoutine(List<string> tags, bool onlyEmpty)
        {
            // Set before the waits so calls made during them are refused.
            making = true;
            // two frames: one to put the "Making..." on the screen, one to let
            // the renderer wake up before the first pass goes in.
            yield return null;
            yield return null;
            string msg;
            try
            {
                float t = Time.realtimeSinceStartup;
                // Make returns how many maps it wrote; its report is copied from a static field.
                int n = ModularPbrMapMaker.Make(this, tags, onlyEmpty);
                float took = Time.realtimeSinceStartup - t;
                lastReport = ModularPbrMapMaker.lastReport;
                Debug.Log("[ModularPbrFactory] Make (" + took.ToString("0.0") + " s)\n" + lastReport);
                if (n > 0)
                {
                    RebuildPreview();
                    // Report lines are joined with commas into one message, e.g. two maps made in
                    // 3.2 s gives "Made 2 maps in 3.2 s: ...".
                    msg = "Made " + n + " map" + (n == 1 ? "" : "s") + " in " + took.ToString("0.0")
                        + " s: " + lastReport.Trim().Replace("\n", ", ") + ".";
                }
                else msg = lastReport.Trim();
            }
            catch (Exception e)
            {
                // The exception is caught and logged, so making is always reset below and a
                // message is still produced.
                Debug.LogError("[ModularPbrFactory] Make failed: " + e);
                msg = "Making the maps failed: " + e.Message;
            }
            making = false;
            // With no window the result is only in the log.
            if (window != null) window.ShowResult(msg);
        }

        // -- into the library / onto the model --

        /// <summary>Write the set as a real .mpbr and put it in My Library.</summary>
        public string SaveToLibrary()
        {
            if (FilledCount() == 0) return "Load a PBR set or a picture first.";
            // Looks in the scene, inactive objects included, and keeps the result in the field for
            // the next call.
            if (personalLibrary == null) personalLibrary = FindObjectOfType<PersonalLibrary>(true);
            if (personalLibrary == null) return "The Personal Library is not in this build.";
            string path;
            // The library takes a pack file path, so the set is written to a temporary pack first.
            string error = WriteTempPack(out path);
            if (error.Length > 0) return error;
            personalLibrary.EnsureLoaded();
            // The current preview texture goes along as the library item's thumbnail.
            var item = personalLibrary.AddMaterialPack(path,
                string.IsNullOrEmpty(setName) ? "Material" : setName, preview);
            if (item == null) return personalLibrary.lastError;
            return "\"" + item.name + "\" is in My Library (Library tab, PBR Materials). Click it there to put it on the model.";
        }

        public string UseOnModel()
        {
            if (FilledCount() == 0) return "Load a PBR set or a picture first.";
            if (materialFolderImporter == null) materialFolderImporter = FindObjectOfType<MaterialFolderImporter>(true);
            if (materialFolderImporter == null) return "The material importer is not in this build.";
            string path;
            string error = WriteTempPack(out path);
            if (error.Length > 0) return error;
            // Imports the temporary pack the same way a pack file picked from disk would be.
            materialFolderImporter.ImportPath(path);
            return "Putting \"" + setName + "\" on the model.";
        }

        string WriteTempPack(out string path)
        {
            // Temporary packs go to MaterialMaker under the temporary cache, named after the set,
            // so a later pack with the same name replaces the earlier file.
            string folder = Path.Combine(Application.temporaryCachePath, "MaterialMaker");
            path = Path.Combine(folder, SafeFileName(string.IsNullOrEmpty(setName) ? "Material" : setName) + ".mpbr");
            try { Directory.CreateDirectory(folder); }
            catch (Exception e) { return "Could not make " + folder + ": " + e.Message; }
            // lastSavedPath is cleared so success can be read from it, then restored so a
            // temporary write does not change what RevealSaved opens.
            string keepPath = lastSavedPath;
            lastSavedPath = "";
            string msg = SaveTo(path);
            bool ok = lastSavedPath == path && File.Exists(path);
            lastSavedPath = keepPath;
            if (!ok) return msg;
            // An empty string means success; otherwise SaveTo's message is returned.
            return "";
        }

        // -- batch --

        public string PickBatchFolder()
        {
            string folder = ModernFolderPicker.PickFolder("Folder of PBR set folders - each set becomes one .mpbr",
                ImageDialogFolder.Start());
            if (string.IsNullOrEmpty(folder)) return "";
            return Batch(folder, folder);
        }

        /// <summary>Every set under root becomes a <set name>.mpbr in outFolder.</summary>
        public string Batch(string root, string outFolder)
        {
            // The root itself counts as a set when it has a lead file; then each direct subfolder,
            // sorted case-insensitively, is tried. Each set is loaded into the same slots,
            // replacing the last, so the final set stays loaded afterwards.
            batchWritten = 0; batchSkipped = 0;
            List<string> sets = new List<string>();
            if (ModularPbrSetReader.LeadFile(root).Length > 0) sets.Add(root);
            try
            {
                string[] dirs = Directory.GetDirectories(root);
                Array.Sort(dirs, StringComparer.OrdinalIgnoreCase);
                sets.AddRange(dirs);
            }
            catch (Exception e) { return "Could not read " + root + ": " + e.Message; }

            System.Text.StringBuilder rep = new System.Text.StringBuilder();
            for (int i = 0; i < sets.Count; i++)
            {
                // Folders with no lead file are skipped before anything is loaded.
                if (ModularPbrSetReader.LeadFile(sets[i]).Length == 0) { batchSkipped++; continue; }
                if (!ModularPbrSetReader.FromFolder(this, sets[i])) { batchSkipped++; continue; }
                RebuildPreview();
                // The pack is named from the set name the reader assigned, passed through
                // SafeFileName.
                string file = Path.Combine(outFolder, SafeFileName(setName) + ".mpbr");
                string msg = SaveTo(file);
                // Success is judged by lastSavedPath matching this file, as set by SaveTo.
                if (lastSavedPath == file && File.Exists(file)) batchWritten++; else batchSkipped++;
                rep.Append(Path.GetFileName(sets[i])).Append(": ").Append(msg).Append('\n');
            }
            lastReport = rep.ToString();
            Debug.Log("[ModularPbrFactory] Batch " + root + "\n" + lastReport);
            // When nothing was written, one message covers both folders without a set and sets
            // that failed to save.
            if (batchWritten == 0) return "No PBR sets found in " + Path.GetFileName(root) + " or the folders inside it.";
            return "Batch: " + batchWritten + " pack" + (batchWritten == 1 ? "" : "s")
                 + " written to " + outFolder + (batchSkipped > 0 ? " (" + batchSkipped + " folder" + (batchSkipped == 1 ? "" : "s") + " had no set)" : "") + ".";
        }

        public string RevealSaved()
        {
            // Only a path saved by SaveTo that still exists on disk is revealed.
            if (string.IsNullOrEmpty(lastSavedPath) || !File.Exists(lastSavedPath))
                return "Nothing saved yet.";
            RevealInFileBrowser.Show(lastSavedPath);
            return "";
        }

        /// <summary>A stem that can be a file name.</summary>
        public static string SafeFileName(string s)
        {
            System.Text.StringBuilder sb = new System.Text.StringBuilder();
            for (int i = 0; i < s.Length && sb.Length < 80; i++)
            {
                char c = s[i];
                sb.Append(char.IsLetterOrDigit(c) || c == ' ' || c == '-' || c == '_' || c == '.' ? c : '_');
            }
            string t = sb.ToString().Trim(' ', '.');
            return t.Length > 0 ? t : "Material";
        }

        /// <summary>
        /// Below 1 MiB it shows whole KB, e.g. 500000 bytes gives "488 KB"; from 1 MiB up it shows
        /// one decimal, e.g. 1536000 bytes gives "1.5 MB".
        /// </summary>
        public static string MB(long bytes)
        {
            if (bytes < 1048576) return (bytes / 1024f).ToString("0") + " KB";
            return (bytes / 1048576f).ToString("0.0") + " MB";
        }
    }
}
