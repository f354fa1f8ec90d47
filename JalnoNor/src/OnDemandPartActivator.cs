using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// The other half of the on-demand import. At import time only the parts an
/// artist has already painted are set up for painting; every other part waits,
/// dormant, without a material class or a paint layer. This makes a dormant
/// part paintable the moment the artist reaches for it.
///
/// Two gestures cover it: a normal click on a dormant part, and a short hover
/// over it with no button held. The hover route exists because an argument
/// with the artist inverted the naive design. Clicking already paints, so
/// clicking was never the way to learn paint is available; under that design
/// the parts an artist most wants to paint were the hardest to find. Hovering
/// leads the artist to a part, a gesture that on its own paints nothing, so
/// the cue marks where a click paints history instead of interrupting what
/// the artist is about to do.
///
/// Proximity was rejected: it would flip parts paintable (and so revelation
/// coloured) as the cursor passes, with no deliberate gesture. Hover does the
/// same reveal job through a gesture that is unmistakably the artist's own.
///
/// Activation routes through PaintEngine.ActivateRenderer, the same entry the
/// UV timeline uses, so the renderer's paint mask and the swatch list grow
/// together, the bundled project is re-seeded, performance is re-applied, the
/// exporter is kept current, and the part's dormant flag is released. See that
/// method for why any one of those steps left on its own is a mis-paint.
/// </summary>
public class OnDemandPartActivator : MonoBehaviour
{
	public PaintEngine paintEngine;
	public Camera viewCamera;
	public UIDocument uiDocument;
	public StatusBarController statusBar;

	/// <summary>
	/// Hover-to-activate. On, a pointer resting on a dormant part makes it
	/// paintable after <see cref="hoverDwellSeconds"/>. Off, the artist must
	/// click. Kept switchable because "hover the pointer over the artwork" is
	/// cheap to flip but awkward to retrofit, and because testers should be
	/// able to tell us which they preferred rather than us deciding for them.
	/// </summary>
	public bool activateOnHover = true;

	/// <summary>
	/// How long the pointer must rest before a part becomes paintable. Reset
	/// on every move, so a part reached by sweeping the pointer across the
	/// model does not activate: only one where the artist pauses does.
	/// </summary>
	public float hoverDwellSeconds = 0.2f;

	/// <summary>
	/// How long after a model arrives before the single "this has N parts"
	/// line is shown, measured in unscaled time.
	///
	/// The line used to show the instant the model finished loading, while the
	/// panel's own header was still saying "Ready" (which only changes once
	/// the pick queue drains, moments later). Two voices, read in order, for
	/// one event. Waiting lets the panel settle first, and the dwell means a
	/// load that comes and goes in a moment produces no line at all.
	/// </summary>
	public float announceDelaySeconds = 1.5f;

	/// <summary>
	/// Unscaled time at which to announce, or -1 while nothing is pending.
	/// </summary>
	public float announceAt = -1f;

	/// <summary>Last status line written, for the read-back probe.</summary>
	public string lastMessage = "";

	/// <summary>The renderer the pointer is currently resting on, while it is dormant.</summary>
	public Renderer hoverRenderer;

	/// <summary>When the pointer came to rest on it, in unscaled time.</summary>
	public float hoverSince;

	/// <summary>The model last announced, so the line appears once per load.</summary>
	public GameObject announcedModel;

	/// <summary>Parts the artist has revealed this session, summed across models.</summary>
	public int partsActivated;

