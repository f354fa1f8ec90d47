using System;
using System.IO;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;
using TriLibCore.Utils;


namespace TriLibCore.Fbx
{
	/// <summary>One connection: between two objects, or from a property of one
	/// object to another.</summary>
	public class FBXRawConnection
	{
		/// <summary>
		/// The connection type, taken from the connection's first value.
		/// </summary>
		public string Type = "";
		/// <summary>The Id of the object the connection starts from.</summary>
		public long Source;
		/// <summary>The Id of the object the connection goes to.</summary>
		public long Destination;
		/// <summary>The property a property connection is on, or empty for an
		/// object connection.</summary>
		public string Property = "";
	}

	/// <summary>The known names the loader reads, for judging what it did not read.</summary>
	public static class FBXRawKnownNames
	{
		/// <summary>True if the loader reads this child node of the given kind.</summary>
		public static bool IsKnownChild(string kind, string childName)
		{
			// A null name is treated as unknown, so the node is flagged as not read.
			if (childName == null)
			{
				return false;
			}
			// Kinds other than Video, LayeredTexture included, use the Texture child list.
			if (kind == "Video")
			{
				return VideoChildren.Contains(childName);
			}
			return TextureChildren.Contains(childName);
		}

		/// <summary>True if the loader reads this property of the given kind.</summary>
		public static bool IsKnownProperty(string kind, string propertyName)
		{
			if (propertyName == null)
			{
				return false;
			}
			if (kind == "Video")
			{
				return VideoProperties.Contains(propertyName);
			}
			// LayeredTexture reads its own two extra properties on top of every Texture property.
			if (kind == "LayeredTexture" && LayeredTextureProperties.Contains(propertyName))
			{
				return true;
			}
			return TextureProperties.Contains(propertyName);
		}

		/// <summary>The child nodes the loader reads, depth-1 names only.</summary>
		private static readonly HashSet<string> TextureChildren = new HashSet<string>
		{
			"Type", "TextureName", "Media", "Filename", "RelativeFilename",
			"ModelUVTranslation", "ModelUVScaling", "Texture_Alpha_Source", "Properties70", "Properties60"
		};

		/// <summary>The Properties70 properties the loader reads on a Texture.</summary>
		private static readonly HashSet<string> TextureProperties = new HashSet<string>
		{
			"TextureTypeUse", "Texture alpha", "CurrentMappingType", "WrapModeU", "WrapModeV",
			"UVSwap", "PremultiplyAlpha", "Translation", "Rotation", "Scaling",
			"TextureRotationPivot", "TextureScalingPivot", "CurrentTextureBlendMode",
			"UVSet", "UseMaterial", "AlphaSource", "Cropping"
		};

		/// <summary>Extra Properties70 read only on a LayeredTexture.</summary>
		private static readonly HashSet<string> LayeredTextureProperties = new HashSet<string>
		{
			"BlendModes", "LayeredTexture"
		};

		/// <summary>The child nodes the loader reads on a Video.</summary>
		private static readonly HashSet<string> VideoChildren = new HashSet<string>
		{
			"Type", "Filename", "RelativeFilename", "Content", "Properties70", "Properties60"
		};

		/// <summary>The Properties70 properties the loader reads on a Video.</summary>
		private static readonly HashSet<string> VideoProperties = new HashSet<string>
		{
			"Path", "RelPath", "Color", "ClipIn", "ClipOut", "Mute", "ImageSequence",
			"ImageSequenceOffset", "FrameRate", "LastFrame", "Width", "Height",
			"StartFrame", "StopFrame", "PlayOffset", "Offset", "InterlaceMode",
			"FreeRunning", "Loop", "AccessMode"
		};
	}

	/// <summary>A value shown as text.</summary>
	public class FBXRawName
	{
		public string Text = "";
	}

	/// <summary>One node or one property, captured for the raw view.</summary>
	public class FBXRawNode
	{
		public string Name = "";
		public string Values = "";
		public bool Writable = true;
		/// <summary>True if the loader read nothing of this node. For a property it
		/// means the name is not one the loader reads on this kind of object.</summary>
		public bool NotRead;
		/// <summary>The values read from the node's properties. Only filled for nodes
		/// deeper than depth 0.</summary>
		public List<object> Data = new List<object>();
		public List<FBXRawNode> Children = new List<FBXRawNode>();
	}

	public class FBXRawObject
	{
		public long Id;
		/// <summary>Texture, LayeredTexture or Video.</summary>
		public string Kind = "";
		public string Name = "";
		public string ObjectClass = "";
		public FBXRawNode Node;
	}

	/// <summary>Turns one property into text for the raw view.</summary>
	public static class FBXRawValueFormatter
	{
		public static string Format(List<object> data)
		{
			if (data == null || data.Count == 0)
			{
				return "";
			}
			// Only the first MaxValuesShown values are written out. 30 values show 24, then ", ...
			// (30 values)".
			int shown = Math.Min(data.Count, MaxValuesShown);
			var sb = new StringBuilder();
			for (int i = 0; i < shown; i++)
			{
				if (i > 0)
				{
					sb.Append(", ");
				}
				sb.Append(FormatOne(data[i]));
			}
			if (data.Count > shown)
			{
				sb.Append(", ... (" + data.Count + " values)");
			}
			return sb.ToString();
		}

