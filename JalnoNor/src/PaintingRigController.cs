/*
 * Runs the painting rig: once Initialize subscribes to the app's state changes, entering Painting
 * creates any missing cursor, angle corrector and rotation solver, then enables them. Any other
 * state disables all three and clears the two caches. Initialize must be called with a non-null
 * AppManager.
 */
using UnityEngine;

public class PaintingRigController : MonoBehaviour
{
	public AppManager appManager;
	public PaintEngine paintEngine;

	public BrushCursor brushCursor;
	public BrushAngleCorrector brushAngleCorrector;
	public BrushRotationSolver brushRotationSolver;

	public void Initialize(AppManager app, PaintEngine engine)
	{
		appManager = app;
		paintEngine = engine;
		appManager.OnStateChanged += HandleStateChanged;

		// Applies the current state right away, so a rig initialized while already in Painting is
		// enabled without waiting for the next state change.
		HandleStateChanged(appManager.currentState);
	}

	void OnDestroy()
	{
		if (appManager != null)
			appManager.OnStateChanged -= HandleStateChanged;
	}

	void HandleStateChanged(AppManager.AppState state)
	{
		if (state == AppManager.AppState.Painting)
			EnableRig();
		else
			DisableRig();
	}

	void EnableRig()
	{
		if (brushCursor == null)
		{
			GameObject cursorObj = new GameObject("BrushCursor");
			brushCursor = cursorObj.AddComponent<BrushCursor>();
			brushCursor.paintEngine = paintEngine;
		}

		brushCursor.enabled = true;

		if (brushAngleCorrector == null)
		{
			GameObject correctorObj = new GameObject("BrushAngleCorrector");
			brushAngleCorrector = correctorObj.AddComponent<BrushAngleCorrector>();
			brushAngleCorrector.paintEngine = paintEngine;
		}

		brushAngleCorrector.enabled = true;

		if (brushRotationSolver == null)
		{
			// Reuses a rotation solver that already exists in the scene before creating one; only
			// a newly created solver gets paintEngine assigned here.
			brushRotationSolver = FindObjectOfType<BrushRotationSolver>();
			if (brushRotationSolver == null)
			{
				GameObject solverObj = new GameObject("BrushRotationSolver");
				brushRotationSolver = solverObj.AddComponent<BrushRotationSolver>();
				brushRotationSolver.paintEngine = paintEngine;
			}
		}

		brushRotationSolver.enabled = true;

		// Explicitly wire the correction and solver pipeline into the cursor
		if (brushCursor.angleCorrector == null)
			brushCursor.angleCorrector = brushAngleCorrector;
		if (brushCursor.rotationSolver == null)
			brushCursor.rotationSolver = brushRotationSolver;
	}

	void DisableRig()
	{
		if (brushCursor != null) brushCursor.enabled = false;

		if (brushAngleCorrector != null)
		{
			brushAngleCorrector.enabled = false;
			// Clears the corrector's cache on disable, so re-entering Painting starts without data
			// from the previous session.
			brushAngleCorrector.ClearCache();
		}

		if (brushRotationSolver != null)
		{
			brushRotationSolver.enabled = false;
			brushRotationSolver.ClearCache();
		}
	}
}
