using System;
using UnityEngine;
using TriLibCore;
using TriLibCore.SFB;
using UnityEngine.UIElements;
using UnityEngine.Rendering;
using UnityEngine.Rendering.Universal;
using TMPro;
using Debug = UnityEngine.Debug;
using Object = UnityEngine.Object;
using Button = UnityEngine.UIElements.Button;
using Image = UnityEngine.UIElements.Image;

// ---------------------------------------------------------------------------------------------
// SmartDeleteCursorOverlay.cs - the Smart Delete brush's cursor.
// ---------------------------------------------------------------------------------------------
// A ring drawn with UI Toolkit elements at the pointer, sized each frame to the brush's world
// radius where the pointer meets the model, with four short bars around the centre and a faint
// inner ring at the brush's CORE RADIUS - the part the feather leaves untouched - so the two
// rings together show the feathered band.
// ---------------------------------------------------------------------------------------------


/// <summary>
/// An optional reticle for the Smart Delete brush: the brush circle, with a faint ring at the
/// brush's CORE RADIUS (the inner part the feather leaves untouched) sitting on top of it.
/// The core is what the feather leaves of the circle, so the two rings together show the fill
/// band between the solid outer circle and the inner line.
///
/// Drawn as UI Toolkit elements inside the given UIDocument.
/// </summary>
public class SmartDeleteCursorOverlay : MonoBehaviour
{
   public SmartDeleteController smartDeleteTool;
   public Camera viewCamera;
   public DecalSettings brushSettings;
   public PaintInputBlocker paintInputBlocker;
   public UIThemeController theme;

   public float armLength = 8f;
   public float thickness = 1.5f;
   public float innerThickness = 1f;
   public float gap = 3f;                // distance from the centre to the bars

   public float minCircleRadius = 5f;
   public float maxCircleRadius = 600f;

   public float innerRingAlpha = 0.55f;

   // Whether this reticle is on at all.
   public bool showReticle = true;

   // The last measured circle radius in panel units, kept for frames where the pointer misses
   // the model.
   float lastRadiusPanel = 40f;

   UIDocument uiDocument;
   VisualElement root;
   VisualElement ring;
   VisualElement innerRing;
   VisualElement left, right, up, down;

   bool built;

   // A press that BEGAN over UI is a UI drag, and it keeps the cursor hidden for its whole life,
   // even if the pointer wanders off a control mid-drag. Latched on press, cleared on release.
   bool pressStartedOverUI;

   public void Initialize(UIDocument doc)
   {
      uiDocument = doc;
      showReticle = UserPreferences.GetBrushReticle(true);
      Build();
   }

   public void SetReticleEnabled(bool on)
   {
      showReticle = on;
      if (!on) Hide();
   }

   /// <summary>The core ring's size as a fraction of the outer circle.</summary>
   public float CoreFraction()
   {
      // A null tool reads as a feather of 0.2, so the core sits at 0.8 of the circle; feather 1
      // gives 0, which Place then hides.
      float feather = smartDeleteTool != null ? Mathf.Clamp01(smartDeleteTool.feather) : 0.2f;
      return Mathf.Clamp01(1f - feather);
   }

   void Build()
   {
      if (built) return;
      if (uiDocument == null || uiDocument.rootVisualElement == null) return;
      VisualElement doc = uiDocument.rootVisualElement;

      // A zero-size, absolutely placed anchor that lets everything overflow: moving its left and
      // top moves every ring and bar at once, and children are placed relative to the pointer.
      root = new VisualElement();
      // Every element ignores picking, so the cursor never blocks clicks and never shows up in the
      // panel.Pick test in Update.
      root.pickingMode = PickingMode.Ignore;
      root.style.position = Position.Absolute;
      root.style.width = 0f;
      root.style.height = 0f;
      root.style.overflow = Overflow.Visible;
      root.style.display = DisplayStyle.None;
      doc.Add(root);

      ring = new VisualElement();
      ring.pickingMode = PickingMode.Ignore;
      ring.style.position = Position.Absolute;
      root.Add(ring);

      innerRing = new VisualElement();
      innerRing.pickingMode = PickingMode.Ignore;
      innerRing.style.position = Position.Absolute;
      root.Add(innerRing);

      left = MakeBar();
      right = MakeBar();
      up = MakeBar();
      down = MakeBar();

      built = true;
      // Starts hidden; Update shows it only once every condition passes.
      Hide();
   }

   VisualElement MakeBar()
   {
      VisualElement e = new VisualElement();
      e.pickingMode = PickingMode.Ignore;
      e.style.position = Position.Absolute;
      root.Add(e);
      return e;
   }

   void Update()
   {
      // The UIDocument may not have a root yet on the first frames, so building is retried each
      // frame until it succeeds.
      if (!built) { Build(); if (!built) return; }
      if (!showReticle) { Hide(); return; }

      if (smartDeleteTool == null || !smartDeleteTool.smartDeleteActive)
      {
         // Smart Delete is not the active tool, so the ring hides.
         Hide();
         return;
      }

      // A dormant tool owns the screen, and a pointer with nothing behind it points nowhere.
      if (paintInputBlocker != null && paintInputBlocker.ToolsDormant) { Hide(); return; }
      if (!PointerInput.HasDevice()){ Hide(); return; }

      if (uiDocument == null || uiDocument.rootVisualElement == null) { Hide(); return; }
      var panel = uiDocument.rootVisualElement.panel;
      if (panel == null) { Hide(); return; }

      Vector2 screenPos = PointerInput.Position();
      Vector2 touchPanel = ToPanel(screenPos);
      // Anything pickable under the pointer counts as UI; the cursor's own elements are never
      // picked.
      bool onEphemeralUI = panel.Pick(touchPanel) != null;
      bool down = PointerInput.IsPressed();

      // Latch on the press frame only, so a drag that began on a control stays hidden even after
      // it leaves the control.
      if (PointerInput.WasPressedThisFrame()) pressStartedOverUI = onEphemeralUI;
      if (!down) pressStartedOverUI = false;

      if (pressStartedOverUI) { Hide(); return; }
      // Hovering UI with no press hides the ring; a press that began on the model keeps it shown
      // while passing over UI.
      if (!down && onEphemeralUI) { Hide(); return; }

      if (theme == null) theme = FindObjectOfType<UIThemeController>(true);
      Color c = theme != null ? theme.GetAccent() : new Color(0.10f, 0.90f, 1f, 1f);

      float circleRadiusPanel;
      // The return value is ignored: on a miss, circleRadiusPanel already holds the last measured
      // radius.
      TryScreenRadius(screenPos, out circleRadiusPanel);
      Place(touchPanel, circleRadiusPanel, c);
   }