	void Update()
	{
		// Every early exit clears the hover target, so a dwell never carries over a gap where the
		// part was not under a valid pointer; coming back always restarts the timer.
		if (paintEngine == null || !paintEngine.isPainting || !paintEngine.onDemandActive)
		{
			hoverRenderer = null;
			return;
		}

		// Announce runs before the dormant-count check, so the arrival line still gets its chance
		// while parts remain dormant, and it stays silent itself once none are left.
		Announce();

		if (paintEngine.dormantPartCount <= 0 || viewCamera == null || !PointerInput.HasDevice())
		{
			hoverRenderer = null;
			return;
		}

		Vector2 screen = PointerInput.Position();
		// A pointer over a panel never reveals the part behind it, even when the ray would hit
		// that part.
		if (OverUI(screen))
		{
			hoverRenderer = null;
			return;
		}

		// Same ray and same mask the cursor (BrushCursor.UpdateBrush) and the
		// paint raycast use, so the part that turns up is the part that is
		// about to paint, rather than the pointer revealing a different part
		// than the one under it.
		RaycastHit hit;
		Ray ray = viewCamera.ScreenPointToRay(screen);
		bool onPaintable = paintEngine.PaintRaycast(
			ray, Mathf.Infinity,
			OrientationGizmo.PaintRaycastMask(),
			out hit);

		// A miss, or a hit with no collider, counts as leaving the part and resets the dwell.
		if (!onPaintable || hit.collider == null)
		{
			hoverRenderer = null;
			return;
		}

		Renderer renderer = hit.collider.GetComponent<Renderer>();
		// A renderer with no dormant parts is not a hover target, so resting on an already
		// paintable part never starts a timer.
		if (renderer == null || !paintEngine.RendererHasDormantParts(renderer))
		{
			hoverRenderer = null;
			return;
		}

		// Read before the target switch so a click on a part entered this same frame still
		// activates it at once.
		bool clicked = PointerInput.WasPressedThisFrame();

		// The dwell clock restarts only when the target changes; staying on the same renderer
		// keeps the original start time.
		if (renderer != hoverRenderer)
		{
			hoverRenderer = renderer;
			hoverSince = Time.unscaledTime;
		}

		if (clicked)
		{
			// A normal click is the artist's own gestures explicitly asking
			// for this part, so reveal it at once rather than making them
			// click twice (once to reveal and once to paint).
			Activate(renderer);
			return;
		}

		// Pressed without having entered on this part: let the paint go
		// through and treat the hover as not begun, so releasing the drag
		// over a previously dormant part does not activate it after all.
		if (PointerInput.IsPressed())
		{
			// Holding a button keeps pushing the start time forward, so the full dwell only begins
			// counting after release.
			hoverSince = Time.unscaledTime;
			return;
		}

		// With the default 0.2 s, a rest starting at 10.0 s activates on the first frame at or
		// after 10.2 s.
		if (activateOnHover && Time.unscaledTime - hoverSince >= hoverDwellSeconds)
		{
			Activate(renderer);
		}
	}

	public void Activate(Renderer renderer)
	{
		if (paintEngine == null || renderer == null) return;

		string partName = renderer.gameObject.name;
		// The return value is the number of parts made paintable; zero or less means nothing
		// changed and no status line is written.
		int made = paintEngine.ActivateRenderer(renderer);

		// Cleared even when nothing was made, so the same renderer must be re-entered before it
		// can start a new dwell.
		hoverRenderer = null;
		if (made <= 0) return;

		partsActivated += made;
		// Read after activation so the remaining count already excludes the part just revealed.
		int left = paintEngine.dormantPartCount;
		lastMessage = partName + " is now paintable. "
			+ (left > 0 ? left + " part" + (left == 1 ? "" : "s") + " still waiting."
				: "Every part is paintable.");
		if (statusBar != null) statusBar.SetStatus(lastMessage);
	}

	/// <summary>One line per model, saying what the artist is seeing.</summary>
	void Announce()
	{
		GameObject model = paintEngine.onDemandModel;
		// Once a model has been announced, nothing more happens for it until a different model
		// arrives.
		if (model == null || model == announcedModel) return;

		// Arm once, when this model first arrives, and stay armed until the
		// dwell passes. Checking "is there a pending anything" instead would
		// mean that starting a second load while the first countdown is
		// still running pushes the first model's line back to the second
		// one's time, or cancels it outright.
		if (announceAt < 0f)
		{
			announceAt = Time.unscaledTime + announceDelaySeconds;
			return;
		}
		// Example: a model arriving at 4.0 s with the default 1.5 s delay is announced on the
		// first frame at or after 5.5 s.
		if (Time.unscaledTime < announceAt) return;

		// Marked announced before the dormant check, so a model with nothing dormant is never
		// announced later either.
		announcedModel = model;
		announceAt = -1f;

		if (paintEngine.dormantPartCount <= 0) return;

		// The paintable figure comes from the submesh count, the dormant one from the dormant
		// counter; the two are read separately.
		int paintable = paintEngine.GetSubmeshCount();
		lastMessage = "This model has " + paintEngine.onDemandTotalParts
			+ " parts: " + paintable + " are paintable, the other "
			+ paintEngine.dormantPartCount
			+ " become paintable when you rest the pointer on them.";
		if (statusBar != null) statusBar.SetStatus(lastMessage);
	}

	bool OverUI(Vector2 screen)
	{
		if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
		IPanel panel = uiDocument.rootVisualElement.panel;
		if (panel == null) return false;
		Vector2 uiPos = RuntimePanelUtils.ScreenToPanel(panel,
			new Vector2(screen.x, Screen.height - screen.y));
		// Any element picked, including a transparent container, counts as being over the UI.
		return panel.Pick(uiPos) != null;
	}
}
