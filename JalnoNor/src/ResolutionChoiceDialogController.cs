// The project's paint-resolution prompt: asked once per fresh canvas or imported model, before any paint layer is built.
using System;
using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// A modal card with one button per texture size. The choice is remembered as the preferred size and,
/// for a model, written to <see cref="PaintEngine.paintResolutionOverride"/>; loaders wait while
/// <see cref="IsAwaiting"/>. Keep Current keeps the current size of a model; a fresh canvas gets the
/// remembered (else the suggested) size, saving no new preference.
/// </summary>
public class ResolutionChoiceDialogController : MonoBehaviour
{
    public static readonly int[] Sizes = { 512, 1024, 2048, 4096, 8192 };
    public const int DefaultSize = 2048;

    public PaintEngine paintEngine;

    private UIDocument uiDocument;
    private VisualElement overlay;
    private Label message;
    private VisualElement buttonRow;
    private Action<int> onChosen;
    private bool awaiting;
    private int keepPx;

    public bool IsAwaiting { get { return awaiting; } }

    public void Initialize(UIDocument doc)
    {
        uiDocument = doc;
        if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
    }

    /// <summary>Asks for the size of a new blank canvas; <paramref name="chosen"/> receives the pixels.</summary>
    public void ShowForFreshCanvas(int defaultPx, Action<int> chosen)
    {
        Show("Paint resolution for the new canvas:", defaultPx > 0 ? defaultPx : UserPreferences.GetPaintResolution(DefaultSize), chosen, true);
    }

    /// <summary>Asks for the paint size of an imported model; the answer goes to the paint engine.</summary>
    public void ShowForModel(GameObject model)
    {
        string name = model != null ? model.name : "the model";
        Show("Paint resolution for " + name + ":", UserPreferences.GetPaintResolution(DefaultSize), px =>
        {
            if (paintEngine == null) paintEngine = FindObjectOfType<PaintEngine>(true);
            if (paintEngine != null) paintEngine.paintResolutionOverride = px;
        }, false);
    }

    public void CancelIfShowing()
    {
        if (!awaiting) return;
        Finish(0);
    }

    private void Show(string text, int suggested, Action<int> chosen, bool keepAnswers)
    {
        if (awaiting) Finish(0);
        onChosen = chosen;
        if (!Build())
        {
            // No UI to ask with: take the suggestion at once rather than leave the load waiting.
            onChosen = null;
            if (chosen != null) chosen(Nearest(suggested));
            return;
        }
        awaiting = true;
        message.text = text;
        buttonRow.Clear();
        int pick = Nearest(suggested);
        keepPx = keepAnswers ? UserPreferences.GetPaintResolution(pick) : 0;
        for (int i = 0; i < Sizes.Length; i++)
        {
            int px = Sizes[i];
            Button b = new Button(() => Finish(px)) { text = px >= 1024 ? (px / 1024) + "K" : px.ToString() };
            b.tooltip = px + " x " + px + " pixels per part";
            if (px == pick) b.style.unityFontStyleAndWeight = FontStyle.Bold;
            buttonRow.Add(b);
        }
        overlay.style.display = DisplayStyle.Flex;
        overlay.BringToFront();
    }

    private void Finish(int px, bool save = true)
    {
        awaiting = false;
        if (overlay != null) overlay.style.display = DisplayStyle.None;
        Action<int> cb = onChosen;
        onChosen = null;
        if (px > 0)
        {
            if (save) UserPreferences.SavePaintResolution(px);
            if (cb != null) cb(px);
        }
    }

    private static int Nearest(int px)
    {
        int best = Sizes[0];
        for (int i = 1; i < Sizes.Length; i++) if (Mathf.Abs(Sizes[i] - px) < Mathf.Abs(best - px)) best = Sizes[i];
        return best;
    }

    private bool Build()
    {
        if (overlay != null) return true;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return false;
        overlay = new VisualElement();
        overlay.AddToClassList("modal-overlay");
        overlay.style.position = Position.Absolute;
        overlay.style.left = overlay.style.top = overlay.style.right = overlay.style.bottom = 0f;
        overlay.style.alignItems = Align.Center;
        overlay.style.justifyContent = Justify.Center;
        overlay.style.backgroundColor = new Color(0f, 0f, 0f, 0.45f);
        VisualElement card = new VisualElement();
        card.style.backgroundColor = new Color(0.141f, 0.153f, 0.18f, 1f);
        card.style.paddingLeft = card.style.paddingRight = 18f;
        card.style.paddingTop = card.style.paddingBottom = 14f;
        message = new Label();
        card.Add(message);
        buttonRow = new VisualElement();
        buttonRow.style.flexDirection = FlexDirection.Row;
        buttonRow.style.marginTop = 10f;
        card.Add(buttonRow);
        Button cancel = new Button(() => Finish(keepPx, false)) { text = "Keep Current" };
        cancel.style.marginTop = 10f;
        card.Add(cancel);
        overlay.Add(card);
        overlay.style.display = DisplayStyle.None;
        uiDocument.rootVisualElement.Add(overlay);
        return true;
    }
}
