using UnityEngine;
using System.Collections.Generic;

namespace JalnoNor.PBR
{
    /// <summary>
    /// Owns the PER-SUBMESH BASE (global) MATERIAL values of the
    /// active model: metallic / rough / AO / height / albedo-tint multiplier.
    /// These are the scalars multiplied into the matching paintable maps and
    /// albedo in the SMP-PBR shader.
    ///
    /// Submesh-keyed (component-scope): the per-asset editor windows bind to
    /// whatever submesh is selected; a swap re-binds the UI, never re-keys this.
    ///
    /// ONLINE EDITING: every setter writes the new value to the submesh's
    /// painted material property and fires OnChanged — no Apply step.
    /// </summary>
    public class SubmeshBaseMaterialController : MonoBehaviour
    {
        public PaintEngine          paintEngine;
        public ModelImporter        modelImporter;
        public AppManager           appManager;
        public StatusBarController  statusBar;

        /// <summary>Raised after any base-material value changes (per-submesh
        /// dropdowns listen, to refresh).</summary>
        public event System.Action OnChanged;

        /// <summary>Fire OnChanged from a companion class (the speed-paint
        /// wear-tool preset panel) that cannot invoke it directly.</summary>
        public void RaiseChanged()
        {
            if (OnChanged != null) OnChanged();
        }

        /// <summary>
        /// Keyed by submesh index; a key exists only once something touched that submesh through
        /// GetValues, so an absent key means "never edited" and ApplyToSubmesh leaves that material
        /// alone.
        /// </summary>
        private readonly Dictionary<int, BaseMaterialValues> values =
            new Dictionary<int, BaseMaterialValues>();

        private static readonly int AlbedoBaseId    =
            Shader.PropertyToID("_AlbedoBase");
        private static readonly int MetallicBaseId  =
            Shader.PropertyToID("_MetallicBase");
        private static readonly int RoughBaseId     =
            Shader.PropertyToID("_RoughBase");
        private static readonly int AoBaseId        =
            Shader.PropertyToID("_AOBase");
        private static readonly int HeightBaseId    =
            Shader.PropertyToID("_HeightBase");

        // Submesh index -> its painted Material (resolved once per submesh).
        private readonly Dictionary<int, Material> materialCache =
            new Dictionary<int, Material>();

        public void Initialize()
        {
            if (modelImporter != null)
                modelImporter.OnModelLoaded += OnModelLoaded;
            if (appManager != null)
                appManager.OnStateChanged += OnAppStateChanged;
            if (paintEngine != null)
            {
                paintEngine.OnPaintReady        += OnPaintReady;
                paintEngine.OnSmpPbrDisplayChanged += OnPbrDisplayChanged;
            }
        }

        // SMP-PBR display flip (toolbar Diffuse<->PBR, B key, B-hold) rebinds the
        // shared shaders + rebuilds per-submesh materials: re-push the remembered
        // base-material setting onto the fresh materials, and refresh widgets.
        private void OnPbrDisplayChanged()
        {
            // Order matters: the cache must be emptied before ReapplyAll, or the values would be
            // written to the materials that the rebuild just replaced.
            InvalidateMaterialCache();
            ReapplyAll();
            RaiseChanged();
        }

        // ONLINE EDITING rides the same rebuild path: when the async SMP-PBR
        // bind lands (OnPaintReady), PaintEngine rebuilds PbrSmpMaterialPainter,
        // which creates FRESH per-submesh materials — re-push the remembered
        // base-material setting onto them.
        private void OnPaintReady()
        {
            // Same order as the display flip: clear the cache first so ReapplyAll resolves the
            // fresh materials. OnChanged is not raised here, because no value changed.
            InvalidateMaterialCache();
            ReapplyAll();
        }

        private void OnDestroy()
        {
            if (modelImporter != null)
                modelImporter.OnModelLoaded -= OnModelLoaded;
            if (appManager != null)
                appManager.OnStateChanged   -= OnAppStateChanged;
            if (paintEngine != null)
            {
                paintEngine.OnPaintReady           -= OnPaintReady;
                paintEngine.OnSmpPbrDisplayChanged -= OnPbrDisplayChanged;
            }
        }

        // New model -> the old per-submesh sets and cached materials are stale.
        private void OnModelLoaded(GameObject model)
        {
            // Values are dropped before OnChanged fires, so listeners refresh against an empty
            // set, not the previous model's submeshes.
            values.Clear();
            InvalidateMaterialCache();
            RaiseChanged();
        }

