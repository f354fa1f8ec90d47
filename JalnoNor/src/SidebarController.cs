using UnityEngine;
using UnityEngine.UIElements;

/// <summary>
/// Populates sidebar content and wires up collapsible sections.
/// Sections inside #sidebar are defined in UXML and auto-wired.
/// </summary>
public class SidebarController : MonoBehaviour {

    /// <summary>When true, every section starts collapsed - just click a heading to open it.
    /// The user's own open/closed choice is still remembered once they change it.</summary>
    public bool startCollapsed = true;

    // Collapsible sections (assigned in Initialize - must match UXML names)
    public CollapsibleSection brushSettingsSection;
    public CollapsibleSection vertexColorSection;
    public CollapsibleSection stampsSection;
    public CollapsibleSection texturesSection;
    public CollapsibleSection layersSection;
    public CollapsibleSection brushAngleSection;
    public CollapsibleSection depthPaintSection;
    public CollapsibleSection seamFixSection;
    public CollapsibleSection blurSection;
    public CollapsibleSection sharpenSection;
    public CollapsibleSection fileSection;
    public CollapsibleSection meshesSection;
    public CollapsibleSection meshActionsSection;
    public CollapsibleSection exportSettingsSection;
    public CollapsibleSection fbxExportSection;
    public CollapsibleSection referenceMeshSection;
    public CollapsibleSection ambientSection;
    public CollapsibleSection keyLightSection;
    public CollapsibleSection lightDirectionSection;
    public CollapsibleSection shadowsSection;
    public CollapsibleSection uiScaleSection;
    public CollapsibleSection interfaceColorSection;
    public CollapsibleSection resolutionSection;
    public CollapsibleSection scrollSection;
    public CollapsibleSection penInputSection;
    public CollapsibleSection gizmoSection;
    public CollapsibleSection licenseSection;
    public CollapsibleSection consoleSection;
    public CollapsibleSection refsSection;
    public CollapsibleSection liveRegionsSection;
    // Optional; if no node named "section-live-regions" is in the UXML
    // this stays null and the section is simply left out.

    // Store reference to documents
    private UIDocument uiDocument;

    public void Initialize(UIDocument doc) {
        uiDocument = doc;
        var root = uiDocument.rootVisualElement;

        // Wire up sections from UXML by name
        brushSettingsSection = WireSection(root, "section-brush-settings");
        brushAngleSection = WireSection(root, "section-brush-angle");
        depthPaintSection = WireSection(root, "section-depth-paint");
        seamFixSection = WireSection(root, "section-seamfix");
        // Sections wired without keeping the result still get collapse and persistence; only the
        // field reference is dropped.
        WireSection(root, "section-streak");
        stampsSection = WireSection(root, "section-stamps");
        texturesSection = WireSection(root, "section-textures");
        layersSection = WireSection(root, "section-layers");
        fileSection = WireSection(root, "section-file");
        meshesSection = WireSection(root, "section-meshes");
        WireSection(root, "section-normal-smooth");
        referenceMeshSection = WireSection(root, "section-reference-mesh");
        WireSection(root, "section-canvas-resolution");
        meshActionsSection = WireSection(root, "section-mesh-actions");
        ambientSection = WireSection(root, "section-ambient");
        keyLightSection = WireSection(root, "section-keylight");
        lightDirectionSection = WireSection(root, "section-light-direction");
        shadowsSection = WireSection(root, "section-shadows");
        WireSection(root, "section-base-material");
        WireSection(root, "section-clay-preview");
        WireSection(root, "section-environment");
        WireSection(root, "section-ambient-occlusion");
        WireSection(root, "section-edge-wear");
        WireSection(root, "section-edge-angle");
        WireSection(root, "section-smart-wear");
        WireSection(root, "section-generator");
        WireSection(root, "section-hpbake");
        WireSection(root, "section-breakup");
        uiScaleSection = WireSection(root, "section-ui-scale");
        WireSection(root, "section-undo");
        WireSection(root, "section-memory");
        WireSection(root, "section-tool-names");
        WireSection(root, "section-auto-transparent");
        WireSection(root, "section-quiver");
        WireSection(root, "section-navigation");
        // interfaceColorSection shares the UI-scale section rather than wiring its own node, so
        // collapsing one collapses the other. Fields such as vertexColorSection, blurSection and
        // sharpenSection are never assigned here and stay null.
        interfaceColorSection = uiScaleSection;
        WireSection(root, "section-units");
        WireSection(root, "section-texture-export");
        WireSection(root, "section-auto-scale-import");
        WireSection(root, "section-import-silhouettes");
        WireSection(root, "section-subpatch");
        WireSection(root, "section-selection");
        scrollSection = WireSection(root, "section-scroll");
        WireSection(root, "section-rotation-style");
        WireSection(root, "section-viewport-guide");
        WireSection(root, "section-brush-sliders");
        WireSection(root, "section-brush-cursor");
        WireSection(root, "section-wireframe-color");
        WireSection(root, "section-pbr");
        WireSection(root, "section-extract-pbr");
        WireSection(root, "section-normal-from-albedo");
        WireSection(root, "section-normal-from-height");
        WireSection(root, "section-moisture");
        WireSection(root, "section-photomesh");
        WireSection(root, "section-roundtrip-test");
        WireSection(root, "section-model-import");
        WireSection(root, "section-online-materials");
        WireSection(root, "section-hover-info");
        WireSection(root, "section-auto-select");
        WireSection(root, "section-presentation");
        penInputSection = WireSection(root, "section-pen-input");
        WireSection(root, "section-default-folders");
        gizmoSection = WireSection(root, "section-gizmo");
        WireSection(root, "section-ai-tools");
        licenseSection = WireSection(root, "section-license");
        WireSection(root, "section-autosave");
        WireSection(root, "section-update");
        WireSection(root, "section-visual-details");
        WireSection(root, "section-reset");
        consoleSection = WireSection(root, "section-console");
        refsSection = WireSection(root, "section-refs");
        // Order matters: every explicit call must run before WireStraySections, or those sections
        // would be picked up as strays and logged.
        liveRegionsSection = WireSection(root, "section-live-regions");

        // Catch-all: a section whose collapsible markup is still in the hierarchy
        // but which nothing wired would sit there stuck open - see
        // WireStraySections. Any such section gets wired (at the end) here.
        WireStraySections(root);

        // Runs after the stray pass so sections wired there are collapsed too.
        if (startCollapsed) CollapseAll(root);
    }

