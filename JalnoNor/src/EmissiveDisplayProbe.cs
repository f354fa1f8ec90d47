/*
 * A debug probe that writes a one-text report on the emissive paint setup when Space is pressed,
 * unless a UI text field has focus or the ribbon path tool is active. Run resets the shared
 * StringBuilder, and Body fills it. Body first records PBR mode, the emissive write state, the
 * stroke strength, the glow pass skip reason and several shader globals. It then raycasts from the
 * mouse, picks the paint manager under the cursor, and samples its albedo and emissive textures
 * and the emissive layers at the hit UV. Finally it lists every active paint manager through
 * PartLine, and the text is kept in lastReport and logged.
 */
using System.Text;
using JalnoNor.PBR;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UIElements;

public class EmissiveDisplayProbe : MonoBehaviour
{
	public PaintEngine paintEngine;

	public ChannelWriteMask writeMask;

	public PlainStrokeChannels plainStroke;

	public PbrPaintMode pbrMode;

	public GlowEmissivePass glowPass;

	public Camera viewCamera;

	public UIDocument uiDocument;

	public bool probeEnabled = true;

	public RibbonPathTool trackTool;

	/// <summary>
	/// Caps the side of the square copy that Summary reads back; for example, a 2048x1024 texture
	/// with 512 here is summarised at 512x512.
	/// </summary>
	public int summaryRes = 512;

	public string lastReport = "";

	/// <summary>
	/// Shared by Body, PartLine and ReadOnlyLayers, so those helpers only make sense while Run is
	/// building a report.
	/// </summary>
	private readonly StringBuilder sb = new StringBuilder();

	private void Update()
	{
		if (!probeEnabled)
		{
			return;
		}
		Keyboard current = Keyboard.current;
		// wasPressedThisFrame fires once per press, and the focus check keeps a space typed into a
		// text field from starting the probe.
		if (current != null && ((ButtonControl)current.spaceKey).wasPressedThisFrame && !IsTextInputFocused())
		{
			if (trackTool == null)
			{
				// The lookup is cached and only repeated while no tool has been found.
				trackTool = Object.FindObjectOfType<RibbonPathTool>();
			}
			if (!(trackTool != null) || !trackTool.active)
			{
				Run();
			}
		}
	}

	public void Run()
	{
		sb.Length = 0;
		sb.Append("[EmitProbe] ");
		// Catching here still logs whatever part of the report was built, followed by the
		// exception and its stack trace.
		try
		{
			Body();
		}
		catch (System.Exception ex)
		{
			sb.Append("\nEXCEPTION " + ex.GetType().Name + ": " + ex.Message + "\n" + ex.StackTrace);
		}
		lastReport = sb.ToString();
		Debug.Log(lastReport);
	}