        // Re-apply remembered values whenever we drop back into editing — the
        // export/preset path rebinds PaintManagers mid-session, so the painted
        // materials may be fresh instances without our edited values.
        private void OnAppStateChanged(AppManager.AppState state)
        {
            // No edits yet means there is nothing to push, so the material lookup is skipped
            // entirely.
            if (values.Count == 0) return;
            if (state == AppManager.AppState.Painting ||
                state == AppManager.AppState.Viewing)
                ReapplyAll();
        }

        /// <summary>Live (creating on demand) base-material set for a submesh.
        /// ONLINE EDITING: mutating a set does NOT auto-apply — callers that
        /// change values in place call ApplyToSubmesh after mutation. Use
        /// PeekValues if you must avoid creating a set for an untouched
        /// submesh (UI reads do).</summary>
        public BaseMaterialValues GetValues(int submeshIndex)
        {
            BaseMaterialValues v;
            if (!values.TryGetValue(submeshIndex, out v))
            {
                v = new BaseMaterialValues();
                values[submeshIndex] = v;
            }
            return v;
        }

        /// <summary>Read-only lookup — does not create a set / apply defaults.</summary>
        public BaseMaterialValues PeekValues(int submeshIndex)
        {
            BaseMaterialValues v;
            return values.TryGetValue(submeshIndex, out v) ? v : null;
        }

        /// <summary>True when ANY submesh carries a non-default base material.</summary>
        public bool HasAnyNonDefault()
        {
            foreach (KeyValuePair<int, BaseMaterialValues> kv in values)
            {
                if (kv.Value != null && !kv.Value.IsDefault())
                    return true;
            }
            return false;
        }

        /// <summary>Snapshot of the submesh indices currently tracked (i.e. the
        /// user has edited a base-material value for).</summary>
        public List<int> TrackedIndices()
        {
            return new List<int>(values.Keys);
        }

        // -- per-scalar setters: ONLINE — write through to the painted
        //    material's *Base value immediately, then notify. --

