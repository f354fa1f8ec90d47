using System;
using JalnoNor.PBR;
using UnityEngine;

// The Auspex - state holder for real-world measurement. The result of two
// measurements, taken together, is the model's scale in millimetres per
// model unit.
//
// STEP 1: measure the world the photo came from. Two points on a
// KNOWN-LENGTH thing in the photo, fed to
//     mmPerPixel = realLengthMillimeters / pixelDistance
//
// STEP 2: map two points of the same target onto the model - measure the
// target in the photo and on the model, divide. A photo that is the
// current Photo Mesh source carries the model pair for free; other photos
// need model points placed by hand.
public class AuspexMeasurement : MonoBehaviour
{
    public AppManager appManager;
    public ModelImporter modelImporter;
    public PhotoMeshBuilder photoMeshBuilder;

    public UnityEngine.Texture2D image;     // displayed photo
    public bool imageIsPhotoMeshSource;     // true when loaded as the Photo Mesh source
    public string imageName = "";
    public bool hasRefA, hasRefB;
    public Vector2 refA, refB;              // pixel coords of the two reference points

    [Tooltip("Index into AuspexKnownObjects.All - what the object in the photo actually is.")]
    public int knownObjectIndex = 1;        // 1 = US nickel (21.21 mm)

    // Pre-filled from the known-object catalog; free-typeable any time, and
    // the typed value is what the math reads.
    public float knownLengthMm = 21.21f;
    public float minPixelSpan = 3f;         // tighter than a few pixels, mmPerPixel is noise

    public bool hasObjA, hasObjB;
    public Vector2 objA, objB;              // photo pixels on the thing being measured
    public bool hasModelA, hasModelB;
    public Vector3 modelA, modelB;
    public Vector3 modelWorldA, modelWorldB; // world-space copy, for the line and the pin dots

    private GameObject lastSeenRoot;

    // Fires whenever an input changes - the window redraws only then.
    public event Action OnChanged;

    // A new model root invalidates the model points; a destroyed photo
    // texture clears the photo.
    void Update()
    {
        GameObject root = CurrentRoot();
        if (root != lastSeenRoot)
        {
            lastSeenRoot = root;
            if (hasModelA || hasModelB) ClearModelPoints();
        }
        // A destroyed texture compares equal to null while the reference is still set, which marks
        // it as just destroyed rather than never set.
        if (!ReferenceEquals(image, null) && image == null)
            SetImage(null, "", false);
    }

    public GameObject CurrentRoot()
    {
        return modelImporter != null ? modelImporter.currentModel : null;
    }

    // Texture2D is a UnityEngine.Object, so the native-null check catches a
    // destroyed texture too.
    public bool ImageAlive()
    {
        return image != null;
    }

    public void SetImage(UnityEngine.Texture2D tex, string name, bool isPhotoMeshSource)
    {
        image = tex;
        imageName = name ?? "";
        imageIsPhotoMeshSource = isPhotoMeshSource;
        // Old points belong to the old photo, so a new photo starts both
        // pairs clean.
        hasRefA = hasRefB = hasObjA = hasObjB = false;
        Changed();
    }

    public void SetRefPoint(int index, Vector2 pixel)
    {
        // Setting the first point drops the second, so a new pair is always marked in order.
        if (index == 0) { refA = pixel; hasRefA = true; hasRefB = false; }
        else { refB = pixel; hasRefB = true; }
        Changed();
    }

    public void SetObjPoint(int index, Vector2 pixel)
    {
        if (index == 0) { objA = pixel; hasObjA = true; hasObjB = false; }
        else { objB = pixel; hasObjB = true; }
        Changed();
    }

    public void SetKnownObject(int catalogIndex)
    {
        knownObjectIndex = catalogIndex;
        float real = AuspexKnownObjects.LengthMm(catalogIndex);
        if (real > 0f) knownLengthMm = real;   // pre-fill, never lock
        Changed();
    }

    // Free entry: any positive number.
    public void SetCustomLengthMm(float mm)
    {
        // Written as !(mm > 0) so NaN is refused along with zero and negatives.
        if (!(mm > 0f)) return;
        knownLengthMm = mm;
        // A value of -1 marks a custom length, and LengthMm gives 0 for it.
        knownObjectIndex = -1;   // custom, not a catalog item
        Changed();
    }

    public void SetModelPoint(int index, Vector3 exportSpace, Vector3 world)
    {
        if (index == 0)
        {
            modelA = exportSpace; modelWorldA = world; hasModelA = true;
            hasModelB = false;   // a new first point restarts the pair, as the measure tool does
        }
        else
        {
            modelB = exportSpace; modelWorldB = world; hasModelB = true;
        }
        Changed();
    }

    public void ClearModelPoints()
    {
        hasModelA = hasModelB = false;
        Changed();
    }

    public void Changed()
    {
        if (OnChanged != null) OnChanged();
    }

