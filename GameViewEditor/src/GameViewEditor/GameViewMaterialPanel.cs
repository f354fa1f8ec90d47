/*
 * Draws an IMGUI window that edits the shader properties of one material on the selected object's
 * MeshRenderer or SkinnedMeshRenderer, writing changes straight into the entries of
 * renderer.sharedMaterials. Draw picks the material slot and opens the window. DrawWindow sorts
 * the shader's properties into colour, number, vector and texture lists through Collect and
 * IsExposed, then passes each list to DrawGroup along with a drawer for that type. The slot index,
 * foldout states, scroll position and the active range-slider drag are kept on the instance, so
 * the same instance has to be drawn from OnGUI on every frame for that state to carry over.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Rendering;

namespace GameViewEditor
{
    /// <summary>
    /// The Material Properties window: auto-generates controls for every exposed property of the
    /// selected object's material — sliders for floats/ranges, RGBA sliders for colours and
    /// per-channel vector sliders. Window state lives on the instance.
    /// </summary>
    public class GameViewMaterialPanel
    {
        /// <summary>
        /// Overwritten with the return value of GUI.Window on each draw, so a dragged window stays
        /// where it was left.
        /// </summary>
        public Rect windowRect = new Rect(20, 200, 420, 520);
        public bool showMenu = true;

        /// <summary>
        /// Keyed by group title. An entry is stored the first time that group is drawn, and from
        /// then on it overrides the group's default.
        /// </summary>
        private readonly Dictionary<string, bool> _foldouts = new Dictionary<string, bool>();
        private Vector2 _scroll;
        /// <summary>
        /// Name of the property whose range slider is being dragged. It is reset to an empty string
        /// when no drag is active.
        /// </summary>
        private string _activeDragProperty = "";
        /// <summary>
        /// Which thumb is held: 1 is the lower (x) thumb, 2 is the upper (y) thumb, and 0 means
        /// none.
        /// </summary>
        private int _activeDragThumb;
        /// <summary>
        /// Persists across selections. Draw resets it to 0 when it is past the end of the current
        /// renderer's slot list, for example after switching from a three-slot mesh to a one-slot
        /// mesh.
        /// </summary>
        private int _matIndex;
        private Material _bound;

        /// <summary>
        /// Flips y before the test because the mouse position passed in has its origin at the
        /// bottom of the screen, while the window rect has its origin at the top. With
        /// Screen.height 1080 and mouse.y 900, the point tested is y 180.
        /// </summary>
        public bool ContainsScreenPoint(Vector2 mouse)
        {
            if (!showMenu) return false;
            return windowRect.Contains(new Vector2(mouse.x, Screen.height - mouse.y));
        }

        public void Draw(Transform selection)
        {
            if (selection == null) return;

            // MeshRenderer is tried first. SkinnedMeshRenderer is used only when there is no
            // MeshRenderer.
            Renderer renderer = selection.GetComponent<MeshRenderer>();
            if (renderer == null) renderer = selection.GetComponent<SkinnedMeshRenderer>();
            // With no renderer or no material slots, the window is not drawn at all for this
            // frame.
            if (renderer == null || renderer.sharedMaterials == null || renderer.sharedMaterials.Length == 0)
                return;

            // These are the shared materials, so every edit changes the material asset used by
            // every renderer that shares it.
            Material[] mats = renderer.sharedMaterials;
            if (_matIndex >= mats.Length) _matIndex = 0;
            _bound = mats[_matIndex];

            // The lambda captures this frame's renderer and slot array, so DrawWindow always works
            // on the current selection.
            windowRect = GUI.Window(1201, windowRect, id => DrawWindow(id, renderer, mats), "Material Properties");
        }

        private void DrawWindow(int id, Renderer renderer, Material[] mats)
        {
            // A slot can hold no material, and then only this message and the drag area are shown.
            if (_bound == null)
            {
                GUILayout.Label("No material on this mesh.", GUI.skin.box);
                GUI.DragWindow();
                return;
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(renderer.gameObject.name, GUILayout.Height(22));
            GUILayout.EndHorizontal();

            if (mats.Length > 1)
            {
                GUILayout.BeginHorizontal();
                GUILayout.Label("Slot", GUILayout.Width(60));
                // Adding mats.Length keeps the left operand non-negative, because C# % keeps the
                // sign of the dividend. With 3 slots, index 0 steps back to (0+3-1)%3 = 2.
                if (GUILayout.Button("<", GUILayout.Width(28))) _matIndex = (_matIndex + mats.Length - 1) % mats.Length;
                GUILayout.Label($"{_matIndex + 1}/{mats.Length}", GUILayout.Width(48));
                if (GUILayout.Button(">", GUILayout.Width(28))) _matIndex = (_matIndex + 1) % mats.Length;
                // Rebinds immediately so the properties listed below already belong to the newly
                // chosen slot in this same frame.
                _bound = mats[_matIndex];
                GUILayout.EndHorizontal();
            }

            GUILayout.Label(_bound.shader != null ? _bound.shader.name : "(no shader)", GUI.skin.box);

            _scroll = GUILayout.BeginScrollView(_scroll);

            // The lists are rebuilt on every draw, so a shader swap shows up on the next frame.
            List<int> colors = new List<int>(), ranges = new List<int>(), vectors = new List<int>(), textures = new List<int>();
            Collect(_bound, colors, ranges, vectors, textures);

            // Colours and parameters start expanded and vectors and textures start collapsed. The
            // defaults apply only until a header is clicked.
            DrawGroup("Color", colors.Count > 0, colors, _bound, DrawColorProperty);
            DrawGroup("Parameters", ranges.Count > 0, ranges, _bound, DrawFloatProperty);
            DrawGroup("Vectors", false, vectors, _bound, DrawVectorProperty);
            DrawGroup("Textures", false, textures, _bound, DrawTextureProperty);

            GUILayout.EndScrollView();
            // Dragging is limited to the top 20-pixel strip so that mouse-downs on the sliders
            // below are not taken as window drags.
            GUI.DragWindow(new Rect(0, 0, 10000, 20));
        }

        // -------------------------------------------------------------------------------------
        // Property discovery & UI
        // -------------------------------------------------------------------------------------

        private void Collect(Material mat, List<int> colors, List<int> ranges, List<int> vectors, List<int> textures)
        {
            Shader sh = mat.shader;
            if (sh == null) return;

            // Walks the shader's property indices in declaration order. The same indices are later
            // passed to the drawers, which look up names by index.
            int count = sh.GetPropertyCount();
            for (int i = 0; i < count; i++)
            {
                if (!IsExposed(sh, i)) continue;
                // Types not listed here are ignored. Int is grouped with Float and Range so that
                // all of them get the single-slider drawer.
                switch (sh.GetPropertyType(i))
                {
                    case ShaderPropertyType.Color: colors.Add(i); break;
                    case ShaderPropertyType.Float:
                    case ShaderPropertyType.Range:
                    case ShaderPropertyType.Int: ranges.Add(i); break;
                    case ShaderPropertyType.Vector: vectors.Add(i); break;
                    case ShaderPropertyType.Texture: textures.Add(i); break;
                }
            }
        }

        // Properties that are render-state enums or engine plumbing, not user parameters.
        private static readonly HashSet<string> SkipExact = new HashSet<string>
        {
            "_texcoord", "_MainTex_ST", "_BaseMap_ST", "_BumpMap_ST", "_EmissionMap_ST",
            "_MetallicGlossMap_ST", "_OcclusionMap_ST", "_DetailAlbedoMap_ST", "_DetailNormalMap_ST",
            "_SrcBlend", "_DstBlend", "_SrcBlendAlpha", "_DstBlendAlpha", "_ZWrite", "_ZTest", "_Cull",
            "_ColorMask", "_AlphaClip", "_ReceiveShadows", "_WorkflowMode", "_EnvironmentReflections",
            "_SpecularHighlights", "_SmoothnessTextureChannel", "_DetailNormalMapScale", "_UVSec",
            "_Mode", "_BumpScale",
        };

        /// <summary>
        /// Matched with case-sensitive StartsWith, so a property named "_stencilRef" would not be
        /// filtered out.
        /// </summary>
        private static readonly string[] SkipPrefix = { "unity_", "_Stencil", "_Queue", "hlslcc_" };

        private static bool IsExposed(Shader sh, int index)
        {
            var flags = sh.GetPropertyFlags(index);
            // Checks the shader flags first. Then a property is hidden when its name is empty, is
            // in SkipExact, or starts with any prefix in SkipPrefix.
            if ((flags & ShaderPropertyFlags.HideInInspector) != 0) return false;
            if ((flags & ShaderPropertyFlags.PerRendererData) != 0) return false;
            // Textures the material cannot modify are filtered too.
            if ((flags & ShaderPropertyFlags.NonModifiableTextureData) != 0) return false;

            string name = sh.GetPropertyName(index);
            if (string.IsNullOrEmpty(name)) return false;
            if (SkipExact.Contains(name)) return false;
            for (int i = 0; i < SkipPrefix.Length; i++)
                if (name.StartsWith(SkipPrefix[i])) return false;
            return true;
        }

        private static string NiceName(Shader sh, int index)
        {
            // The shader's display description is preferred. Without one, a single leading
            // underscore is stripped, so "_Glossiness" becomes "Glossiness".
            string description = sh.GetPropertyDescription(index);
            if (!string.IsNullOrEmpty(description)) return description;
            string name = sh.GetPropertyName(index);
            if (name.StartsWith("_")) name = name.Substring(1);
            return name;
        }

        private void DrawGroup(string title, bool defaultOpen, List<int> indices, Material mat, System.Action<Material, int> drawer)
        {
            // An empty list draws nothing at all, not even its header.
            if (indices.Count == 0) return;
            bool open;
            if (!_foldouts.TryGetValue(title, out open)) open = defaultOpen;
            // The stored state is read, toggled by a header click, and written back before the
            // body is drawn, so the click takes effect in the same frame.
            open = DrawHeader(title, open);
            _foldouts[title] = open;
            if (!open) return;

            GUILayout.BeginVertical("box");
            for (int i = 0; i < indices.Count; i++) drawer(mat, indices[i]);
            GUILayout.EndVertical();
        }

        private static bool DrawHeader(string title, bool expanded)
        {
            GUILayout.Space(5);
            string prefix = expanded ? "▼ " : "► ";
            // A new style is built on every call, copied from the current skin's button with text
            // aligned left and set in bold.
            var style = new GUIStyle(GUI.skin.button) { alignment = TextAnchor.MiddleLeft, fontStyle = FontStyle.Bold };
            if (GUILayout.Button(prefix + title, style, GUILayout.Height(25)))
                expanded = !expanded;
            return expanded;
        }

        private void DrawColorProperty(Material mat, int index)
        {
            Shader sh = mat.shader;
            string name = sh.GetPropertyName(index);
            if (!mat.HasProperty(name)) return;

            Color val = mat.GetColor(name);
            GUILayout.BeginVertical("box");
            GUILayout.BeginHorizontal();
            GUILayout.Label(NiceName(sh, index), GUILayout.Width(150));
            Color old = GUI.color;
            // The swatch is drawn fully opaque so that transparent colours can still be seen.
            GUI.color = new Color(val.r, val.g, val.b, 1f);
            GUILayout.Label("■", GUILayout.Width(20));
            GUI.color = old;
            GUILayout.EndHorizontal();

            GUILayout.BeginHorizontal(); GUILayout.Label("  R", GUILayout.Width(30)); float r = GUILayout.HorizontalSlider(val.r, 0f, 1f); GUILayout.Label(r.ToString("F2"), GUILayout.Width(40)); GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); GUILayout.Label("  G", GUILayout.Width(30)); float g = GUILayout.HorizontalSlider(val.g, 0f, 1f); GUILayout.Label(g.ToString("F2"), GUILayout.Width(40)); GUILayout.EndHorizontal();
            GUILayout.BeginHorizontal(); GUILayout.Label("  B", GUILayout.Width(30)); float b = GUILayout.HorizontalSlider(val.b, 0f, 1f); GUILayout.Label(b.ToString("F2"), GUILayout.Width(40)); GUILayout.EndHorizontal();

            bool hdr = (sh.GetPropertyFlags(index) & ShaderPropertyFlags.HDR) != 0;
            GUILayout.BeginHorizontal();
            GUILayout.Label(hdr ? "  A/I" : "  A", GUILayout.Width(30));
            // For HDR colours the last slider's upper bound grows with the current value, so the
            // value is not pushed into a smaller range. With a = 3.5 the range is 0 to 3.5, and
            // with a = 0.5 it is 0 to 2.
            float aMax = hdr ? Mathf.Max(2f, val.a) : 1f;
            float a = GUILayout.HorizontalSlider(val.a, 0f, aMax);
            GUILayout.Label(a.ToString("F2"), GUILayout.Width(40));
            GUILayout.EndHorizontal();

            GUILayout.EndVertical();

            Color next = new Color(r, g, b, a);
            // SetColor is called only when at least one channel differs from the value read at the
            // top of this draw.
            if (next != val) mat.SetColor(name, next);
        }

        private void DrawFloatProperty(Material mat, int index)
        {
            Shader sh = mat.shader;
            string name = sh.GetPropertyName(index);
            if (!mat.HasProperty(name)) return;

            ShaderPropertyType type = sh.GetPropertyType(index);
            // Int properties are read with GetInt, and all other types with GetFloat, so both end
            // up as a float for the slider.
            float val = type == ShaderPropertyType.Int ? mat.GetInt(name) : mat.GetFloat(name);

            float min = 0f, max = 1f;
            bool isInt = type == ShaderPropertyType.Int;
            // Range properties use the limits declared in the shader. Float and Int properties
            // fall back to GuessRange, which also decides whether the slider snaps to whole
            // numbers.
            if (type == ShaderPropertyType.Range)
            {
                Vector2 limits = sh.GetPropertyRangeLimits(index);
                min = limits.x; max = limits.y;
            }
            else if (type == ShaderPropertyType.Float || type == ShaderPropertyType.Int)
            {
                GuessRange(name, val, out min, out max, out isInt);
            }

            GUILayout.BeginHorizontal();
            GUILayout.Label(NiceName(sh, index), GUILayout.Width(180));
            float next = GUILayout.HorizontalSlider(val, min, max);
            // Snapping follows isInt from GuessRange, while the write below rounds every Int-typed
            // property regardless of that flag.
            if (isInt) next = Mathf.Round(next);
            GUILayout.Space(5);
            GUILayout.Label(isInt ? next.ToString("F0") : next.ToString("F3"), GUILayout.Width(50));
            GUILayout.EndHorizontal();

            // The tolerance skips writes when the slider returns the same value apart from float
            // noise.
            if (Mathf.Abs(next - val) > 0.0001f)
            {
                if (type == ShaderPropertyType.Int) mat.SetInt(name, Mathf.RoundToInt(next));
                else mat.SetFloat(name, next);
            }
        }

        // Best-effort bounds for properties that declare none: iteration counts, power/scale/
        // intensity-style tuning knobs, and straight 0-1 weights.
        private static void GuessRange(string prop, float val, out float min, out float max, out bool isInt)
        {
            isInt = false;
            // Matching runs on the lowercased name and the branches are tested in order. A name
            // like "_PowerIterations" therefore gets the whole-number range 1 to 16 and never the
            // power branch.
            string p = prop.ToLowerInvariant();
            if (p.Contains("iter"))
            {
                min = 1f; max = 16f; isInt = true;
            }
            else if (p.Contains("power") || p.Contains("scale") || p.Contains("intensity") || p.Contains("strength"))
            {
                // For a value of 4 this gives 0 to 8, and for 1.2 it gives 0 to 5.
                min = 0f; max = Mathf.Max(5f, val * 2f);
            }
            else if (p.Contains("gamma"))
            {
                min = 0.1f; max = 5f;
            }
            else
            {
                // The range always includes zero and the current value. For -3 it is -3 to 6, and
                // for 0 it is 0 to 1.
                min = Mathf.Min(0f, val);
                max = Mathf.Max(1f, Mathf.Abs(val) < 0.001f ? 1f : Mathf.Abs(val) * 2f);
            }
        }

        private void DrawVectorProperty(Material mat, int index)
        {
            Shader sh = mat.shader;
            string name = sh.GetPropertyName(index);
            if (!mat.HasProperty(name)) return;

            Vector4 val = mat.GetVector(name);
            string label = NiceName(sh, index);
            // The keyword test below runs on the lowercased shader property name, not on the
            // display label.
            string lower = name.ToLowerInvariant();

            // Threshold, transition and range vectors (min/max pairs in x/y) get a two-thumb
            // range slider. Anything else keeps the raw X/Y/Z/W sliders.
            if (lower.Contains("threshold") || lower.Contains("transition") || lower.Contains("range") || lower.Contains("minmax"))
            {
                // The bounds always include -1 to 1 and both current components. For (0.2, 3) the
                // track runs from -1 to 3.
                DrawMinMaxSlider(mat, name, label, Mathf.Min(-1f, val.x, val.y), Mathf.Max(1f, val.x, val.y), val);
                return;
            }

            GUILayout.BeginVertical("box");
            GUILayout.Label(label);
            val.x = DrawAxis("X", val.x);
            val.y = DrawAxis("Y", val.y);
            val.z = DrawAxis("Z", val.z);
            val.w = DrawAxis("W", val.w);
            GUILayout.EndVertical();
            // Unlike the colour and number drawers, this calls SetVector on every draw, whether or
            // not a slider moved.
            mat.SetVector(name, val);
        }

        private static float DrawAxis(string axis, float val)
        {
            GUILayout.BeginHorizontal();
            GUILayout.Label("  " + axis, GUILayout.Width(30));
            // Each component uses a fixed -2 to 2 slider.
            float next = GUILayout.HorizontalSlider(val, -2f, 2f);
            GUILayout.Label(next.ToString("F2"), GUILayout.Width(40));
            GUILayout.EndHorizontal();
            return next;
        }

        private void DrawMinMaxSlider(Material mat, string property, string labelName, float min, float max, Vector4 val)
        {
            float minVal = val.x;
            float maxVal = val.y;

            GUILayout.BeginVertical();
            GUILayout.BeginHorizontal();
            GUILayout.Label(labelName, GUILayout.Width(150));
            GUILayout.Label($"{minVal:F2} to {maxVal:F2}", GUILayout.Width(100));
            GUILayout.EndHorizontal();

            // Reserves a 350×24 layout rect, then insets it by 10 pixels on each side so thumbs
            // drawn at the ends stay inside.
            Rect barter = GUILayoutUtility.GetRect(350, 24);
            barter.width -= 20;
            barter.x += 10;

            // Track line
            GUI.Box(new Rect(barter.x, barter.y + 10, barter.width, 4), "");

            // InverseLerp clamps to 0 to 1, so a value outside the bounds sits at the end of the
            // track.
            float minT = Mathf.InverseLerp(min, max, minVal);
            float maxT = Mathf.InverseLerp(min, max, maxVal);

            float minX = barter.x + (minT * barter.width);
            float maxX = barter.x + (maxT * barter.width);

            // Blue active range line
            Color oldColor = GUI.color;
            GUI.color = new Color(0.18f, 0.52f, 1f, 0.8f);
            // The highlight is at least 1 pixel wide, so a collapsed range stays visible.
            GUI.DrawTexture(new Rect(minX, barter.y + 8, Mathf.Max(1, maxX - minX), 8), Texture2D.whiteTexture);
            GUI.color = oldColor;

            // Draw thumbs
            GUI.Box(new Rect(minX - 6, barter.y + 4, 12, 16), "");
            GUI.Box(new Rect(maxX - 6, barter.y + 4, 12, 16), "");

            // Handle drag logic
            Event current = Event.current;
            if (current.type == EventType.MouseDown && barter.Contains(current.mousePosition))
            {
                float distMin = Mathf.Abs(current.mousePosition.x - minX);
                float distMax = Mathf.Abs(current.mousePosition.x - maxX);
                // A press grabs the nearer thumb within 20 pixels. When both thumbs are the same
                // distance away, the upper thumb is taken, so thumbs that overlap can still be
                // pulled apart upward.
                if (distMin < distMax && distMin < 20) { _activeDragProperty = property; _activeDragThumb = 1; current.Use(); }
                else if (distMax < 20) { _activeDragProperty = property; _activeDragThumb = 2; current.Use(); }
            }

            // The drag state is compared against the property name, so only the slider that was
            // grabbed reacts while several are on screen.
            if (_activeDragProperty == property && _activeDragThumb > 0)
            {
                if (current.type == EventType.MouseDrag)
                {
                    float t = Mathf.Clamp01((current.mousePosition.x - barter.x) / barter.width);
                    // Maps the mouse position back into the bounds and rounds to hundredths. With
                    // bounds -1 to 1 and the mouse three quarters along the track, this gives 0.5.
                    float newVal = Mathf.Round(Mathf.Lerp(min, max, t) * 100.0f) / 100.0f;
                    // The thumbs cannot cross: the lower value is capped at the upper one, and the
                    // upper value is floored at the lower one.
                    if (_activeDragThumb == 1) minVal = Mathf.Min(newVal, maxVal);
                    else maxVal = Mathf.Max(newVal, minVal);
                    // Only x and y change; z and w are written back as they were read.
                    mat.SetVector(property, new Vector4(minVal, maxVal, val.z, val.w));
                    current.Use();
                }
                else if (current.type == EventType.MouseUp)
                {
                    // Releasing the mouse ends the drag so that later presses can pick a thumb
                    // again.
                    _activeDragProperty = ""; _activeDragThumb = 0; current.Use();
                }
            }
            GUILayout.EndVertical();
            GUILayout.Space(6);
        }


        private static void DrawTextureProperty(Material mat, int index)
        {
            // Textures are shown read-only.
            Shader sh = mat.shader;
            string name = sh.GetPropertyName(index);
            if (!mat.HasProperty(name)) return;
            // Shows only the bound texture's name and offers no way to change it.
            Texture tex = mat.GetTexture(name);
            GUILayout.BeginHorizontal();
            GUILayout.Label(NiceName(sh, index), GUILayout.Width(180));
            GUILayout.Label(tex != null ? tex.name : "(none)", GUI.skin.box);
            GUILayout.EndHorizontal();
        }
    }
}