        public void SetMetallic(int submeshIndex, float metallic)
        {
            GetValues(submeshIndex).metallic = Mathf.Clamp01(metallic);
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void SetRough(int submeshIndex, float rough)
        {
            GetValues(submeshIndex).rough = Mathf.Clamp01(rough);
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void SetAO(int submeshIndex, float ao)
        {
            GetValues(submeshIndex).ao = Mathf.Clamp01(ao);
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void SetHeight(int submeshIndex, float height)
        {
            GetValues(submeshIndex).height = Mathf.Clamp01(height);
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        public void SetAlbedoTint(int submeshIndex, Color tint)
        {
            BaseMaterialValues v = GetValues(submeshIndex);
            // Alpha is forced to 1 so the tint stays a pure colour multiplier; any alpha from the
            // picker is thrown away.
            v.albedo = new Color(tint.r, tint.g, tint.b, 1f);
            v.Clamp();
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        /// <summary>Copy a whole set (Other-Material preset blends).</summary>
        public void SetValues(int submeshIndex, BaseMaterialValues source)
        {
            if (source == null) return;
            BaseMaterialValues v = GetValues(submeshIndex);
            v.CopyFrom(source);
            v.Clamp();
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        /// <summary>Apply a preset to one submesh.</summary>
        public void ApplyPreset(int submeshIndex, BaseMaterialPreset.Kind kind)
        {
            // Apply mutates the set in place, so ApplyToSubmesh has to follow it; GetValues does
            // not write through on its own.
            BaseMaterialPreset.Apply(GetValues(submeshIndex), kind);
            ApplyToSubmesh(submeshIndex);
            if (statusBar != null)
                statusBar.SetStatus("Mesh " + (submeshIndex + 1) + " base material set to "
                                    + BaseMaterialPreset.DisplayName(kind) + ".");
            RaiseChanged();
        }

        /// <summary>Apply a preset to EVERY submesh of the model.</summary>
        public void ApplyPresetToAll(BaseMaterialPreset.Kind kind)
        {
            if (paintEngine == null) return;
            // Every index from 0 to count-1 gets a set created, so after this call TrackedIndices
            // holds every submesh, even those that were never edited.
            int count = paintEngine.GetSubmeshCount();
            for (int i = 0; i < count; i++)
            {
                BaseMaterialPreset.Apply(GetValues(i), kind);
                ApplyToSubmesh(i);
            }
            if (statusBar != null)
                statusBar.SetStatus("Whole model set to " + BaseMaterialPreset.DisplayName(kind)
                                    + " (" + count + " meshes).");
            RaiseChanged();
        }

        /// <summary>Reset one submesh to neutral defaults (albedo tint white)
        /// and re-apply.</summary>
        public void ResetSubmesh(int submeshIndex)
        {
            // Copying a fresh default set keeps the same object instance, so any caller holding a
            // reference to it sees the reset. The key stays tracked.
            GetValues(submeshIndex).CopyFrom(new BaseMaterialValues());
            ApplyToSubmesh(submeshIndex);
            RaiseChanged();
        }

        /// <summary>Re-apply every remembered submesh set.</summary>
        public void ReapplyAll()
        {
            foreach (KeyValuePair<int, BaseMaterialValues> kv in values)
                ApplyToSubmesh(kv.Key);
        }

        /// <summary>Push the remembered values of one submesh onto its painted
        /// material (nothing happens for a submesh never edited).</summary>
        public void ApplyToSubmesh(int submeshIndex)
        {
            Material mat = GetSubmeshMaterial(submeshIndex);
            if (mat == null) return;
            BaseMaterialValues v = PeekValues(submeshIndex);
            // PeekValues is used here so that applying never creates a set as a side effect.
            if (v == null) return; // never edited -> nothing remembered to apply
            ApplyToMaterial(mat, v);
        }

        /// <summary>Write one value set onto a material via the *Base
        /// properties.</summary>
        public void ApplyToMaterial(Material mat, BaseMaterialValues v)
        {
            if (mat == null || v == null) return;
            // Each property is checked first because non-SMP-PBR materials lack the *Base
            // properties; on them the call does nothing instead of logging warnings.
            if (mat.HasProperty(MetallicBaseId)) mat.SetFloat(MetallicBaseId, v.metallic);
            if (mat.HasProperty(RoughBaseId))    mat.SetFloat(RoughBaseId, v.rough);
            if (mat.HasProperty(AoBaseId))       mat.SetFloat(AoBaseId, v.ao);
            if (mat.HasProperty(HeightBaseId))   mat.SetFloat(HeightBaseId, v.height);
            if (mat.HasProperty(AlbedoBaseId))   mat.SetColor(AlbedoBaseId, v.albedo);
        }

        /// <summary>True when the submesh's painted material exposes the
        /// _AlbedoBase tint (SMP-PBR bound). The tint UI greys out otherwise.</summary>
        public bool TintIsSupported(int submeshIndex)
        {
            Material mat = GetSubmeshMaterial(submeshIndex);
            return mat != null && mat.HasProperty(AlbedoBaseId);
        }

        /// <summary>Force a re-resolve of the submesh -> material cache (call
        /// after painting binds new per-submesh materials).</summary>
        public void InvalidateMaterialCache()
        {
            materialCache.Clear();
        }

        /// <summary>The painted Material of a submesh, via its PaintManager's
        /// target renderer.</summary>
        public Material GetSubmeshMaterial(int submeshIndex)
        {
            Material cached;
            if (materialCache.TryGetValue(submeshIndex, out cached))
            {
                if (cached != null) return cached;
                // A destroyed Unity object compares equal to null, so a material torn down by a
                // rebind is dropped here and re-resolved instead of being returned.
                materialCache.Remove(submeshIndex); // destroyed by a rebind
            }
            if (paintEngine == null) return null;

            XDPaint.PaintManager pm = paintEngine.GetPaintManagerByIndex(submeshIndex);
            if (pm == null || pm.ObjectForPainting == null) return null;
            Renderer r = pm.ObjectForPainting.GetComponent<Renderer>();
            if (r == null) return null;

            // Renderer.materials hands back the renderer's instanced array, so writes land on this
            // object's own materials; the index used is the PaintManager's SubMesh, which can
            // differ from the key submeshIndex.
            Material[] mats = r.materials;
            int sub = pm.SubMesh;
            // A SubMesh outside the renderer's material slots yields null rather than throwing;
            // nothing is cached, so the next call tries again.
            if (sub < 0 || sub >= mats.Length) return null;
            Material m = mats[sub];
            // Only a non-null material is cached, so a lookup that fails now is retried on every
            // call.
            if (m != null) materialCache[submeshIndex] = m;
            return m;
        }
    }
}
