/*
 * Builds a small UI tree by hand, with a hidden settings sidebar holding a collapsible Undo
 * section and a library sidebar, then starts the sidebar and mode controllers. It checks that
 * revealing the toggle by name switches to Settings mode, shows that sidebar and unfolds the
 * section.
 */
using UnityEngine;
using UnityEngine.UIElements;
using Xunit;

public class FeatureRevealTests
{
    [Fact]
    public void RevealOpensTheClosedTabAndFoldedSectionHoldingTheControl()
    {
        var go = new GameObject("reveal test");
        var doc = go.AddComponent<UIDocument>();
        VisualElement root = doc.rootVisualElement;
        var settings = new VisualElement { name = "settings-sidebar" };
        root.Add(settings);
        var section = new VisualElement { name = "section-undo" };
        var title = new Label("Undo");
        title.AddToClassList("collapsible-title");
        section.Add(title);
        var content = new VisualElement();
        content.AddToClassList("collapsible-content");
        content.Add(new Toggle("Keep history on save") { name = "undo-keep-toggle" });
        section.Add(content);
        settings.Add(section);
        root.Add(new VisualElement { name = "library-sidebar" });

        // The program's start: sections folded, the Library tab showing.
        var sidebar = go.AddComponent<SidebarController>();
        sidebar.Initialize(doc);
        var mode = go.AddComponent<ModeController>();
        mode.Initialize(doc, go.AddComponent<AppManager>());
        // The section was added as a plain VisualElement, so this query finds a CollapsibleSection
        // only because an initialiser above replaced it under the same name.
        var folded = root.Q<CollapsibleSection>("section-undo");
        Assert.True(folded.IsCollapsed);
        Assert.Equal(DisplayStyle.None, settings.style.display.value);

        var reveal = go.AddComponent<FeatureRevealHighlighter>();
        reveal.Initialize(doc);
        reveal.RevealElement("undo-keep-toggle");

        Assert.Equal("Revealed 'undo-keep-toggle'.", reveal.lastReport);
        Assert.Equal(ModeController.UIMode.Settings, mode.currentMode);
        Assert.Equal(DisplayStyle.Flex, settings.style.display.value);
        Assert.False(folded.IsCollapsed);
        // Destroying the one GameObject also removes every component the test added to it.
        Object.DestroyImmediate(go);
    }
}
