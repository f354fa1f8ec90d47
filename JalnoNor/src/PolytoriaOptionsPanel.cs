// The Polytoria tool's More sidebar: every body with its note, the guide and head switches, and both exports.

using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

public class PolytoriaOptionsPanel : MonoBehaviour
{
    public UIDocument uiDocument;
    public UIThemeController theme;
    public PolytoriaTool tool;
    public PolytoriaAvatarController avatar;
    public PolytoriaBodyCatalog bodies;
    public ModeController modeController;

    private VisualElement page;
    private readonly List<Button> bodyButtons = new List<Button>();
    private Toggle guideToggle;
    private Toggle headToggle;

    /// <summary>
    /// Finds the mode controller once, including inactive objects, and caches it in the field.
    /// Callers still null-check because no controller may exist in the scene.
    /// </summary>
    private ModeController MC()
    {
        if (modeController == null) modeController = FindObjectOfType<ModeController>(true);
        return modeController;
    }

    public bool IsOpen()
    {
        return ToolOptionsSidebarPage.IsOpen(MC(), ModeController.UIMode.PolytoriaOptions);
    }

    /// <summary>
    /// Builds the page before switching tabs so the sidebar has content when it opens. The closing
    /// Refresh then brings the body highlight and both switches in line with the avatar's state at
    /// that moment.
    /// </summary>
    public void Toggle()
    {
        EnsureBuilt();
        ModeController m = MC();
        if (m != null) m.OnTabClicked(ModeController.UIMode.PolytoriaOptions);
        Refresh();
    }

    public void Close()
    {
        ModeController m = MC();
        if (m != null) m.ClosePolytoriaOptions();
    }

    /// <summary>
    /// Does nothing until EnsureBuilt has created the page. Button i is checked against catalog
    /// name i, which works because EnsureBuilt adds the buttons in catalog order.
    /// </summary>
    public void Refresh()
    {
        if (page == null) return;
        string current = avatar != null ? avatar.CurrentBodyName() : "";
        for (int i = 0; i < bodyButtons.Count; i++)
        {
            bool on = bodies != null && bodies.NameOf(i) == current;
            if (theme != null) theme.SetAccentBorder(bodyButtons[i], on);
            // The accent border and the "selected" class are switched together, so styling and
            // theme agree on which body is current.
            if (on) bodyButtons[i].AddToClassList("selected");
            else bodyButtons[i].RemoveFromClassList("selected");
        }
        SidebarControls.SetToggle(guideToggle, avatar != null && avatar.IsGuideVisible(), theme);
        // The guide switch shows the guide's visible state but is disabled when there is no avatar
        // or the avatar has no guide layer.
        if (guideToggle != null) guideToggle.SetEnabled(avatar != null && avatar.HasGuideLayer());
        SidebarControls.SetToggle(headToggle, avatar != null && avatar.IsHeadLocked(), theme);
    }

    /// <summary>
    /// Runs once. After the page exists the first check returns straight away. If the document or
    /// its root isn't ready yet, it returns without building, and the next Toggle tries again.
    /// </summary>
    private void EnsureBuilt()
    {
        if (page != null) return;
        if (uiDocument == null || uiDocument.rootVisualElement == null) return;
        if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
        page = ToolOptionsSidebarPage.BuildCollapsible(uiDocument.rootVisualElement, "polytoria-options-sidebar", "polytoria-options-body");
        if (page == null) return;

        VisualElement body = ToolOptionsSidebarPage.AddSection(page, "Body").Content;
        SidebarControls.Note(body, "Pick the body to paint on. Your paint is carried over to the new body as a layer.");
        int count = bodies != null ? bodies.Count : 0;
        for (int i = 0; i < count; i++)
        {
            // Copies the loop variable so each click handler keeps its own body index.
            int index = i;
            // A click has the tool switch to that body, then refreshes so the highlight moves to
            // it.
            Button b = SidebarControls.Button(body, theme, bodies.NameOf(i), bodies.NoteOf(i), () => { if (tool != null) tool.PickBody(index); Refresh(); });
            bodyButtons.Add(b);
        }

        body = ToolOptionsSidebarPage.AddSection(page, "Template").Content;
        guideToggle = SidebarControls.Tick(body, theme, "Show Guide", "The template guide layer: where each part of the clothing image lands.",
            v => { if (avatar != null) avatar.SetGuideVisible(v); if (tool != null) tool.RefreshControls(); });
        headToggle = SidebarControls.Tick(body, theme, "Lock Head", "Keep paint off the head; the face is exported on its own.",
            v => { if (avatar != null) avatar.SetHeadLocked(v); if (tool != null) tool.RefreshControls(); });

        body = ToolOptionsSidebarPage.AddSection(page, "Export").Content;
        SidebarControls.Note(body, "Clothing writes the shirt and pants image Polytoria takes; Face writes the head's face image.");
        SidebarControls.Button(body, theme, "Export Clothing PNG", "Write the clothing texture.", () => { if (tool != null) tool.ExportClothing(); });
        SidebarControls.Button(body, theme, "Export Face PNG", "Write the face texture.", () => { if (tool != null) tool.ExportFace(); });
        // Sets the initial highlight and switch states on the newly built controls.
        Refresh();
    }
}
