using JalnoNor.PBR;
using UnityEngine;

public class EyedropperChannelPicker : MonoBehaviour
{
	/// <summary>
	/// The scalar channels the eyedropper copies into the stroke settings, in this order.
	/// </summary>
	private static readonly PaintChannel[] PickedChannels = new PaintChannel[4]
	{
		PaintChannel.Metallic,
		PaintChannel.Rough,
		PaintChannel.AO,
		PaintChannel.Height
	};

	public PaintEngine paintEngine;

	public PlainStrokeChannels plainStrokeChannels;

	public PbrPaintMode pbrPaintMode;

	public PbrChannelComposite channelComposite;

	public bool pickChannels = true;

	public float lastMetal = -1f;

	public float lastRough = -1f;

	public float lastAO = -1f;

	public float lastHeight = -1f;

	public string lastReport = "";

	public string lastAlbedoReport = "";

	private Texture2D readTex;

	private void EnsureRefs()
	{
		if (paintEngine == null)
		{
			// Passing true also finds inactive objects.
			paintEngine = Object.FindObjectOfType<PaintEngine>(true);
		}
		if (plainStrokeChannels == null)
		{
			plainStrokeChannels = Object.FindObjectOfType<PlainStrokeChannels>(true);
		}
		if (pbrPaintMode == null)
		{
			pbrPaintMode = Object.FindObjectOfType<PbrPaintMode>(true);
		}
		if (channelComposite == null)
		{
			channelComposite = Object.FindObjectOfType<PbrChannelComposite>(true);
		}
	}

	// the eyedropper must pick what is shown, not the stored layer colour.
	// On an SMP_PBR body a stroke is drawn over _AlbedoBase with its alpha,
	// so a half-alpha stroke composites to half the picked colour. Non-PBR
	// albedo parts ignore the stored alpha, so rgb is picked with alpha 1.
	// Returns the resolved value.
	public Color ResolveAlbedo(XDPaint.PaintManager albedoPm, Color raw)
	{
		EnsureRefs();
		Color color = new Color(raw.r, raw.g, raw.b, 1f);
		float num = Mathf.Clamp01(raw.a);
		// Near-opaque picks, or picks without an engine or part, return the rgb as it is. The
		// 0.999 threshold absorbs rounding from 8-bit alpha.
		if (num >= 0.999f || paintEngine == null || albedoPm == null)
		{
			lastAlbedoReport = "opaque a=" + num.ToString("0.000") + " rgb=" + ColorText(color);
			return color;
		}
		Material rendererMaterial = paintEngine.GetRendererMaterial(albedoPm);
		if (!(rendererMaterial != null) || !rendererMaterial.HasProperty("_AlbedoBase") || !rendererMaterial.HasProperty("_HasAlbedo") || !(rendererMaterial.GetFloat("_HasAlbedo") > 0.5f))
		{
			lastAlbedoReport = "not SMP_PBR (" + ((rendererMaterial != null) ? ((Object)rendererMaterial.shader).name : "no material") + "), alpha ignored like the screen: a=" + num.ToString("0.000") + " rgb=" + ColorText(color);
			return color;
		}
		Color channelBase = rendererMaterial.GetColor("_AlbedoBase");
		// Worked number: base (0,0,0), stroke (1,0,0) with a 0.5 gives (0.5,0,0), drawn opaque.
		Color color2 = Color.Lerp(channelBase, color, num);
		color2.a = 1f;
		lastAlbedoReport = "SMP_PBR a=" + num.ToString("0.000") + " rgb=" + ColorText(color) + " base=" + ColorText(channelBase) + " -> " + ColorText(color2);
		return color2;
	}

	private static string ColorText(Color c)
	{
		return "(" + Mathf.RoundToInt(c.r * 255f) + "," + Mathf.RoundToInt(c.g * 255f) + "," + Mathf.RoundToInt(c.b * 255f) + ")";
	}