	private void Body()
	{
		// Missing references are filled lazily; any that stay null print as "null" rather than
		// stopping the report.
		if (paintEngine == null)
		{
			paintEngine = Object.FindObjectOfType<PaintEngine>();
		}
		if (writeMask == null)
		{
			writeMask = Object.FindObjectOfType<ChannelWriteMask>();
		}
		if (plainStroke == null)
		{
			plainStroke = Object.FindObjectOfType<PlainStrokeChannels>();
		}
		if (pbrMode == null)
		{
			pbrMode = Object.FindObjectOfType<PbrPaintMode>();
		}
		if (glowPass == null)
		{
			glowPass = Object.FindObjectOfType<GlowEmissivePass>();
		}
		if (viewCamera == null)
		{
			viewCamera = Camera.main;
		}
		sb.Append("pbrMode.on=" + ((pbrMode != null) ? pbrMode.on.ToString() : "null"));
		sb.Append(" emitChipLit=" + ((writeMask != null) ? writeMask.IsWriting(PaintChannel.Emissive).ToString() : "null"));
		sb.Append(" emitValue=" + ((plainStroke != null) ? plainStroke.emissiveStrength.ToString("F2") : "null"));
		sb.Append(" glowRouteSkip='" + ((glowPass != null) ? glowPass.lastSkipReason : "null") + "'");
		sb.Append("\n globals: ambientMode=" + RenderSettings.ambientMode.ToString() + " ambient=" + Fmt(RenderSettings.ambientLight) + " envMatchOn=" + Shader.GetGlobalFloat("_SMPEnvMatchOn").ToString("F2") + " envGain=" + Shader.GetGlobalFloat("_SMPEnvGain").ToString("F3") + " emisGlow=" + Shader.GetGlobalFloat("_SMPEmissiveGlow").ToString("F2") + " spacePreview=" + Shader.GetGlobalFloat("_SMSpacePreview").ToString("F2") + " colorSpace=" + QualitySettings.activeColorSpace.ToString());
		// Without a paint engine there is nothing to raycast or list, so the hit and parts
		// sections are skipped.
		if (paintEngine == null)
		{
			sb.Append("\n paintEngine null");
			return;
		}
		if (viewCamera != null && Mouse.current != null)
		{
			Vector2 vector = Mouse.current.position.ReadValue();
			Ray ray = viewCamera.ScreenPointToRay(new Vector3(vector.x, vector.y));
			RaycastHit hitInfo;
			if (paintEngine.PaintRaycast(ray, float.PositiveInfinity, OrientationGizmo.PaintRaycastMask(), out hitInfo) && hitInfo.collider != null)
			{
				Mesh mesh = PaintGate.HitMesh(hitInfo);
				// Submesh 0 is assumed when the hit mesh cannot be found.
				int num = ((mesh != null) ? PaintGate.SubmeshOf(mesh, hitInfo.triangleIndex) : 0);
				XDPaint.PaintManager paintManager = null;
				// Prefers the manager on the hit object whose SubMesh matches; otherwise it keeps
				// the first manager on that object. With managers for sub 0 and sub 1, a hit on
				// sub 1 picks the second and a hit on sub 2 picks the first.
				for (int i = 0; i < paintEngine.activePaintManagers.Count; i++)
				{
					XDPaint.PaintManager paintManager2 = paintEngine.activePaintManagers[i];
					if (!(paintManager2 == null) && !(((Component)paintManager2).gameObject != ((Component)hitInfo.collider).gameObject))
					{
						if (paintManager2.SubMesh == num)
						{
							paintManager = paintManager2;
							break;
						}
						if (paintManager == null)
						{
							paintManager = paintManager2;
						}
					}
				}
				Vector2 textureCoord = hitInfo.textureCoord;
				sb.Append("\n HIT go='" + ((Object)((Component)hitInfo.collider).gameObject).name + "' sub=" + num.ToString() + " uv=(" + textureCoord.x.ToString("F4") + "," + textureCoord.y.ToString("F4") + ") normalWS=" + hitInfo.normal.ToString("F2"));
				if (paintManager == null)
				{
					sb.Append(" NO PAINT MANAGER (paint on demand not built?)");
				}
				else
				{
					sb.Append(" pmIndex=" + paintEngine.activePaintManagers.IndexOf(paintManager).ToString());
					PartLine(paintManager, full: true);
					XDPaint.PaintManager paintManager3 = paintEngine.ChannelManagerFor(paintManager, PaintChannel.Emissive);
					sb.Append("\n   albedo@uv=" + SampleMax(paintManager.GetResultRenderTexture(), textureCoord));
					// The emissive texture and its layers are only read once that channel's
					// manager is initialized.
					if (paintManager3 != null && paintManager3.Initialized)
					{
						sb.Append("\n   emisCombined@uv=" + SampleMax(paintManager3.GetResultRenderTexture(), textureCoord));
						ReadOnlyLayers(paintManager3, textureCoord);
					}
				}
			}
			else
			{
				sb.Append("\n HIT none (point at a dull light when you press SPACE)");
			}
		}
		sb.Append("\n PARTS (" + paintEngine.activePaintManagers.Count.ToString() + "):");
		for (int j = 0; j < paintEngine.activePaintManagers.Count; j++)
		{
			XDPaint.PaintManager paintManager4 = paintEngine.activePaintManagers[j];
			sb.Append("\n  [" + j.ToString() + "]");
			if (paintManager4 == null)
			{
				sb.Append(" null (not built yet)");
			}
			else
			{
				PartLine(paintManager4, full: false);
			}
		}
	}

