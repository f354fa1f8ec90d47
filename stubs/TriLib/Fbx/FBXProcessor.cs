// Stand-in for TriLibCore.Fbx.FBXProcessor (TriLib FBX reader, not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Text;
using TriLibCore.Fbx.ASCII;

namespace TriLibCore.Fbx
{
    /// <summary>
    /// Reads an FBX file, binary or ASCII, into a tree of FBXNode. The file is kept in memory;
    /// node values are read from it when asked for.
    /// </summary>
    public class FBXProcessor
    {
        private const string BinaryMagic = "Kaydara FBX Binary  ";

        public FBXDocument Document;
        public BinaryReader FBXBinaryReader;
        public BinaryReader ActiveBinaryReader;
        public FBXASCIIReader ActiveASCIIReader;
        public int ActiveSubDataSize;
        public bool IsASCII;
        public int Version;

        private byte[] _data;
        private int _position;

        public FBXProcessor(FBXDocument document)
        {
            Document = document;
        }

        /// <summary>Reads the whole stream and returns a nameless root holding the top-level nodes.</summary>
        public FBXNode Parse(Stream stream)
        {
            using (var memory = new MemoryStream())
            {
                stream.CopyTo(memory);
                _data = memory.ToArray();
            }
            var root = new FBXNode("", null);
            root.Children = new List<FBXNode>();
            IsASCII = !(_data.Length >= 27 && Encoding.ASCII.GetString(_data, 0, 20) == BinaryMagic);
            if (IsASCII)
            {
                ActiveASCIIReader = new FBXASCIIReader(new MemoryStream(_data, false));
                root.Properties = new FBXProperties(this, true);
                _position = 0;
                ParseASCIIChildren(root, false);
                Version = ReadASCIIVersion(root);
            }
            else
            {
                FBXBinaryReader = new BinaryReader(new MemoryStream(_data, false));
                ActiveBinaryReader = FBXBinaryReader;
                root.Properties = new FBXProperties(this, false);
                Version = BitConverter.ToInt32(_data, 23);
                FBXBinaryReader.BaseStream.Position = 27;
                ParseBinaryChildren(root, _data.Length);
            }
            return root;
        }

        public void ReleaseActiveBinaryReader()
        {
            ActiveBinaryReader = FBXBinaryReader;
        }

        /// <summary>
        /// Makes ActiveBinaryReader point at the first element of the node's array value
        /// (decompressing it once into decoded) and returns that value.
        /// </summary>
        public FBXProperty LoadArrayProperty(FBXProperties properties, ref byte[] decoded, ref MemoryStream decodedMemoryStream, ref BinaryReader decodedBinaryReader, out char dataType, out int arrayLength)
        {
            var property = properties.Values[0];
            property.GetPropertyData(properties, out dataType, out var elementSize, out var compressed, out _, out arrayLength);
            ActiveSubDataSize = elementSize;
            if (!compressed)
            {
                ActiveBinaryReader = FBXBinaryReader;
                return property;
            }
            if (decoded == null)
            {
                var start = FBXBinaryReader.BaseStream.Position;
                var encodedLength = BitConverter.ToInt32(_data, (int)start - 4);
                decoded = new byte[arrayLength * elementSize];
                using (var deflate = new DeflateStream(new MemoryStream(_data, (int)start + 2, Math.Max(0, encodedLength - 2), false), CompressionMode.Decompress))
                {
                    var read = 0;
                    while (read < decoded.Length)
                    {
                        var n = deflate.Read(decoded, read, decoded.Length - read);
                        if (n <= 0)
                        {
                            break;
                        }
                        read += n;
                    }
                }
                decodedMemoryStream = new MemoryStream(decoded, false);
                decodedBinaryReader = new BinaryReader(decodedMemoryStream);
            }
            decodedMemoryStream.Position = 0;
            ActiveBinaryReader = decodedBinaryReader;
            return property;
        }

        private void ParseBinaryChildren(FBXNode parent, long end)
        {
            var reader = FBXBinaryReader;
            var wide = Version >= 7500;
            var headerSize = wide ? 25 : 13;
            while (reader.BaseStream.Position + headerSize <= end)
            {
                var endOffset = wide ? reader.ReadInt64() : reader.ReadUInt32();
                var propertyCount = wide ? reader.ReadInt64() : reader.ReadUInt32();
                var propertyListLength = wide ? reader.ReadInt64() : reader.ReadUInt32();
                var nameLength = reader.ReadByte();
                if (endOffset == 0)
                {
                    return;
                }
                var name = Encoding.ASCII.GetString(reader.ReadBytes(nameLength));
                var properties = new FBXProperties(this, false);
                var propertiesStart = reader.BaseStream.Position;
                for (long i = 0; i < propertyCount; i++)
                {
                    properties.Values.Add(new FBXProperty(reader.BaseStream.Position, 0));
                    SkipBinaryValue(reader);
                }
                reader.BaseStream.Position = propertiesStart + propertyListLength;
                var node = new FBXNode(name, properties);
                if (reader.BaseStream.Position < endOffset)
                {
                    node.Children = new List<FBXNode>();
                    ParseBinaryChildren(node, endOffset);
                }
                reader.BaseStream.Position = endOffset;
                if (parent.Children == null)
                {
                    parent.Children = new List<FBXNode>();
                }
                parent.Children.Add(node);
            }
        }

