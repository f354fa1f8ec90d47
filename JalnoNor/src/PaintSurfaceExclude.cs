using UnityEngine;

/// <summary>
/// Marks a renderer as transparency, not paintable surface.
///
/// A glass or transparent part is still a valid UV-paint target, so PaintManager
/// cannot be told to leave it out: it would have to stop treating that part as a
/// valid raycast hit, which also loses the correct "no coverage" result for clicks
/// over the UV holes and the part's visible edge. PaintModeManager already dims
/// these parts to read-only feedback, so they are the right place for a sticker to
/// refuse too: PaintEngine.RendererToLayerIndex turns its <c>-1</c> sentinel from
/// "not flagged yet, unknown" into "never paints, known".
///
/// Presence means exclude; there is no payload. The cursor still shows, as it does
/// for video and lut.cube: the pointer returning no stroke is the refusal
/// feedback the class already has, and the cursor keeps the artist's place.
///
/// An explicit marker rather than reusing <c>MaterialDetails.onlyViewEnable</c>,
/// because that flag also renders the material's light-baked texture while
/// onlyViewEnable is on, which not every read-only part wants, and the user
/// confirmed the dim-and-untouchable tooltip treatment without fixing which
/// flag a given corpus would need.
///
/// Pure asset, so persistence needs no pairing: the bundled project is the
/// source and it is read at import, so the "must round-trip on both Save and
/// Open" check does not have two halves to check.
/// </summary>
public class PaintSurfaceExclude : MonoBehaviour
{
}
