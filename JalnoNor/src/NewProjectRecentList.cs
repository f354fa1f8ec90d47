using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The "Recently Opened Meshes" list on the new project screen: lists the model files the user
// loaded in earlier sessions, each row showing the mesh name. Clicking a row clears the scene
// and loads that model afresh (clear the scene, ask the resolution question, load the file).
// This only fills the held box. If the box cannot be found the component logs a warning and
// stays inert, so an edit to the .uxml cannot crash the scene - the list simply goes missing.
public class NewProjectRecentList : MonoBehaviour
{
   /// <summary>
   /// Optional; when unset, Open logs a warning and loads nothing, but it still closes the window.
   /// </summary>
   public AppManager appManager;
   public NewProjectWindowController window;

   // rows currently shown (debug/verify)
   public int lastRowCount;

   /// <summary>
   /// Stays null until Initialize finds the box, and Rebuild returns at once while it is null.
   /// </summary>
   private VisualElement section;       // np-recent-section - the held box; hidden when nothing is recorded
   private VisualElement listContainer; // where the rows go: the section itself
   private static readonly Color RowFill = new Color(0.13f, 0.15f, 0.18f, 1f);
   private static readonly Color RowHoverFill = new Color(0.18f, 0.21f, 0.25f, 1f);
   private static readonly Color RowText = new Color(0.78f, 0.81f, 0.86f, 1f);
   private static readonly Color MissingText = new Color(0.55f, 0.45f, 0.45f, 1f);
   private static readonly Color EmptyText = new Color(0.50f, 0.55f, 0.62f, 1f);

   [Tooltip("Height of a recent-mesh row in pixels.")]
   public int rowHeight = 26;

   [Tooltip("Vertical gap between recent-mesh rows in pixels.")]
   public int rowGap = 2;

   [Tooltip("Accent colour of a recent-mesh row: its left edge and its 'mesh' tag.")]
   public Color meshColor = new Color(0.36f, 0.76f, 0.86f, 1f);

   // Finds the dressed box and fills it. Paths added or removed later just call Rebuild()
   // afresh (or reopen the window, which builds the screen from scratch each time it is shown).
   public void Initialize(VisualElement root)
   {
      if (root == null) return;

      section = root.Q<VisualElement>("np-recent-section");
      if (section == null)
      {
         Debug.LogWarning("[NewProject] No 'np-recent-section' element found; recent meshes will not appear.");
         return;
      }

      listContainer = section;
      Rebuild();
   }

   // Re-reads the list from the store and redraws the rows; the section hides itself when empty.
   public void Rebuild()
   {
      // Inert until Initialize has found the box, so an early or repeated call draws nothing.
      if (section == null || listContainer == null) return;

      // Rows are rebuilt from scratch each time, so old click handlers go with their rows and none
      // pile up.
      listContainer.Clear();
      List<string> list = RecentMeshFiles.List();
      // Counts every stored path, missing ones included, because each of them gets a row.
      lastRowCount = list.Count;

      // An empty store hides the whole box, heading and all, rather than showing an empty frame.
      if (list.Count == 0)
      {
         section.style.display = DisplayStyle.None;
         return;
      }
      section.style.display = DisplayStyle.Flex;

      for (int i = 0; i < list.Count; i++)
      {
         listContainer.Add(MakeRow(list[i]));
      }
   }

   private VisualElement MakeRow(string path)
   {
      // The check runs once when the row is built, so a file removed while the screen is open
      // keeps a normal row until the next Rebuild.
      bool missing = !RecentMeshFiles.Exists(path);

      VisualElement row = new VisualElement();
      row.style.flexDirection = FlexDirection.Row;
      row.style.alignItems = Align.Center;
      row.style.flexShrink = 0;
      row.style.height = rowHeight;
      row.style.marginBottom = rowGap;
      row.style.paddingLeft = 8;
      row.style.paddingRight = 8;
      row.style.backgroundColor = RowFill;
      row.style.borderTopLeftRadius = 6;
      row.style.borderTopRightRadius = 6;
      row.style.borderBottomLeftRadius = 6;
      row.style.borderBottomRightRadius = 6;
      row.style.borderLeftWidth = 3;
      row.style.borderLeftColor = meshColor;
      row.tooltip = missing ? "This file is not there any more: " + path : "Start a new project from this mesh: " + path;

      Label nameLabel = new Label(RecentMeshFiles.DisplayName(path) + (missing ? "  (missing)" : ""));
      nameLabel.style.flexGrow = 1;
      nameLabel.style.flexShrink = 1;
      nameLabel.style.overflow = Overflow.Hidden;
      nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
      nameLabel.style.fontSize = 12;
      nameLabel.style.color = missing ? MissingText : RowText;
      // A long name is cut in the middle, so both its start and its end stay visible.
      nameLabel.style.textOverflow = TextOverflow.Ellipsis;
      nameLabel.style.unityTextOverflowPosition = TextOverflowPosition.Middle;
      // Name and tag ignore the pointer, so every click and hover lands on the row and its
      // handlers.
      nameLabel.pickingMode = PickingMode.Ignore;
      row.Add(nameLabel);

      Label kind = new Label("mesh");
      kind.style.flexShrink = 0;
      kind.style.marginLeft = 8;
      kind.style.fontSize = 11;
      kind.style.color = meshColor;
      kind.pickingMode = PickingMode.Ignore;
      row.Add(kind);

      if (missing)
      {
         // No file behind this any more - opening it cannot work, so clicking clears the stale
         // entry instead.
         row.style.opacity = 0.55f;
         row.RegisterCallback<ClickEvent>(evt =>
         {
            // Removing from the store and then rebuilding drops this row and its handler with it.
            RecentMeshFiles.Remove(path);
            Rebuild();
            // Keeps the click from reaching the section or the window behind it.
            evt.StopPropagation();
         });
         return row;
      }

      // Only rows that can be opened get the hover fill; greyed rows stay flat.
      row.RegisterCallback<MouseEnterEvent>(evt => { row.style.backgroundColor = RowHoverFill; });
      row.RegisterCallback<MouseLeaveEvent>(evt => { row.style.backgroundColor = RowFill; });
      row.RegisterCallback<ClickEvent>(evt =>
      {
         Open(path);
         evt.StopPropagation();
      });
      return row;
   }

   // Opens a recent mesh: close the window, clear the scene and load the file through
   // AppManager.LoadModelFromPath, flagging that the resolution question be asked on that load.
   public void Open(string path)
   {
      if (string.IsNullOrEmpty(path)) return;

      if (window != null)
      {
         // The window closes before the AppManager check, so it also shuts when nothing loads.
         window.SetOpen(false);
      }

      if (appManager == null)
      {
         Debug.LogWarning("[NewProject] Recent mesh clicked but no AppManager is wired; nothing was loaded: " + path);
         return;
      }

      Debug.Log("[NewProject] Recent mesh: clearing the scene and reloading " + path);
      // The scene is cleared first, then the flag is set, then the load runs; the flag has to be
      // set before LoadModelFromPath so that this load asks the resolution question.
      appManager.ClearScene();
      appManager.askResolutionOnNextLoad = true;
      appManager.LoadModelFromPath(path);
   }
}
