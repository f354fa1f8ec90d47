using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UIElements;

// Dresses the new project screen's starter cards: each card becomes a picture well on top,
// its name and one line of text below.
//
// The cards keep their names and the click handlers the menu wired; only what is SHOWN is
// dressed.
public class NewProjectStarterCards : MonoBehaviour
{
   /// <summary>
   /// Filled in DressAll from this object, and added to it when it is absent.
   /// </summary>
   public NewProjectStarterText text;

   public UIThemeController theme;

   [Tooltip("How many starter cards are on screen - the heading above them says so with this count; 0 before DressAll has run.")]
   public int cardCount;

   [Tooltip("The words shown for the import card (supported formats read from ModelFileExtensions); empty before DressAll has run.")]
   public string importBody;

   // The heading reads headingLead + card count + headingTail.
   [NonSerialized] public string headingLead = "Start Here - ";
   [NonSerialized] public string headingTail = " fun things to do...";

   // Picture names that could not be loaded from Resources during the last DressAll.
   public List<string> missingImages = new List<string>();

   private Label heading;

   // Dresses every card in the starter list and writes the card count into the heading.
   public void DressAll(VisualElement root)
   {
      if (root == null) return;

      // Looked up once and reused; with no theme, hover leaves the stylesheet colours in place.
      if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
      if (text == null) text = GetComponent<NewProjectStarterText>();
      if (text == null) text = gameObject.AddComponent<NewProjectStarterText>();

      // Built after the text component is ensured, so its lead and tail come from that component
      // and not from the fallbacks.
      importBody = BuildImportBody();
      missingImages.Clear();
      // Reset before the list lookup, so a failed lookup leaves a count of 0.
      cardCount = 0;

      VisualElement list = root.Q<VisualElement>("np-starter-list");
      if (list == null)
      {
         Debug.LogWarning("[NewProject] No 'np-starter-list' element found; the starter cards are not dressed.");
         return;
      }

      // Only Buttons that carry the np-start-card class count; any other child of the list is left
      // alone.
      List<Button> cards = list.Query<Button>(null, "np-start-card").ToList();
      for (int i = 0; i < cards.Count; i++)
      {
         Button card = cards[i];
         // The import card's words come from the format list; every other card's come from the
         // text component, keyed by its name.
         string body = card.name == "np-import-btn" ? importBody : text.BodyFor(card.name);
         // card.text is read before DressCard clears it, and becomes the title.
         DressCard(card, card.text, body, text.ImageFor(card.name));
         cardCount++;
      }

      heading = root.Q<Label>("np-start-heading");
      // Runs only when the list was found; a missing heading element makes RefreshHeading do
      // nothing.
      RefreshHeading();

      if (missingImages.Count > 0)
      {
         Debug.LogWarning("[NewProject] Starter cards with no picture in Resources: " + string.Join(", ", missingImages.ToArray()));
      }
   }

   // Rewrites the heading with the card count and paints it in the current theme accent,
   // without rebuilding any card.
   public void RefreshHeading()
   {
      if (heading == null) return;

      heading.text = headingLead + cardCount + headingTail;
      heading.AddToClassList("accent-fg");
      if (theme != null) heading.style.color = theme.GetAccent();
   }

   // The import card's words: the lead and tail from the text component around the formats
   // listed in ModelFileExtensions, uppercased and joined with commas and a final "or".
   public string BuildImportBody()
   {
      string lead = text != null ? text.importLead : "Models can be ";
      string tail = text != null ? text.importTail : ".";
      StringBuilder sb = new StringBuilder(lead);
      string[] exts = ModelFileExtensions.All;
      for (int i = 0; i < exts.Length; i++)
      {
         // Separator rule: with ["obj","fbx","glb"] the result reads "OBJ, FBX or GLB"; with one
         // format there is no separator, and with none only the lead and tail are left.
         if (i > 0) sb.Append(i == exts.Length - 1 ? " or " : ", ");
         sb.Append(exts[i].ToUpperInvariant());
      }
      sb.Append(tail);
      return sb.ToString();
   }

   // Replaces a card's text content with a picture well over its words; keeps the click handler
   // the menu wired (it is on the Button, not its children).
   // imageResource names the picture in Resources; when it is empty or not found the well stays
   // bare and the name is recorded in missingImages.
   public void DressCard(Button btn, string title, string body, string imageResource)
   {
      if (btn == null) return;

      // The text is cleared too, or the Button would draw its old label on top of the new
      // children.
      btn.text = string.Empty;
      // Clear removes only the children; handlers registered on the Button itself stay.
      btn.Clear();

      VisualElement image = new VisualElement();
      image.AddToClassList("np-start-card-image");
      image.pickingMode = PickingMode.Ignore;
      Texture2D tex = string.IsNullOrEmpty(imageResource) ? null : Resources.Load<Texture2D>(imageResource);
      if (tex != null) image.style.backgroundImage = new StyleBackground(tex);
      else missingImages.Add(imageResource);
      btn.Add(image);

      VisualElement caption = new VisualElement();
      caption.AddToClassList("np-start-card-text");
      caption.pickingMode = PickingMode.Ignore;

      Label titleLabel = new Label(title);
      titleLabel.AddToClassList("np-start-card-title");
      titleLabel.pickingMode = PickingMode.Ignore;
      caption.Add(titleLabel);

      // A card with no body gets only its title, with no empty label left in the layout.
      if (!string.IsNullOrEmpty(body))
      {
         Label bodyLabel = new Label(body);
         bodyLabel.AddToClassList("np-start-card-body");
         bodyLabel.pickingMode = PickingMode.Ignore;
         caption.Add(bodyLabel);
      }

      btn.Add(caption);
      // Each DressCard call adds another set of hover handlers to the same Button.
      AttachHover(btn, titleLabel);
   }

   // Hovering a card paints its border and its name in the theme accent (UIThemeController);
   // leaving it, losing pointer capture or detaching from the panel puts both back to the
   // stylesheet's values.
   private void AttachHover(Button btn, Label title)
   {
      Action<bool> paint = (bool on) =>
      {
         if (on && theme != null)
         {
            Color accent = theme.GetAccent();
            theme.SetBorderColor(btn, accent);
            title.style.color = accent;
         }
         else
         {
            // StyleKeyword.Null drops the inline value, so the stylesheet's border and title
            // colours apply again.
            btn.style.borderTopColor = StyleKeyword.Null;
            btn.style.borderRightColor = StyleKeyword.Null;
            btn.style.borderBottomColor = StyleKeyword.Null;
            btn.style.borderLeftColor = StyleKeyword.Null;
            title.style.color = StyleKeyword.Null;
         }
      };
      btn.RegisterCallback<PointerEnterEvent>(_ => paint(true));
      btn.RegisterCallback<PointerLeaveEvent>(_ => paint(false));
      // Losing pointer capture or leaving the panel can happen without a leave event, and this
      // resets the paint in those cases.
      btn.RegisterCallback<PointerCaptureOutEvent>(_ => paint(false));
      btn.RegisterCallback<DetachFromPanelEvent>(_ => paint(false));
   }
}