        private static void SkipBinaryValue(BinaryReader reader)
        {
            var type = (char)reader.ReadByte();
            var stream = reader.BaseStream;
            switch (type)
            {
                case 'C':
                case 'B':
                    stream.Position += 1;
                    break;
                case 'Y':
                    stream.Position += 2;
                    break;
                case 'I':
                case 'F':
                    stream.Position += 4;
                    break;
                case 'L':
                case 'D':
                    stream.Position += 8;
                    break;
                case 'S':
                case 'R':
                    var length = reader.ReadUInt32();
                    stream.Position += length;
                    break;
                case 'f':
                case 'd':
                case 'l':
                case 'i':
                case 'b':
                case 'c':
                case 'y':
                    reader.ReadUInt32();
                    reader.ReadUInt32();
                    var encodedLength = reader.ReadUInt32();
                    stream.Position += encodedLength;
                    break;
                default:
                    throw new InvalidDataException("Unknown FBX property type '" + type + "' at " + (stream.Position - 1));
            }
        }

        private int Peek()
        {
            return _position < _data.Length ? _data[_position] : -1;
        }

        private void SkipBlank(bool newLines)
        {
            while (_position < _data.Length)
            {
                var c = _data[_position];
                if (c == ' ' || c == '\t' || c == '\r' || (newLines && c == '\n'))
                {
                    _position++;
                }
                else if (newLines && c == ';')
                {
                    while (_position < _data.Length && _data[_position] != '\n')
                    {
                        _position++;
                    }
                }
                else
                {
                    return;
                }
            }
        }

        /// <summary>Reads "Name: values [{ children }]" lines until a closing brace or the end.</summary>
        private void ParseASCIIChildren(FBXNode parent, bool braced)
        {
            while (true)
            {
                SkipBlank(true);
                var c = Peek();
                if (c < 0)
                {
                    return;
                }
                if (c == '}')
                {
                    _position++;
                    if (braced)
                    {
                        return;
                    }
                    continue;
                }
                var nameStart = _position;
                while (_position < _data.Length && _data[_position] != ':' && _data[_position] != '\n')
                {
                    _position++;
                }
                if (Peek() != ':')
                {
                    continue;
                }
                var name = Encoding.UTF8.GetString(_data, nameStart, _position - nameStart).Trim();
                _position++;
                var node = new FBXNode(name, new FBXProperties(this, true));
                var isArray = ParseASCIIValues(node.Properties);
                SkipBlank(false);
                if (Peek() == '{')
                {
                    _position++;
                    node.Children = new List<FBXNode>();
                    ParseASCIIChildren(node, true);
                    if (isArray)
                    {
                        var values = node.GetNodeByName("a");
                        if (values != null)
                        {
                            node.Properties.Values.AddRange(values.Properties.Values);
                            node.Children.Remove(values);
                        }
                    }
                }
                if (parent.Children == null)
                {
                    parent.Children = new List<FBXNode>();
                }
                parent.Children.Add(node);
            }
        }

        /// <summary>Reads comma-separated values; returns true when a "*count" array size was met.</summary>
        private bool ParseASCIIValues(FBXProperties properties)
        {
            var isArray = false;
            while (true)
            {
                SkipBlank(false);
                var c = Peek();
                if (c < 0 || c == '\n' || c == '{' || c == '}' || c == ';')
                {
                    return isArray;
                }
                if (c == '"')
                {
                    var start = ++_position;
                    while (_position < _data.Length && _data[_position] != '"')
                    {
                        _position++;
                    }
                    properties.Values.Add(new FBXProperty(start, _position - start));
                    _position++;
                }
                else if (c == '*')
                {
                    isArray = true;
                    while (_position < _data.Length && !IsDelimiter(_data[_position]))
                    {
                        _position++;
                    }
                }
                else if (c != ',')
                {
                    var start = _position;
                    while (_position < _data.Length && !IsDelimiter(_data[_position]))
                    {
                        _position++;
                    }
                    properties.Values.Add(new FBXProperty(start, _position - start));
                }
                SkipBlank(false);
                if (Peek() != ',')
                {
                    return isArray;
                }
                _position++;
                SkipBlank(true);
            }
        }

        private static bool IsDelimiter(byte c)
        {
            return c == ',' || c == ' ' || c == '\t' || c == '\r' || c == '\n' || c == '{' || c == '}' || c == ';';
        }

        private static int ReadASCIIVersion(FBXNode root)
        {
            var header = root.GetNodeByName("FBXHeaderExtension");
            var version = header?.GetNodeByName("FBXVersion");
            return version != null && version.Properties.Values.Count > 0 ? version.Properties.GetIntValue(0) : 0;
        }
    }
}
