using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TriLibCore.Fbx
{
	/// <summary>
	/// Turns an FBX node's property table into plain typed values, reading binary and ASCII documents alike.
	/// Blobs (raw data and embedded files) are bounded by a per-blob cap and by a per-import total: past either,
	/// only the head and the length are kept.
	/// </summary>
	public static class FBXRawValueReader
	{
		/// <summary>
		/// A blob over this many bytes is never kept whole, whatever the import total still allows.
		/// </summary>
		public const int MaxBlobBytes = 64 * 1024 * 1024;

		/// <summary>
		/// The most blob bytes one import may keep in total.
		/// </summary>
		public const long MaxBlobBytesTotal = 512L * 1024L * 1024L;

		/// <summary>
		/// An unquoted ASCII value list longer than this is returned as an array descriptor holding only its count.
		/// </summary>
		public const int AsciiArrayThreshold = 64;

		/// <summary>Declared property types whose values are read as ints.</summary>
		static readonly HashSet<string> IntTypes = new HashSet<string>
		{
			"int","Integer","enum","bool","Bool","BOOL","Visibility","Visibility Inheritance","short","byte"
		};

		/// <summary>Declared property types whose values are read as longs.</summary>
		static readonly HashSet<string> LongTypes = new HashSet<string>
		{
			"KTime","ULongLong","LongLong","Time"
		};

		/// <summary>
		/// Reads a node's property values into a list of plain values.
		/// A node without properties gives an empty list.
		/// </summary>
		public static List<object> Read(FBXNode node, string name, int depth, FBXRawCapture budget)
		{
			List<object> values = new List<object>();
			FBXProperties props = node != null ? node.Properties : null;
			if (props == null || props.Values == null || props.Values.Count == 0)
			{
				return values;
			}
			if (props.IsASCII)
			{
				ReadAscii(props, name, depth, budget, values);
			}
			else
			{
				ReadBinary(props, budget, values);
			}
			return values;
		}

		/// <summary>
		/// Reads the binary property table. The processor's active reader and the stream position are restored
		/// afterwards, so normal reading continues where it was.
		/// </summary>
		private static void ReadBinary(FBXProperties props, FBXRawCapture budget, List<object> values)
		{
			FBXProcessor processor = props.Processor;
			BinaryReader savedReader = processor.ActiveBinaryReader;
			// The position is saved before the active reader is released, and both are put back in
			// finally, so a read that throws still leaves the processor where it was.
			long savedPosition = processor.FBXBinaryReader.BaseStream.Position;
			try
			{
				processor.ReleaseActiveBinaryReader();
				for (int i = 0; i < props.Values.Count; i++)
				{
					values.Add(BinaryValue(props, i, budget));
				}
			}
			finally
			{
				processor.FBXBinaryReader.BaseStream.Position = savedPosition;
				processor.ActiveBinaryReader = savedReader;
			}
		}

		private static object BinaryValue(FBXProperties props, int index, FBXRawCapture budget)
		{
			char type;
			int byteSize;
			bool compressed;
			int length, arrayLength;
			props.Values[index].GetPropertyData(props, out type, out byteSize, out compressed, out length, out arrayLength);
			BinaryReader reader = props.Processor.FBXBinaryReader;
			switch (type)
			{
				case 'C':
					return reader.ReadByte() != 0;
				case 'B':
					return (int)reader.ReadByte();
				case 'Y':
					return (int)reader.ReadInt16();
				case 'I':
					return reader.ReadInt32();
				case 'L':
					return reader.ReadInt64();
				case 'F':
					return reader.ReadSingle();
				case 'D':
					return reader.ReadDouble();
				case 'S':
				{
					if (length <= 0) return "";
					string raw = Encoding.UTF8.GetString(reader.ReadBytes(length));
					// Binary object names are stored as name + "\0\x01" + class.
					int sep = raw.IndexOf("\0\u0001", StringComparison.Ordinal);
					// A value like "Cube\0\x01Model" becomes the name "Model::Cube"; a string
					// without the separator is returned as it is.
					return sep >= 0 ? (object)new FBXRawName { Text = raw.Substring(sep + 2) + "::" + raw.Substring(0, sep) } : raw;
				}
				case 'R':
				{
					FBXRawBlob blob = new FBXRawBlob { Length = length };
					if (Fits(budget, length))
					{
						blob.Data = reader.ReadBytes(length);
						if (budget != null) budget.BlobBytesKept += length;
						blob.Head = Head(blob.Data);
					}
					else
					{
						// Only up to 16 bytes are read here, but Length keeps the full size so
						// callers still see how big the blob was.
						blob.Head = reader.ReadBytes(Math.Min(length, 16));
					}
					return blob;
				}
				default:
					// Other types (arrays) yield only a descriptor; none of their elements are
					// read.
					return new FBXRawArray { Type = type, Length = length, Compressed = compressed };
			}
		}

		private static void ReadAscii(FBXProperties props, string name, int depth, FBXRawCapture budget, List<object> values)
		{
			// Values are read straight from the stream; its position is restored afterwards.
			Stream stream = props.Processor.ActiveASCIIReader.BaseStream;
			long savedPosition = stream.Position;
			try
			{
				int count = props.Values.Count;
				bool[] quoted = new bool[count];
				string[] rawText = new string[count];
				// All flags and texts are read first, since IsQuoted and ReadText move the stream.
				for (int i = 0; i < count; i++)
				{
					FBXProperty property = props.Values[i];
					quoted[i] = IsQuoted(stream, property.Position);
					rawText[i] = ReadText(stream, property.Position, property.StringCharLength);
				}
				// Embedded media - a base64 file split into chunks, decoded as one blob.
				if (name == "Content")
				{
					List<string> pieces = new List<string>();
					for (int i = 0; i < count; i++)
					{
						// Only quoted pieces are base64 text; unquoted values between them are
						// skipped.
						if (quoted[i])
						{
							pieces.Add(rawText[i]);
						}
					}
					values.Add(DecodeBase64Blob(pieces, budget));
					return;
				}
				// Only the first value is checked: 65 unquoted values give an 'd' descriptor with
				// Length 65, while a quoted first value keeps the whole list.
				if (count > AsciiArrayThreshold && !quoted[0])
				{
					values.Add(new FBXRawArray { Type = 'd', Length = count });
					return;
				}
				// For a "P" node, the second value, if quoted, is the declared type; it governs
				// only the values from index 4 on.
				string declaredType = name == "P" && count >= 2 && quoted[1] ? rawText[1] : null;
				// TextureName/Media carry "Class::Name" - returned as a name rather than an ordinary string.
				bool uncoded = depth == 1 && (name == "TextureName" || name == "Media");
				// UV translation and scaling values are always read as doubles.
				bool forceDouble = depth == 1 && (name == "ModelUVTranslation" || name == "ModelUVScaling");
				for (int i = 0; i < count; i++)
				{
					if (quoted[i])
					{
						string text = Unescape(rawText[i]);
						if (uncoded && text.IndexOf("::", StringComparison.Ordinal) >= 0)
						{
							values.Add(new FBXRawName { Text = text });
						}
						else
						{
							values.Add(text);
						}
					}
					else
					{
						values.Add(AsciiNumber(rawText[i], declaredType != null && i >= 4 ? declaredType : null, forceDouble));
					}
				}
			}
			finally
			{
				stream.Position = savedPosition;
			}
		}

		private static object AsciiNumber(string t, string declaredType, bool forceDouble)
		{
			t = t.Trim();
			// Any '.', 'e' or 'E' marks the text as floating, so "1e3" is parsed as a double.
			bool isFloat = t.IndexOf('.') >= 0 || t.IndexOf('e') >= 0 || t.IndexOf('E') >= 0;
			// A declared property type decides how the value is parsed.
			if (declaredType != null)
			{
				if (IntTypes.Contains(declaredType) && !isFloat)
				{
					long l;
					// The cast keeps the low 32 bits, so 4294967295 becomes -1.
					if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return (int)l;
				}
				else if (LongTypes.Contains(declaredType) && !isFloat)
				{
					long l;
					if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out l)) return l;
				}
				else
				{
					// This branch is also taken for int or long types written with a point or
					// exponent, so "1.0" under "int" becomes the double 1.
					forceDouble = true;
				}
			}
			if (isFloat || forceDouble)
			{
				double d;
				if (double.TryParse(t, NumberStyles.Float,
					CultureInfo.InvariantCulture, out d)) return d;
				// Text that does not parse is returned unchanged.
				return t;
			}
			long v;
			if (long.TryParse(t, NumberStyles.Integer, CultureInfo.InvariantCulture, out v))
			{
				// A value that fits in an int is returned as an int, otherwise as a long, e.g.
				// 3000000000.
				return v >= int.MinValue && v <= int.MaxValue ? (int)v : (object)v;
			}
			// FBX ASCII bools: T/Y are true, F/N are false.
			if (t == "T" || t == "Y") return true;
			if (t == "F" || t == "N") return false;
			return t;
		}

		/// <summary>
		/// Whether the value at `position` was written in quotes: the byte just before it is then a quote.
		/// </summary>
		private static bool IsQuoted(Stream stream, long position)
		{
			if (position <= 0) return false;
			stream.Position = position - 1;
			// 34 is the ASCII code of a double quote.
			return stream.ReadByte() == 34;
		}

		private static string ReadText(Stream stream, long position, int length)
		{
			if (length <= 0) return "";
			stream.Position = position;
			byte[] buffer = new byte[length];
			int read = 0;
			while (read < length)
			{
				int n = stream.Read(buffer, read, length - read);
				// At end of stream, only the bytes read so far are decoded.
				if (n <= 0) break;
				read += n;
			}
			return Encoding.UTF8.GetString(buffer, 0, read);
		}

		private static FBXRawBlob DecodeBase64Blob(List<string> pieces, FBXRawCapture budget)
		{
			FBXRawBlob blob = new FBXRawBlob();
			long chars = 0;
			for (int i = 0; i < pieces.Count; i++) chars += pieces[i] != null ? pieces[i].Length : 0;
			// Every 4 base64 chars make 3 bytes, and padding is ignored, so 1002 chars give 750.
			// Line 289 replaces the estimate with the decoded length.
			long estimated = chars / 4 * 3;
			blob.Length = estimated;
			try
			{
				if (Fits(budget, estimated))
				{
					blob.Data = FBXBase64Chunks.Decode(pieces);
					blob.Length = blob.Data.Length;
					if (budget != null) budget.BlobBytesKept += blob.Data.Length;
					blob.Head = Head(blob.Data);
				}
				else if (pieces.Count > 0 && pieces[0] != null && pieces[0].Length >= 24)
				{
					// 24 base64 chars decode to 18 bytes, so this head is longer than the 16 bytes
					// kept elsewhere.
					blob.Head = Convert.FromBase64String(pieces[0].Substring(0, 24));
				}
			}
			catch (Exception)
			{
				// A corrupt blob is returned without data.
				blob.Data = null;
			}
			// After a failed decode, Data is null and Length still holds the estimate.
			return blob;
		}

		private static bool Fits(FBXRawCapture budget, long length)
		{
			// The per-blob cap is checked first, so it applies even when there is no budget.
			if (length > MaxBlobBytes) return false;
			if (budget == null) return true;
			// With 500 MiB already kept, a 20 MiB blob no longer fits.
			return budget.BlobBytesKept + length <= MaxBlobBytesTotal;
		}

		private static byte[] Head(byte[] data)
		{
			int n = Math.Min(data.Length, 16);
			byte[] head = new byte[n];
			Array.Copy(data, head, n);
			return head;
		}

		/// <summary>Undoes the FBX text escapes for quotes and line breaks.</summary>
		public static string Unescape(string s)
		{
			// Strings without '&' are returned as they are, with no replacing.
			return s.IndexOf('&') >= 0 ? s.Replace("&quot;", "\"").Replace("&cr;", "\r").Replace("&lf;", "\n") : s;
		}

		/// <summary>Inverse of Unescape. Null is the empty string.</summary>
		public static string Escape(string s)
		{
			if (s == null) return "";
			return s.Replace("\"", "&quot;").Replace("\r", "&cr;").Replace("\n", "&lf;");
		}
	}
}
