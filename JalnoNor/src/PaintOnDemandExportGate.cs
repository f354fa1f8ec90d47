using UnityEngine;

/// <summary>
/// Export cannot be allowed to begin while any part of a model is dormant.
///
/// Every export path serializes one shared backing shared by the whole
/// project: SFB capture/stacked share m_PaintBuffer and m_CachedPaintedTexture,
/// and Animation/Melody share m_NonUVBuffer. A dormant part contributes
/// nothing to that backing, so serializing it would bake the parts under it
/// as if painted, silently, into output the artist saves and ships.
///
/// Two things drain the dormant set, because any single one is routinely
/// bypassed (UV mode reaches nothing on a model whose painted parts are not
/// mapped that way; untouchable parts advance neither axis at all):
///   1. ActivateRenderer, which every interactive reveal goes through.
///   2. <see cref="MakeAllPaintable"/>, called before an export, which
///      activates whatever is still dormant first.
///
/// Rejected alternative: refusing export while anything is dormant. That
/// regresses the exact case the on-demand import exists for (a user saving
/// without ever clicking a part), trading a missing-texture bug for an
/// un-exportable file.
///
/// Performance: the dormant count is an int, so the check is a comparison,
/// not a walk or an allocation. The drain is proportional to the number
/// actually dormant, because ActivateAllParts returns immediately when
/// nothing is.
/// </summary>
public static class PaintOnDemandExportGate
{
	/// <summary>
	/// Makes every dormant part paintable and returns how many were revealed;
	/// 0 when the on-demand import is off or nothing is waiting.
	/// </summary>
	public static int MakeAllPaintable(PaintEngine engine, string who)
	{
		// Safe to call on every export: it returns 0 before touching the engine when on-demand
		// import is off or nothing is dormant.
		if (engine == null || !engine.onDemandActive || engine.dormantPartCount <= 0) return 0;

		// Captured before the drain, because afterwards the counter no longer holds the number
		// that were waiting.
		int before = engine.dormantPartCount;
		// The log reports revealed against before; a gap between them means some dormant parts
		// were not activated.
		int revealed = engine.ActivateAllParts();
		Debug.Log("[PaintOnDemand] " + who + ": " + revealed + " of " + before
			+ " waiting part(s) made paintable so the export includes them.");
		return revealed;
	}
}