    // True when the photo in the panel is THE CURRENT Photo Mesh source:
    // the builder's last root must be the model currently loaded, so a
    // stale photo can never claim the shortcut.
    public bool PhotoMeshShortcutActive()
    {
        if (!imageIsPhotoMeshSource) return false;
        if (photoMeshBuilder == null || !photoMeshBuilder.HasMesh()) return false;
        GameObject live = CurrentRoot();
        return live != null && photoMeshBuilder.GetLastRoot() == live;
    }

    // One photo pixel to the photo mesh's model space: pixel y counts down
    // from the top, the long axis spans 1 unit, and every point lands on
    // the z=0 plane.
    public Vector3 PhotoPixelToMeshPoint(Vector2 pixel)
    {
        if (image == null) return Vector3.zero;
        float w = image.width, h = image.height;
        if (w <= 0f || h <= 0f) return Vector3.zero;
        float u = pixel.x / w;   // 0..1 from the photo's left edge
        float v = 1f - pixel.y / h;  // 0..1 from the TOP edge (y flips back up)
        float worldW = w >= h ? 1f : w / h;
        float worldH = w >= h ? h / w : 1f;
        // For a 2000 x 1000 photo, pixel (0, 0) maps to (0.5, 0.25, 0); x is mirrored, so the left
        // edge lands on +x.
        return new Vector3((0.5f - u) * worldW, (v - 0.5f) * worldH, 0f);
    }

    // Millimetres per photo pixel from the reference pair; 0 when the pair
    // is missing or degenerate.
    public float MmPerPixel()
    {
        if (!(hasRefA && hasRefB && knownLengthMm > 0f)) return 0f;
        float dRef = Vector2.Distance(refA, refB);
        // Points closer than minPixelSpan would give a near-infinite ratio, so they count as
        // unset.
        if (dRef < minPixelSpan) return 0f;
        return knownLengthMm / dRef;
    }

    public float TargetRealMm()
    {
        float mmPerPx = MmPerPixel();
        if (!(mmPerPx > 0f) || !hasObjA || !hasObjB) return 0f;
        float dTarget = Vector2.Distance(objA, objB);
        if (dTarget < minPixelSpan) return 0f;
        return dTarget * mmPerPx;
    }

    // The model's point pair - the Photo Mesh shortcut or hand-placed model
    // points. Outputs land zeroed when nothing's ready.
    public bool TryGetModelPoints(out Vector3 a, out Vector3 b)
    {
        if (PhotoMeshShortcutActive())
        {
            if (hasObjA && hasObjB)
            {
                a = PhotoPixelToMeshPoint(objA);
                b = PhotoPixelToMeshPoint(objB);
                return true;
            }
            // target pair not set yet falls through to `false` below - the
            // photo pair IS the model pair here
        }
        else if (hasModelA && hasModelB)
        {
            a = modelA;
            b = modelB;
            return true;
        }
        a = Vector3.zero;
        b = Vector3.zero;
        return false;
    }

    public float ModelSpan()
    {
        Vector3 a, b;
        if (!TryGetModelPoints(out a, out b)) return 0f;
        return Vector3.Distance(a, b);
    }

    // [target pair in real mm] / [the matching model pair's distance] = the
    // model's scale in mm per model unit. Returns 0 when any input is
    // missing or degenerate, so every caller treats 0 as "unknown".
    public float MmPerUnit()
    {
        float targetMm = TargetRealMm();
        float unitSpan = ModelSpan();
        // The tiny span floor keeps two coincident model points from giving an infinite scale;
        // e.g. 21.21 mm over 0.5 units gives 42.42 mm per unit.
        if (!(targetMm > 0f) || !(unitSpan > 0.000001f)) return 0f;
        float ratio = targetMm / unitSpan;
        if (float.IsNaN(ratio) || float.IsInfinity(ratio) || !(ratio > 0f)) return 0f;
        return ratio;
    }

    // Ratio live AND a model loaded in a painting session.
    public bool ExportReady()
    {
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return false;
        return MmPerUnit() > 0f;
    }

    // The first unfilled step, or "" when the ratio is live.
    public string StepStatus()
    {
        if (appManager == null || appManager.currentState != AppManager.AppState.Painting) return "Load a model first.";
        if (image == null) return "Open Measure Photo and choose an image.";
        if (!hasRefA || !hasRefB) return "Mark the known object in the photo (two points).";
        if (Vector2.Distance(refA, refB) < minPixelSpan) return "The known-object points are on top of each other - mark them again.";
        if (!(knownLengthMm > 0f)) return "Enter the known object's real length in mm.";
        if (!hasObjA || !hasObjB) return "Mark the target object in the photo (two points).";
        if (Vector2.Distance(objA, objB) < minPixelSpan) return "The target points are on top of each other - mark them again.";
        // Under the shortcut, the target pair already stands for the model pair, so no model
        // points are asked for.
        if (!PhotoMeshShortcutActive())
        {
            if (!hasModelA || !hasModelB) return "Pick the same two points on the model.";
        }
        if (!(MmPerUnit() > 0f)) return "The model points are on top of each other - pick them again.";
        return "";
    }
}
