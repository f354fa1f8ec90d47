using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UIElements;

// The "Recently Opened Projects" list on the new project screen: shows the project files the
// user has opened in earlier sessions, each row showing the project name and last-saved time.
// Clicking a row hands the file to OpenFileRouter.OpenPath. Rows that no longer exist on disk
// are shown greyed, and clicking one removes it from the list instead of trying to load it.
//
// This component only fills the held box. If the box cannot be found, the component logs a
// warning and stays inert - an edit to the .uxml can never crash the scene, and the list
// simply goes missing.
public class NewProjectRecentProjects : MonoBehaviour
{
   public NewProjectWindowController window;
   /// <summary>
   /// Optional; Open looks for an instance in the scene, inactive ones included, when this is
   /// unset.
   /// </summary>
   public OpenFileRouter openFileRouter;

   [Tooltip("Height of a recent-project row in pixels.")]
   public int rowHeight = 26;

   [Tooltip("Vertical gap between recent-project rows in pixels.")]
   public int rowGap = 2;

   [Tooltip("Colour of the project name and of the row's left edge.")]
   public Color projectColor = new Color(0.96f, 0.72f, 0.32f, 1f);

   // rows currently shown (debug/verify)
   public int lastRowCount;

   /// <summary>
   /// Stays null until Initialize finds the box, and Rebuild returns at once while it is null.
   /// </summary>
   private VisualElement section;       // np-recent-projects-section - the held box; hidden when nothing is recorded
   private VisualElement listContainer; // where the rows go: the section itself
   private static readonly Color RowFill = new Color(0.13f, 0.15f, 0.18f, 1f);
   private static readonly Color RowHoverFill = new Color(0.18f, 0.21f, 0.25f, 1f);
   private static readonly Color DateText = new Color(0.50f, 0.55f, 0.62f, 1f);
   private static readonly Color MissingText = new Color(0.55f, 0.45f, 0.45f, 1f);

   // Finds the dressed box and fills it. Rows added or removed later just call
   // Rebuild() afresh (or reopen the window, which builds the screen from scratch each
   // time it is shown).
   public void Initialize(VisualElement root)
   {
      if (root == null) return;

      section = root.Q<VisualElement>("np-recent-projects-section");
      if (section == null)
      {
         Debug.LogWarning("[NewProject] No 'np-recent-projects-section' element found; recent projects will not appear.");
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
      List<string> list = RecentProjectFiles.List();
      lastRowCount = list.Count;

      if (list.Count == 0)
      {
         // An empty store hides the whole box rather than showing an empty frame.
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
      // The check runs once when the row is built; a project deleted while the screen is open
      // keeps a normal row until the next Rebuild.
      bool missing = !ProjectLocation.Exists(path);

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
      row.style.borderLeftColor = projectColor;
      row.tooltip = missing ? "This project is not there any more: " + path : "Open this project: " + path;

      Label nameLabel = new Label(ProjectLocation.DisplayName(path) + (missing ? "  (missing)" : ""));
      nameLabel.style.flexGrow = 1;
      nameLabel.style.flexShrink = 1;
      nameLabel.style.overflow = Overflow.Hidden;
      nameLabel.style.whiteSpace = WhiteSpace.NoWrap;
      nameLabel.style.fontSize = 12;
      nameLabel.style.color = missing ? MissingText : projectColor;
      // Name ellipsis (never date): a long name is cut in the middle, so both its start and
      // its end stay visible.
      nameLabel.style.textOverflow = TextOverflow.Ellipsis;
      nameLabel.style.unityTextOverflowPosition = TextOverflowPosition.Middle;
      // Labels ignore the pointer, so clicks and hover reach the row.
      nameLabel.pickingMode = PickingMode.Ignore;
      row.Add(nameLabel);

      if (!missing)
      {
         // DateTime.MinValue means there is no saved time, and then the row shows no date label.
         DateTime saved = ProjectLocation.SavedTime(path);
         if (saved != DateTime.MinValue)
         {
            Label dateLabel = new Label(FormatDate(saved));
            // The date never shrinks, so any shortening falls on the name, which has flexShrink 1.
            dateLabel.style.flexShrink = 0;
            dateLabel.style.marginLeft = 8;
            dateLabel.style.fontSize = 11;
            dateLabel.style.color = DateText;
            dateLabel.pickingMode = PickingMode.Ignore;
            row.Add(dateLabel);
         }
      }

      if (missing)
      {
         // No file behind this any more - opening it cannot work, so clicking clears the stale
         // entry instead.
         row.style.opacity = 0.55f;
         row.RegisterCallback<ClickEvent>(evt =>
         {
            // Removing from the store and then rebuilding drops this row and its handler with it.
            RecentProjectFiles.Remove(path);
            Rebuild();
            // Keeps the click from reaching the section or the window behind it.
            evt.StopPropagation();
         });
         return row;
      }

      row.RegisterCallback<MouseEnterEvent>(evt => { row.style.backgroundColor = RowHoverFill; });
      row.RegisterCallback<MouseLeaveEvent>(evt => { row.style.backgroundColor = RowFill; });
      row.RegisterCallback<ClickEvent>(evt =>
      {
         Open(path);
         evt.StopPropagation();
      });
      return row;
   }

   // Today -> "Today h:mm tt", yesterday -> "Yesterday", this year -> "MMM d", older -> "MMM d yyyy".
   public string FormatDate(DateTime t)
   {
      DateTime now = DateTime.Now;
      if (t.Date == now.Date) return "Today " + t.ToString("h:mm tt");
      // Yesterday shows no time of day; only today's entries do.
      if (t.Date == now.Date.AddDays(-1)) return "Yesterday";
      if (t.Year == now.Year) return t.ToString("MMM d");
      return t.ToString("MMM d yyyy");
   }

   // Opens a recent project file: close the window, find an OpenFileRouter if none is wired
   // and let it open the path.
   public void Open(string path)
   {
      if (string.IsNullOrEmpty(path)) return;

      if (window != null)
      {
         window.SetOpen(false);
      }

      if (openFileRouter == null)
      {
         // The true argument lets the search find a router on an inactive object, and the one
         // found is kept for later clicks.
         openFileRouter = FindObjectOfType<OpenFileRouter>(true);
      }

      if (openFileRouter == null)
      {
         Debug.LogWarning("[NewProject] Recent project clicked but no OpenFileRouter exists; nothing was opened: " + path);
         return;
      }

      Debug.Log("[NewProject] Recent project: opening " + path);
      openFileRouter.OpenPath(path);
   }
}