    /// <summary>Collapses every section that is currently collapsible. This is the
    /// effect of the "start everything collapsed" preference.</summary>
    public void CollapseAll(VisualElement root) {
        if (root == null) return;
        // Query collects only elements already replaced by a CollapsibleSection, so unwired markup
        // is untouched.
        var sections = root.Query<CollapsibleSection>().ToList();
        for (int i = 0; i < sections.Count; i++) {
            var section = sections[i];
            // SetCollapsed here does not raise OnUserToggled, so this preference never overwrites
            // the saved per-section state.
            if (section != null && section.IsCollapsible) section.SetCollapsed(true);
        }
    }

    /// <summary>
    /// Removes the named element and its children outright, leaving no placeholder in the sidebar.
    /// </summary>
    private void RemoveSection(VisualElement root, string sectionName) {
        var section = root.Q(sectionName);
        if (section != null) section.RemoveFromHierarchy();
    }

    /// <summary>
    /// Catch-all for sections that carry collapsible markup but were never wired by the
    /// explicit WireSection list in Initialize. Such a section would otherwise stay in the
    /// sidebar with nothing to manage it - no collapse, no persistence.
    /// Walks the tree for anything still carrying the collapsible markup that never got
    /// wrapped, logs a warning so the missing wiring is visible in the console, then wires
    /// it so it at least behaves like every other section. Runs after all explicit
    /// WireSection calls, so those sections are already replaced by their
    /// CollapsibleSection and never match.
    /// </summary>
    private void WireStraySections(VisualElement root) {
        if (root == null) return;
        // Snapshot to a list first, because WireSection replaces elements in the tree while this
        // loop walks it.
        var stray = root.Query<VisualElement>(className: CollapsibleSection.rootClass).ToList();
        for (int i = 0; i < stray.Count; i++) {
            var element = stray[i];
            // Wired sections are CollapsibleSection instances, which is what keeps them from being
            // wired a second time.
            if (element == null || element is CollapsibleSection) continue;
            // WireSection looks sections up by name, so an unnamed one has no way to be found.
            if (string.IsNullOrEmpty(element.name)) {
                Debug.LogWarning("[SidebarController] A collapsible-section has NO name attribute, so it cannot be wired and will stay stuck open. Give it a name in the UXML.");
                continue;
            }
            Debug.LogWarning("[SidebarController] Section '" + element.name + "' has collapsible markup but was never wired, so it would have been stuck open. Wiring it now - add a WireSection(root, \"" + element.name + "\") call to put it in the intended order.");
            // Root-wide lookup by name: if two elements share this name, the first match in the
            // tree is wired, which may not be this element.
            WireSection(root, element.name);
        }
    }

    /// <summary>Wraps a UXML section element that already has collapsible markup into a CollapsibleSection.</summary>
    private CollapsibleSection WireSection(VisualElement root, string sectionName) {
        // Q returns the first match anywhere under root, so section names must be unique in the
        // document.
        var section = root.Q(sectionName);
        if (section == null) {
            Debug.LogWarning("[SidebarController] Could not find section: " + sectionName);
            return null;
        }

        var title = section.Q<Label>(null, "collapsible-title");
        // Falls back to the element name when the markup has no title label.
        string titleText = title != null ? title.text : sectionName;
        var content = section.Q(null, "collapsible-content");

        var collapsible = new CollapsibleSection(titleText);
        collapsible.name = sectionName; // keep the stable name so it can be looked up / shown / hidden later

        // Move content children into the collapsible
        if (content != null) {
            // Always take index 0: removing a child shifts the rest down, so indexing by a counter
            // would skip every other child.
            while (content.childCount > 0) {
                var child = content[0];
                child.RemoveFromHierarchy();
                collapsible.Content.Add(child);
            }
        }

        // Swap the UXML section for the collapsible in the sidebar
        var parent = section.parent;
        // Remembering the index keeps the section in its UXML position instead of moving it to the
        // end.
        int idx = parent.IndexOf(section);
        parent.Remove(section);
        parent.Insert(idx, collapsible);

        // Restore this section's saved open/closed state - the user's last expand or
        // collapse choice. The start-collapsed preference overrides it, and that
        // override is not written back.
        bool startOpen = !startCollapsed && UserPreferences.GetSectionOpen(sectionName, false);
        collapsible.SetCollapsed(!startOpen);

        // Persist the section's open/closed state every time the user toggles it.
        collapsible.OnUserToggled += (bool nowCollapsed) => UserPreferences.SaveSectionOpen(sectionName, !nowCollapsed);

        return collapsible;
    }
}