   void Place(Vector2 centerPanel, float radius, Color c)
   {
      if (root == null) return;
      root.style.left = centerPanel.x;
      root.style.top = centerPanel.y;

      // Clamped again here because the fallback radius, and a measured one, can exceed
      // maxCircleRadius.
      float r = Mathf.Clamp(radius, minCircleRadius, maxCircleRadius);
      PlaceRing(ring, r, thickness, c);
      float coreRadius = r * CoreFraction();
      // The core ring only appears when it sits clear of both the outer ring and the centre
      // bars - otherwise the rings would pile on top of each other.
      if (innerRing != null)
      {
         // The 2-unit margins keep the core clear of the bars and of the outer ring. Example: r
         // 40, feather 0.2 gives core 32, which shows; r 6 gives core 4.8, under gap + 2 = 5, so
         // it hides.
         if (coreRadius >= gap + 2f && coreRadius <= r - 2f)
         {
            Color innerColor = c; innerColor.a *= Mathf.Clamp01(innerRingAlpha);
            PlaceRing(innerRing, coreRadius, innerThickness, innerColor);
            innerRing.style.display = DisplayStyle.Flex;
         }
         else innerRing.style.display = DisplayStyle.None;
      }

      // Bars start gap units from the centre and run armLength outward, each centred across its
      // thickness.
      PlaceBar(left, -gap - armLength, -thickness * 0.5f, armLength, thickness, c);
      PlaceBar(right, gap, -thickness * 0.5f, armLength, thickness, c);
      PlaceBar(up, -thickness * 0.5f, -gap - armLength, thickness, armLength, c);
      PlaceBar(down, -thickness * 0.5f, gap, thickness, armLength, c);
      root.style.display = DisplayStyle.Flex;
   }

   static void PlaceRing(VisualElement e, float rad, float width, Color c)
   {
      if (e == null) return;
      float d = rad * 2f;
      var s = e.style;
      // Offsetting by -rad centres the box on the anchor, and a corner radius of rad turns its
      // border into a circle.
      s.left = -rad;
      s.top = -rad;
      s.width = d;
      s.height = d;
      s.borderTopLeftRadius = rad;
      s.borderTopRightRadius = rad;
      s.borderBottomLeftRadius = rad;
      s.borderBottomRightRadius = rad;
      s.borderTopWidth = width;
      s.borderBottomWidth = width;
      s.borderLeftWidth = width;
      s.borderRightWidth = width;
      s.borderTopColor = c;
      s.borderBottomColor = c;
      s.borderLeftColor = c;
      s.borderRightColor = c;
   }

   static void PlaceBar(VisualElement e, float x, float y, float w, float h, Color c)
   {
      if (e == null) return;
      e.style.left = x;
      e.style.top = y;
      e.style.width = w;
      e.style.height = h;
      e.style.backgroundColor = c;
   }

   Vector2 ToPanel(Vector2 screen)
   {
      return RuntimePanelUtils.ScreenToPanel(
         uiDocument.rootVisualElement.panel,
         new Vector2(screen.x, Screen.height - screen.y));
   }

   // Hit the model under the pointer and project a point one brush-radius to the side: the gap
   // between the two projections is the ring's panel-space radius at that depth, and
   // re-measuring each frame keeps the circle matched to the model as it turns. Missing the
   // model falls back to the last measured size.
   bool TryScreenRadius(Vector2 screenPos, out float panelRadius)
   {
      panelRadius = lastRadiusPanel;
      if (viewCamera == null) viewCamera = Camera.main;
      if (viewCamera == null) return false;

      if (!Physics.Raycast(viewCamera.ScreenPointToRay(screenPos), out RaycastHit hit, float.PositiveInfinity,
                           OrientationGizmo.PaintRaycastMask()))
      {
         return false;
      }

      float radius = brushSettings != null ? brushSettings.radius : 0.25f;

      Vector3 fromScreen = viewCamera.WorldToScreenPoint(hit.point);
      // Offsetting along the camera's right axis keeps the side point at the same depth, so its
      // screen distance is the on-screen brush radius there.
      Vector3 sideScreen = viewCamera.WorldToScreenPoint(hit.point + viewCamera.transform.right * radius);
      Vector2 fromPanel = ToPanel(new Vector2(fromScreen.x, fromScreen.y));
      Vector2 sidePanel = ToPanel(new Vector2(sideScreen.x, sideScreen.y));

      // A degenerate projection, such as a point behind the camera, still yields at least
      // minCircleRadius.
      panelRadius = Mathf.Max(minCircleRadius, Vector2.Distance(fromPanel, sidePanel));
      lastRadiusPanel = panelRadius;
      return true;
   }

   void Hide()
   {
      if (root != null) root.style.display = DisplayStyle.None;
   }
}
