/*
 * Drives the stamp tool's vertical-align flag from a UI Toolkit button, and the button can be used
 * only while the symmetry settings are enabled. Initialize finds the button, works out whether it
 * is usable and subscribes to clicks and symmetry changes; OnDestroy removes the same
 * subscriptions. Toggle and HandleSymmetryChanged update the on and usable flags and then call
 * Apply. Apply pushes the combined flag to the stamp tool and restyles the button as disabled,
 * active or idle.
 */
using UnityEngine;
using UnityEngine.UIElements;

public class StampVAlignToggle : MonoBehaviour
{
	public StampToolController stampTool;
	public SymmetrySettings symmetry;
	public UIDocument uiDocument;
	public UIThemeController theme;
	Button button;
	bool isOn = false;
	bool canUse = false;

	/// <summary>
	/// Reuses whatever symmetry reference is already assigned in the inspector.
	/// </summary>
	public void Initialize(UIDocument doc)
	{
		Initialize(doc, symmetry);
	}

	public void Initialize(UIDocument doc, SymmetrySettings sym)
	{
		uiDocument = doc;
		symmetry = sym;

		if (theme == null) theme = FindObjectOfType<UIThemeController>(true);

		// Without a live document, no button is bound and no events are subscribed, so the flags
		// keep their previous values.
		if (uiDocument == null || uiDocument.rootVisualElement == null) return;

		button = uiDocument.rootVisualElement.Q<Button>("stamp-valign-btn");
		isOn = false;
		// The toggle always starts off and is usable only if symmetry exists and is enabled.
		canUse = symmetry != null && symmetry.enabled;
		Apply();

		if (button != null) button.clicked += Toggle;
		if (symmetry != null) symmetry.OnChanged += HandleSymmetryChanged;
	}

	void OnDestroy()
	{
		if (button != null) button.clicked -= Toggle;
		if (symmetry != null) symmetry.OnChanged -= HandleSymmetryChanged;
	}

	public void Toggle()
	{
		if (!canUse) return;

		isOn = !isOn;
		Apply();
	}

	void HandleSymmetryChanged()
	{
		bool nextCanUse = symmetry != null && symmetry.enabled;
		// Whichever way the symmetry state goes, any change returns the toggle to off.
		if (nextCanUse) isOn = false;
		if (!nextCanUse) isOn = false;
		canUse = nextCanUse;
		Apply();
	}

	void Apply()
	{
		// Set before the button check so the tool follows the flags even when no button was found;
		// it is true only when usable and on.
		if (stampTool != null) stampTool.verticalAlign = canUse && isOn;

		if (button == null) return;

		button.SetEnabled(canUse);
		if (!canUse)
		{
			button.RemoveFromClassList("accent-soft-bg");
			button.RemoveFromClassList("accent-fg");
			button.RemoveFromClassList("accent-border");
			// Fixed inline colours replace the accent classes so the button looks dimmed while
			// symmetry is off.
			button.style.backgroundColor = new Color(17f / 255f, 19f / 255f, 24f / 255f, 1f);
			button.style.color = new Color(82f / 255f, 88f / 255f, 100f / 255f, 1f);
			Color idleBorder = new Color(30f / 255f, 34f / 255f, 42f / 255f, 1f);
			button.style.borderTopColor = idleBorder;
			button.style.borderRightColor = idleBorder;
			button.style.borderBottomColor = idleBorder;
			button.style.borderLeftColor = idleBorder;
			return;
		}

		if (isOn)
		{
			button.AddToClassList("accent-soft-bg");
			button.AddToClassList("accent-fg");
			button.AddToClassList("accent-border");
			if (theme != null)
			{
				Color a = theme.GetAccent();
				button.style.backgroundColor = new Color(a.r, a.g, a.b, 0.13f);
				button.style.color = a;
				theme.SetBorderColor(button, new Color(a.r, a.g, a.b, 0.45f));
			}
		}
		else
		{
			button.RemoveFromClassList("accent-soft-bg");
			button.RemoveFromClassList("accent-fg");
			button.RemoveFromClassList("accent-border");
			// StyleKeyword.Null clears the inline values so the stylesheet styling applies again.
			button.style.backgroundColor = StyleKeyword.Null;
			button.style.color = StyleKeyword.Null;
			button.style.borderTopColor = StyleKeyword.Null;
			button.style.borderRightColor = StyleKeyword.Null;
			button.style.borderBottomColor = StyleKeyword.Null;
			button.style.borderLeftColor = StyleKeyword.Null;
		}
	}
}
