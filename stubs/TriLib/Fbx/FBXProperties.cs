// Stand-in for TriLibCore.Fbx.FBXProperties (TriLib FBX reader, not available here).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;

namespace TriLibCore.Fbx
{
    /// <summary>
    /// The values of one node. Values are read from the file on demand; a binary array value
    /// decompressed once is kept in Decoded.
    /// </summary>
    public class FBXProperties
    {
        public List<FBXProperty> Values = new List<FBXProperty>();
        public FBXProcessor Processor;
        public bool IsASCII;
        public byte[] Decoded;
        public MemoryStream DecodedMemoryStream;
        public BinaryReader DecodedBinaryReader;

        public FBXProperties(FBXProcessor processor, bool isASCII)
        {
            Processor = processor;
            IsASCII = isASCII;
        }

        /// <summary>Element count of the node's array value, or its value count when it has none.</summary>
        public int GetPropertyArrayLength()
        {
            if (IsASCII || Values.Count == 0)
            {
                return Values.Count;
            }
            Values[0].GetPropertyData(this, out var type, out _, out _, out _, out var arrayLength);
            return char.IsLower(type) ? arrayLength : Values.Count;
        }

        public string ASCIIGetText(int index)
        {
            var property = Values[index];
            var stream = Processor.ActiveASCIIReader.BaseStream;
            stream.Position = property.Position;
            var buffer = new byte[property.StringCharLength];
            var read = 0;
            while (read < buffer.Length)
            {
                var n = stream.Read(buffer, read, buffer.Length - read);
                if (n <= 0)
                {
                    break;
                }
                read += n;
            }
            return Encoding.UTF8.GetString(buffer, 0, read);
        }

        public double ASCIIGetDoubleValue(int index)
        {
            var text = ASCIIGetText(index).Trim();
            if (double.TryParse(text, NumberStyles.Float, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
            return text == "T" || text == "Y" ? 1.0 : 0.0;
        }

        public float ASCIIGetFloatValue(int index)
        {
            return (float)ASCIIGetDoubleValue(index);
        }

        public long ASCIIGetLongValue(int index)
        {
            var text = ASCIIGetText(index).Trim();
            if (long.TryParse(text, NumberStyles.Integer, CultureInfo.InvariantCulture, out var value))
            {
                return value;
            }
            return (long)ASCIIGetDoubleValue(index);
        }

        public int ASCIIGetIntValue(int index)
        {
            return (int)ASCIIGetLongValue(index);
        }

        public int BinaryConvertIntValue(BinaryReader reader, FBXProperty property, char dataType)
        {
            return (int)BinaryConvertLongValue(reader, property, dataType);
        }

        public long BinaryConvertLongValue(BinaryReader reader, FBXProperty property, char dataType)
        {
            switch (char.ToUpperInvariant(dataType))
            {
                case 'L':
                    return reader.ReadInt64();
                case 'F':
                case 'D':
                    return (long)BinaryConvertDoubleValue(reader, property, dataType);
                default:
                    return (long)BinaryConvertDoubleValue(reader, property, dataType);
            }
        }

        public float BinaryConvertFloatValue(BinaryReader reader, FBXProperty property, char dataType)
        {
            return (float)BinaryConvertDoubleValue(reader, property, dataType);
        }

        public double BinaryConvertDoubleValue(BinaryReader reader, FBXProperty property, char dataType)
        {
            switch (char.ToUpperInvariant(dataType))
            {
                case 'C':
                case 'B':
                    return reader.ReadByte();
                case 'Y':
                    return reader.ReadInt16();
                case 'I':
                    return reader.ReadInt32();
                case 'L':
                    return reader.ReadInt64();
                case 'F':
                    return reader.ReadSingle();
                case 'D':
                    return reader.ReadDouble();
                default:
                    return 0.0;
            }
        }

        /// <summary>
        /// A value as text. Unless raw, a binary object name "Name\0\x01Class" reads "Class::Name",
        /// as ASCII files write it.
        /// </summary>
        public string GetStringValue(int index, bool raw)
        {
            if (index < 0 || index >= Values.Count)
            {
                return null;
            }
            if (IsASCII)
            {
                return ASCIIGetText(index);
            }
            Values[index].GetPropertyData(this, out var type, out _, out _, out var length, out _);
            var reader = Processor.FBXBinaryReader;
            if (type == 'S' || type == 'R')
            {
                var text = Encoding.UTF8.GetString(reader.ReadBytes(length));
                var separator = text.IndexOf("\0\u0001", StringComparison.Ordinal);
                if (!raw && separator >= 0)
                {
                    return text.Substring(separator + 2) + "::" + text.Substring(0, separator);
                }
                return text;
            }
            if (char.IsLower(type))
            {
                return "";
            }
            if (type == 'L' || type == 'I' || type == 'Y' || type == 'C' || type == 'B')
            {
                return BinaryConvertLongValue(reader, Values[index], type).ToString(CultureInfo.InvariantCulture);
            }
            return BinaryConvertDoubleValue(reader, Values[index], type).ToString(CultureInfo.InvariantCulture);
        }

        public long GetLongValue(int index)
        {
            if (index < 0 || index >= Values.Count)
            {
                return 0;
            }
            if (IsASCII)
            {
                return ASCIIGetLongValue(index);
            }
            Values[index].GetPropertyData(this, out var type, out _, out _, out _, out _);
            return char.IsLower(type) || type == 'S' || type == 'R' ? 0 : BinaryConvertLongValue(Processor.FBXBinaryReader, Values[index], type);
        }

        public int GetIntValue(int index)
        {
            return (int)GetLongValue(index);
        }

        public double GetDoubleValue(int index)
        {
            if (index < 0 || index >= Values.Count)
            {
                return 0;
            }
            if (IsASCII)
            {
                return ASCIIGetDoubleValue(index);
            }
            Values[index].GetPropertyData(this, out var type, out _, out _, out _, out _);
            return char.IsLower(type) || type == 'S' || type == 'R' ? 0 : BinaryConvertDoubleValue(Processor.FBXBinaryReader, Values[index], type);
        }

        public float GetFloatValue(int index)
        {
            return (float)GetDoubleValue(index);
        }
    }
}