	public void PickChannels(XDPaint.PaintManager albedoPm, Vector2 uv)
	{
		if (!pickChannels || albedoPm == null)
		{
			return;
		}
		EnsureRefs();
		if (paintEngine == null || plainStrokeChannels == null)
		{
			return;
		}
		// Channels are picked when PBR mode is on or the part itself carries PBR. Otherwise the
		// existing stroke values are left untouched.
		if ((!(pbrPaintMode != null) || !pbrPaintMode.on) && !plainStrokeChannels.PartCarriesPbr(albedoPm))
		{
			lastReport = "[EyedropperChannelPicker] channels not picked (PBR mode off, part has no PBR)";
			return;
		}
		int num = paintEngine.PositionalIndexOf(albedoPm);
		string text = "[EyedropperChannelPicker] part " + num;
		for (int i = 0; i < PickedChannels.Length; i++)
		{
			PaintChannel paintChannel = PickedChannels[i];
			float num2 = ReadChannel(albedoPm, num, paintChannel, uv);
			// Each read value also becomes the current stroke value for that channel.
			plainStrokeChannels.SetValueFor(paintChannel, num2);
			text = text + "  " + paintChannel.ToString() + "=" + num2.ToString("0.000");
			switch (paintChannel)
			{
			case PaintChannel.Metallic:
				lastMetal = num2;
				break;
			case PaintChannel.Rough:
				lastRough = num2;
				break;
			case PaintChannel.AO:
				lastAO = num2;
				break;
			case PaintChannel.Height:
				lastHeight = num2;
				break;
			}
		}
		lastReport = text;
	}

	// the per-channel scalar for the part, read at the clicked UV: the
	// part's base scalar (or the channel's neutral value), overridden by the
	// channel layer's value where that layer actually painted there. A part
	// with no such layer keeps the base scalar
	public float ReadChannel(XDPaint.PaintManager albedoPm, int positional, PaintChannel ch, Vector2 uv)
	{
		// A negative positional index, or no composite, falls back to the channel's neutral value.
		float num = ((channelComposite != null && positional >= 0) ? channelComposite.BaseScalar(positional, ch) : PbrChannelComposite.Neutral(ch));
		XDPaint.PaintManager paintManager = paintEngine.ChannelManagerFor(albedoPm, ch);
		if (paintManager == null || !paintManager.Initialized)
		{
			return num;
		}
		RenderTexture resultRenderTexture = paintManager.GetResultRenderTexture();
		if (resultRenderTexture == null)
		{
			return num;
		}
		int num2 = Mathf.Clamp(Mathf.FloorToInt(uv.x * (float)((Texture)resultRenderTexture).width), 0, ((Texture)resultRenderTexture).width - 1);
		int num3 = Mathf.Clamp(Mathf.FloorToInt(uv.y * (float)((Texture)resultRenderTexture).height), 0, ((Texture)resultRenderTexture).height - 1);
		if (readTex == null)
		{
			// One 1x1 texture is kept and reused for every read, and destroyed in OnDestroy.
			readTex = new Texture2D(1, 1, TextureFormat.RGBA32, mipChain: false);
		}
		RenderTexture active = RenderTexture.active;
		RenderTexture.active = resultRenderTexture;
		readTex.ReadPixels(new Rect(num2, num3, 1f, 1f), 0, 0, recalculateMipMaps: false);
		readTex.Apply(false);
		RenderTexture.active = active;
		Color32 color = readTex.GetPixels32()[0];
		float num4 = (float)(int)color.a / 255f;
		float num5 = (float)(int)color.r / 255f;
		// sRGB layer texture with linear sampling: decode before reading it
		// as a scalar value
		if (resultRenderTexture.sRGB && QualitySettings.activeColorSpace == ColorSpace.Linear)
		{
			num5 = Mathf.GammaToLinearSpace(num5);
		}
		// Layer alpha blends from base to painted value. For example, base 0.2, painted 1.0 and
		// alpha 0.5 give 0.6. Alpha 0 keeps the base.
		return Mathf.Clamp01(Mathf.Lerp(num, num5, num4));
	}

	private void OnDestroy()
	{
		if (readTex != null)
		{
			Object.Destroy(readTex);
		}
	}
}