		/// <summary>
		/// Text is quoted and trimmed, numbers use the invariant culture so the view does not
		/// depend on locale, and blobs and arrays are summarised rather than printed in full.
		/// </summary>
		public static string FormatOne(object o)
		{
			if (o == null) return "?";
			var s = o as string;
			if (s != null) return "\"" + Clean(s) + "\"";
			var n = o as FBXRawName;
			if (n != null) return "\"" + Clean(n.Text) + "\"";
			if (o is bool) return (bool) o ? "true" : "false";
			if (o is int) return ((int) o).ToString(CultureInfo.InvariantCulture);
			if (o is long) return ((long) o).ToString(CultureInfo.InvariantCulture);
			if (o is float) return ((float) o).ToString(CultureInfo.InvariantCulture);
			if (o is double) return ((double) o).ToString(CultureInfo.InvariantCulture);
			var blob = o as FBXRawBlob;
			// The head is still shown for a blob that was too large to keep, so its format can be
			// named even without the data.
			if (blob != null) return "raw data, " + blob.Length + " bytes, starts " + Hex(blob.Head, 8) + " (" + Sniff(blob.Head) + ")" + (blob.Data == null ? ", too large to keep" : "");
			var array = o as FBXRawArray;
			if (array != null) return "array of " + array.Length + " " + TypeName(array.Type) + (array.Compressed ? ", compressed" : "");
			return o.ToString();
		}

		/// <summary>
		/// Names a format from the first bytes of a block. Longer or more specific signatures are
		/// tested before the two-byte ones.
		/// </summary>
		public static string Sniff(byte[] b)
		{
			if (b == null || b.Length == 0) return "empty";
			if (Starts(b, 137, 80, 78, 71)) return "PNG image";
			if (Starts(b, 255, 216, 255)) return "JPEG image";
			if (Starts(b, 68, 68, 83, 32)) return "DDS image";
			if (Starts(b, 71, 73, 70, 56)) return "GIF image";
			if (Starts(b, 73, 73, 42, 0) || Starts(b, 77, 77, 0, 42)) return "TIFF image";
			if (Starts(b, 56, 66, 80, 83)) return "PSD image";
			if (Starts(b, 118, 47, 49, 1)) return "EXR image";
			if (Starts(b, 35, 63)) return "Radiance HDR image";
			if (Starts(b, 171, 75, 84, 88)) return "KTX image";
			if (Starts(b, 66, 77)) return "BMP image";
			if (Starts(b, 80, 75, 3, 4)) return "ZIP archive, NOT an image";
			if (Starts(b, 60, 63, 120, 109)) return "XML text, NOT an image";
			// The fallback mentions TGA because that format has no leading signature to test for.
			return "no known image header - TGA, or not an image";
		}

		/// <summary>True for a block the sniffer recognised as an image format.</summary>
		public static bool LooksLikeImage(byte[] b)
		{
			string s = Sniff(b);
			// Only results that end in " image" count; archive and XML results say "NOT an image"
			// and are excluded.
			return s.EndsWith(" image", StringComparison.Ordinal) && s.IndexOf("not an image", StringComparison.OrdinalIgnoreCase) < 0;
		}

		/// <summary>
		/// Any letter not listed, 'd' included, is reported as doubles.
		/// </summary>
		private static string TypeName(char t) => t == 'b' ? "bools" : t == 'c' ? "bytes" : t == 'y' ? "shorts" : t == 'i' ? "ints" : t == 'l' ? "longs" : t == 'f' ? "floats" : "doubles";

		private static bool Starts(byte[] b, params int[] sig)
		{
			// A head shorter than the signature never matches.
			if (b.Length < sig.Length) return false;
			for (int i = 0; i < sig.Length; i++) { if (b[i] != sig[i]) return false; }
			return true;
		}

		private static string Hex(byte[] b, int max)
		{
			if (b == null) return "";
			var sb = new StringBuilder();
			for (int i = 0, n = Math.Min(b.Length, max); i < n; i++) { if (i > 0) sb.Append(' '); sb.Append(b[i].ToString("X2")); }
			return sb.ToString();
		}

		private static string Clean(string s)
		{
			var sb = new StringBuilder(Math.Min(s.Length, MaxTextChars));
			// Control characters below 32 become '?' so one value cannot break the view's layout.
			for (int i = 0, n = Math.Min(s.Length, MaxTextChars); i < n; i++) { char c = s[i]; sb.Append(c < 32 ? '?' : c); }
			if (s.Length > MaxTextChars) { sb.Append("... (" + s.Length + " chars)"); }
			return sb.ToString();
		}

		/// <summary>How many property values are shown for one node.</summary>
		public const int MaxValuesShown = 24;

		/// <summary>How much of one text value is shown.</summary>
		public const int MaxTextChars = 200;
	}
}