	private void PartLine(XDPaint.PaintManager pm, bool full)
	{
		// Compares the material the engine reports with the one the renderer actually holds in
		// this submesh slot, and prints both when they differ.
		Material rendererMaterial = paintEngine.GetRendererMaterial(pm);
		Renderer component = ((Component)pm).gameObject.GetComponent<Renderer>();
		Material material = null;
		// Guards the slot index so a submesh outside the renderer's material array leaves the
		// shown material null.
		if (component != null && component.sharedMaterials != null && pm.SubMesh >= 0 && pm.SubMesh < component.sharedMaterials.Length)
		{
			material = component.sharedMaterials[pm.SubMesh];
		}
		sb.Append(" '" + ((Object)((Component)pm).gameObject).name + "' sub=" + pm.SubMesh.ToString());
		if (rendererMaterial == null)
		{
			sb.Append(" mat=null");
			return;
		}
		sb.Append(" mat='" + ((Object)rendererMaterial).name + "' shader='" + ((Object)rendererMaterial.shader).name + "'");
		if (material != rendererMaterial)
		{
			sb.Append(" RENDERER-MAT-DIFFERS shown='" + ((material != null) ? (((Object)material).name + "/" + ((Object)material.shader).name) : "null") + "'");
		}
		sb.Append(" queue=" + rendererMaterial.renderQueue.ToString());
		if (rendererMaterial.HasProperty("_Surface"))
		{
			sb.Append(" surface=" + rendererMaterial.GetFloat("_Surface").ToString("F0"));
		}
		if (rendererMaterial.HasProperty("_BaseColor"))
		{
			StringBuilder stringBuilder = sb;
			string value = " baseA=";
			Color color = rendererMaterial.GetColor("_BaseColor");
			stringBuilder.Append(value + color.a.ToString("F2"));
		}
		if (!rendererMaterial.HasProperty("_HasEmissive"))
		{
			sb.Append(" NO _HasEmissive PROPERTY");
		}
		else
		{
			sb.Append(" hasEmis=" + rendererMaterial.GetFloat("_HasEmissive").ToString("F1"));
			sb.Append(" strength=" + rendererMaterial.GetFloat("_EmissiveStrength").ToString("F2"));
			sb.Append(" base=" + Fmt(rendererMaterial.GetColor("_EmissiveBase")));
		}
		XDPaint.PaintManager paintManager = paintEngine.ChannelManagerFor(pm, PaintChannel.Emissive);
		// Without an initialized emissive manager the line ends here, since there is no emissive
		// texture to check or summarise.
		if (paintManager == null || !paintManager.Initialized)
		{
			sb.Append(" emis=NOT ALLOCATED");
			return;
		}
		RenderTexture resultRenderTexture = paintManager.GetResultRenderTexture();
		Texture texture = (rendererMaterial.HasProperty("_EmissiveTex") ? rendererMaterial.GetTexture("_EmissiveTex") : null);
		// "OK" needs the material's _EmissiveTex to be that very result texture object; any other
		// texture is named.
		sb.Append(" bound=" + ((texture == null) ? "null" : ((texture == resultRenderTexture) ? "OK" : ("OTHER '" + ((Object)texture).name + "'"))));
		// -1 marks a manager with no layers controller, as opposed to 0 layers.
		int num = ((paintManager.LayersController != null) ? paintManager.LayersController.Layers.Count : (-1));
		sb.Append(" layers=" + num.ToString());
		if (resultRenderTexture != null)
		{
			sb.Append(" rt=" + ((Texture)resultRenderTexture).width.ToString() + "x" + ((Texture)resultRenderTexture).height.ToString() + " " + resultRenderTexture.graphicsFormat.ToString() + " mips=" + resultRenderTexture.useMipMap.ToString());
			sb.Append(" " + Summary(resultRenderTexture));
		}
	}

	private void ReadOnlyLayers(XDPaint.PaintManager ePm, Vector2 uv)
	{
		if (ePm.LayersController == null)
		{
			return;
		}
		var layers = ePm.LayersController.Layers;
		for (int i = 0; i < layers.Count; i++)
		{
			XDPaint.Core.Layers.ILayer layer = layers[i];
			// Each layer is sampled at the same UV, so its values can be compared with
			// emisCombined.
			sb.Append("\n   layer" + i.ToString() + " '" + layer.Name + "' on=" + layer.Enabled.ToString() + " op=" + layer.Opacity.ToString("F2") + ((i == ePm.LayersController.ActiveLayerIndex) ? " ACTIVE" : "") + " @uv=" + SampleMax(layer.RenderTexture, uv));
		}
	}

	/// <summary>
	/// Reads a block of up to 9x9 texels around the UV and returns the texel at the UV plus the
	/// texel with the highest max(r,g,b) times alpha.
	/// </summary>
	private string SampleMax(RenderTexture rt, Vector2 uv)
	{
		if (rt == null)
		{
			return "null";
		}
		// For example, uv.x 0.5 on a 1024-wide texture gives column 512; the block then starts at
		// 508, clamped to 0..width-9 (1015) so all nine columns stay inside.
		int num = Mathf.Clamp((int)(uv.x * (float)((Texture)rt).width), 0, ((Texture)rt).width - 1);
		int num2 = Mathf.Clamp((int)(uv.y * (float)((Texture)rt).height), 0, ((Texture)rt).height - 1);
		int num3 = Mathf.Clamp(num - 4, 0, ((((Texture)rt).width - 9 < 0) ? 0 : (((Texture)rt).width - 9)));
		int num4 = Mathf.Clamp(num2 - 4, 0, ((((Texture)rt).height - 9 < 0) ? 0 : (((Texture)rt).height - 9)));
		// Textures narrower or shorter than 9 are read across their whole extent.
		int num5 = Mathf.Min(9, ((Texture)rt).width);
		int num6 = Mathf.Min(9, ((Texture)rt).height);
		// The texture is marked linear when the render texture is not sRGB, matching how its bytes
		// are stored.
		Texture2D texture2D = new Texture2D(num5, num6, TextureFormat.RGBA32, mipChain: false, !rt.sRGB);
		// The previously active render texture is restored so other rendering is unaffected by the
		// readback.
		RenderTexture active = RenderTexture.active;
		RenderTexture.active = rt;
		texture2D.ReadPixels(new Rect(num3, num4, num5, num6), 0, 0, recalculateMipMaps: false);
		RenderTexture.active = active;
		Color32[] pixels = texture2D.GetPixels32();
		// The temporary texture is destroyed right after copying its pixels, so repeated presses
		// do not leave textures behind.
		Object.Destroy(texture2D);
		Color32 val = pixels[0];
		float num7 = -1f;
		// Row offset times block width plus column offset; with column 512 from block start 508
		// and row 300 from block start 296, this gives 4*9+4 = 40, the middle of 81 texels.
		Color32 color = pixels[Mathf.Clamp((num2 - num4) * num5 + (num - num3), 0, pixels.Length - 1)];
		for (int i = 0; i < pixels.Length; i++)
		{
			// A texel with alpha 0 scores 0, and the starting value of -1 makes sure the first
			// texel is always taken.
			float num8 = (float)(int)Mathf.Max(pixels[i].r, Mathf.Max(pixels[i].g, pixels[i].b)) * pixels[i].a;
			if (num8 > num7)
			{
				num7 = num8;
				val = pixels[i];
			}
		}
		return "center" + B(color) + " max" + B(val);
	}

