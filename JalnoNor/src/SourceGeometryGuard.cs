using System.IO;
using System.Text;
using UnityEngine;
using XDPaint;

/// <summary>
/// Records a signature of the loaded geometry once a load has settled, and later reports
/// whether it has changed since then. An automatic save can use this to leave the mesh
/// assets alone and write only the texture.
///
/// A model without modelImporter.currentModel never settles a baseline, so this reports
/// no change there and leaves those saves as they were.
/// </summary>
public class SourceGeometryGuard : MonoBehaviour
{
    public ModelImporter modelImporter;
    public AppManager appManager;
    public PaintEngine paintEngine;
    public LayerManager layerManager;
    /// <summary>While the ghoster reports an applied move, no baseline is taken.</summary>
    public MeshGhoster ghoster;

    // Signature of the geometry as it settled after a load. Empty until then.
    public string baselineSignature = "";
    public string baselinePath = "";
    // Set when a model finishes loading and cleared once the baseline is taken.
    public bool baselinePending;
    /// <summary>Marks the loaded file as opened from the project's own objects. Cleared on every load.</summary>
    public bool openedFromProjectObjs;

    // Last signature compared against, kept for the report below.
    public string lastSignature = "";
    public string lastReport = "";

    /// <summary>
    /// Guards against adding the load handler twice, which would run HandleModelLoaded once per
    /// subscription.
    /// </summary>
    private bool subscribed;

    private void Start()
    {
        Subscribe();
    }

    private void OnDestroy()
    {
        if (subscribed && modelImporter != null)
        {
            modelImporter.OnModelLoaded -= HandleModelLoaded;
        }
        subscribed = false;
    }

    /// <summary>Idempotent; safe to call more than once.</summary>
    public void Subscribe()
    {
        if (subscribed || modelImporter == null)
        {
            return;
        }
        modelImporter.OnModelLoaded += HandleModelLoaded;
        subscribed = true;
    }

    private void HandleModelLoaded(GameObject model)
    {
        // A fresh load discards the previous baseline and waits until the model is
        // ready before taking the new one.
        baselineSignature = "";
        baselinePath = "";
        baselinePending = true;
        // The open origin belongs to a single file, so it is cleared on every load.
        openedFromProjectObjs = false;
    }

    /// <summary>
    /// The baseline is polled each frame because a load finishes before layers, painting state and
    /// submeshes are set up.
    /// </summary>
    private void Update()
    {
        if (!baselinePending)
        {
            return;
        }
        if (!IsReady())
        {
            return;
        }
        // Runs at most once per pending request, since CaptureBaseline clears baselinePending.
        CaptureBaseline();
    }

    /// <summary>Call after a geometry edit committed so the next look is compared against the edited mesh, not against the loaded file.</summary>
    public void Rebaseline()
    {
        // Clearing the signature first means GeometryChangedSinceLoad reports no change if the
        // model is not ready yet.
        baselineSignature = "";
        baselinePending = true;
        // When the model is already ready, take the baseline now instead of waiting for Update.
        if (IsReady())
        {
            CaptureBaseline();
        }
    }

    /// <summary>True when an automatic save must leave the current mesh assets alone and write the texture only.</summary>
    public bool GeometryChangedSinceLoad()
    {
        // A pending or empty baseline reports unchanged, so saves for a model that never settled
        // keep their normal behaviour.
        if (baselinePending || string.IsNullOrEmpty(baselineSignature))
        {
            // Without a settled baseline there is nothing to compare against.
            lastReport = "no baseline (pending=" + baselinePending + ") - treated as unchanged";
            return false;
        }
        // lastSignature is only refreshed when a baseline exists; otherwise it keeps the value
        // from the previous comparison.
        lastSignature = SignatureNow();
        bool changed = lastSignature != baselineSignature;
        lastReport = changed
            ? "geometry CHANGED since load of '" + Path.GetFileName(baselinePath) + "'"
            : "geometry unchanged since load of '" + Path.GetFileName(baselinePath) + "'";
        return changed;
    }

    private bool IsReady()
    {
        if (modelImporter == null || modelImporter.isLoading || modelImporter.currentModel == null)
        {
            return false;
        }
        if (appManager != null && appManager.currentState != AppManager.AppState.Painting)
        {
            return false;
        }
        if (layerManager != null && !layerManager.HasLayers())
        {
            return false;
        }
        // Zero submeshes would give a signature of just the count, which would match any other
        // empty state.
        if (paintEngine == null || paintEngine.GetSubmeshCount() < 1)
        {
            return false;
        }
        // Wait while an applied vertex move is still shown by the ghoster.
        if (ghoster != null && ghoster.IsApplied)
        {
            return false;
        }
        return true;
    }

    private void CaptureBaseline()
    {
        baselineSignature = SignatureNow();
        // The path is read at capture time, so the report names the file that was open when the
        // baseline settled.
        baselinePath = modelImporter != null ? modelImporter.currentFilePath : "";
        baselinePending = false;
        Debug.Log("[SourceGeometryGuard] baseline taken: submeshes=" + (paintEngine != null ? paintEngine.GetSubmeshCount() : 0) + " path='" + baselinePath + "' objOpen=" + openedFromProjectObjs);
    }

    /// <summary>Shape hash of each painted submesh, plus the transform of its painted object relative to the model root.</summary>
    private string SignatureNow()
    {
        if (paintEngine == null)
        {
            return "";
        }
        int count = paintEngine.GetSubmeshCount();
        // The capacity is only a starting size; the builder grows beyond it when hashes and
        // matrices are longer.
        StringBuilder builder = new StringBuilder(count * 17 + 8);
        // The count leads the signature, so adding or removing a submesh changes it even when the
        // remaining entries match.
        builder.Append(count);
        for (int i = 0; i < count; i++)
        {
            PaintManager pm = paintEngine.GetPaintManagerByIndex(i);
            Mesh mesh = pm != null ? PaintEngine.GetPaintManagerMesh(pm) : null;
            // The separator is written even for a missing mesh, keeping each entry in its own slot
            // so submeshes cannot shift into each other.
            builder.Append('|');
            if (mesh != null)
            {
                builder.Append(MeshContentHash.ForShape(mesh, pm.SubMesh));
            }
            // The painted object's transform relative to the model root goes in too, so a
            // move, scale or rotation of a piece changes the signature as well.
            if (pm != null && pm.ObjectForPainting != null && modelImporter != null && modelImporter.currentModel != null)
            {
                // The transform is taken relative to the model root, so moving the whole model
                // leaves the signature unchanged.
                Matrix4x4 paintWorld = modelImporter.currentModel.transform.worldToLocalMatrix * pm.ObjectForPainting.transform.localToWorldMatrix;
                builder.Append('@');
                // Indices 0 to 15 are the four columns in Unity's column-major order:
                // rotation, scale and translation, skipping the constant bottom row.
                for (int m = 0; m < 16; m++)
                {
                    if (m % 4 == 3)
                    {
                        continue;
                    }
                    // Rounding to 1/10000 keeps float noise out of the string. For example,
                    // 0.50003 and 0.50004 both become 5000.
                    builder.Append(Mathf.RoundToInt(paintWorld[m] * 10000f)).Append(',');
                }
            }
        }
        return builder.ToString();
    }
}
