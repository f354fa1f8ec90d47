/*
 * Builds a UI Toolkit element of a fixed square size that ignores pointer input and strokes a
 * check mark in the given color, scaled to its content rect.
 */
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>A fixed-size, non-pickable element that draws a check mark from two strokes.</summary>
public static class TextPathCheckGlyph
{
	public static VisualElement Create(float size, Color color)
	{
		var g = new VisualElement();
		g.pickingMode = PickingMode.Ignore;
		g.style.width = size;
		g.style.height = size;
		g.style.flexShrink = 0;
		g.style.flexGrow = 0;
		g.generateVisualContent += ctx =>
		{
			float w = g.contentRect.width, h = g.contentRect.height;
			// Before layout gives the element a size, nothing is drawn.
			if (w <= 0 || h <= 0) return;
			var p = ctx.painter2D;
			p.strokeColor = color;
			// The stroke is 15% of the width, at least 1.5; a size of 20 gives 3.
			p.lineWidth = Mathf.Max(1.5f, w * 0.15f);
			p.lineCap = LineCap.Round;
			p.lineJoin = LineJoin.Round;
			p.BeginPath();
			p.MoveTo(new Vector2(w * 0.14f, h * 0.54f));
			p.LineTo(new Vector2(w * 0.40f, h * 0.80f));
			p.LineTo(new Vector2(w * 0.88f, h * 0.22f));
			p.Stroke();
		};
		return g;
	}
}