	/// <summary>
	/// Blits the whole texture into a square temporary texture, so a non-square source is
	/// stretched, then counts over the read-back texels.
	/// </summary>
	private string Summary(RenderTexture rt)
	{
		int num = Mathf.Min(summaryRes, Mathf.Max(((Texture)rt).width, ((Texture)rt).height));
		// The temporary texture keeps the source format and sRGB/linear handling, so the byte
		// values match what SampleMax would read.
		RenderTexture temporary = RenderTexture.GetTemporary(num, num, 0, rt.format, rt.sRGB ? RenderTextureReadWrite.sRGB : RenderTextureReadWrite.Linear);
		Graphics.Blit(rt, temporary);
		Texture2D texture2D = new Texture2D(num, num, TextureFormat.RGBA32, mipChain: false, !rt.sRGB);
		RenderTexture active = RenderTexture.active;
		RenderTexture.active = temporary;
		texture2D.ReadPixels(new Rect(0f, 0f, num, num), 0, 0, recalculateMipMaps: false);
		RenderTexture.active = active;
		// Released as soon as the readback is done; only the CPU copy is used after this.
		RenderTexture.ReleaseTemporary(temporary);
		Color32[] pixels = texture2D.GetPixels32();
		Object.Destroy(texture2D);
		int num2 = 0;
		int num3 = 0;
		Color32 color32 = new Color32(0, 0, 0, 0);
		float num4 = -1f;
		for (int i = 0; i < pixels.Length; i++)
		{
			// On the 0-255 byte scale, "painted" means alpha above 2, and "lit" also needs the
			// brightest colour channel above 8.
			if (pixels[i].a > 2)
			{
				num2++;
			}
			float num5 = Mathf.Max(pixels[i].r, Mathf.Max(pixels[i].g, pixels[i].b));
			if (pixels[i].a > 2 && num5 > 8f)
			{
				num3++;
			}
			float num6 = num5 * pixels[i].a;
			if (num6 > num4)
			{
				num4 = num6;
				color32 = pixels[i];
			}
		}
		return "painted=" + num2.ToString() + " litTexels=" + num3.ToString() + "/" + pixels.Length.ToString() + " brightest" + B(color32);
	}

	/// <summary>
	/// Prints raw 0-255 bytes including alpha, while Fmt prints float rgb to two decimals without
	/// alpha.
	/// </summary>
	private static string B(Color32 c)
	{
		return "(" + c.r + "," + c.g + "," + c.b + "," + c.a + ")";
	}

	private static string Fmt(Color c)
	{
		return "(" + c.r.ToString("F2") + "," + c.g.ToString("F2") + "," + c.b.ToString("F2") + ")";
	}

	private bool IsTextInputFocused()
	{
		// The document is looked up once and cached; with none in the scene, text focus is
		// reported as absent.
		if (uiDocument == null)
		{
			uiDocument = Object.FindObjectOfType<UIDocument>();
		}
		if (uiDocument == null || uiDocument.rootVisualElement == null)
		{
			return false;
		}
		FocusController focusController = ((Focusable)uiDocument.rootVisualElement).focusController;
		if (focusController == null)
		{
			return false;
		}
		// Walks from the focused element up through its parents, so focus on any element inside a
		// TextField also counts as text input.
		for (VisualElement visualElement = focusController.focusedElement as VisualElement; visualElement != null; visualElement = visualElement.parent)
		{
			if (visualElement is TextField)
			{
				return true;
			}
		}
		return false;
	}
}
