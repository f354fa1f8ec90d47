// Stand-in for TriLibExporter.Fbx.Writer.FBXBinaryFileWriter (TriLib's exporter, not available here).
using System;
using System.IO;
using System.IO.Compression;
using System.Text;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>
    /// Binary FBX 7.4: node records with 32-bit offsets, typed values, arrays zlib-compressed when
    /// the options ask for it, and the standard footer.
    /// </summary>
    public class FBXBinaryFileWriter : FBXFileWriter
    {
        private static readonly byte[] FooterMagic = { 0xF8, 0x5A, 0x8C, 0x6A, 0xDE, 0xF5, 0xD9, 0x7E, 0xEC, 0xE9, 0x0C, 0xE3, 0x75, 0x8F, 0x29, 0x0B };
        private const int CompressFromBytes = 128;

        private readonly BinaryWriter _writer;

        public FBXBinaryFileWriter(AssetWriterContext assetWriterContext) : base(assetWriterContext)
        {
            _writer = new BinaryWriter(Stream, Encoding.ASCII, true);
        }

        public override void WriteDocumentHeader()
        {
            _writer.Write(Encoding.ASCII.GetBytes("Kaydara FBX Binary  "));
            _writer.Write((byte)0);
            _writer.Write((byte)0x1A);
            _writer.Write((byte)0);
            _writer.Write(Version);
        }

        protected override void WriteDocument(FBXNode document, DateTime dateTime)
        {
            foreach (var child in document.Children)
            {
                WriteNode(child);
            }
            _writer.Write(new byte[13]);
            _writer.Write(new byte[16]);
            _writer.Write(0);
            var padding = (int)((16 - _writer.BaseStream.Position % 16) % 16);
            _writer.Write(new byte[padding == 0 ? 16 : padding]);
            _writer.Write(Version);
            _writer.Write(new byte[120]);
            _writer.Write(FooterMagic);
            _writer.Flush();
        }

        /// <summary>Writes one record; its end offset and value list length are filled in afterwards.</summary>
        private void WriteNode(FBXNode node)
        {
            var stream = _writer.BaseStream;
            var start = stream.Position;
            _writer.Write(0u);
            _writer.Write((uint)node.Values.Count);
            _writer.Write(0u);
            var name = Encoding.ASCII.GetBytes(node.Name);
            _writer.Write((byte)name.Length);
            _writer.Write(name);
            var valuesStart = stream.Position;
            foreach (var value in node.Values)
            {
                WriteValue(value);
            }
            var valuesEnd = stream.Position;
            foreach (var child in node.Children)
            {
                WriteNode(child);
            }
            if (node.Children.Count > 0 || node.HasBody || node.Values.Count == 0)
            {
                _writer.Write(new byte[13]);
            }
            var end = stream.Position;
            stream.Position = start;
            _writer.Write((uint)end);
            stream.Position = start + 8;
            _writer.Write((uint)(valuesEnd - valuesStart));
            stream.Position = end;
        }

        private void WriteValue(object value)
        {
            switch (value)
            {
                case bool b:
                    _writer.Write((byte)'C');
                    _writer.Write((byte)(b ? 1 : 0));
                    break;
                case short s:
                    _writer.Write((byte)'Y');
                    _writer.Write(s);
                    break;
                case int i:
                    _writer.Write((byte)'I');
                    _writer.Write(i);
                    break;
                case long l:
                    _writer.Write((byte)'L');
                    _writer.Write(l);
                    break;
                case float f:
                    _writer.Write((byte)'F');
                    _writer.Write(f);
                    break;
                case double d:
                    _writer.Write((byte)'D');
                    _writer.Write(d);
                    break;
                case string text:
                    WriteBytes('S', Encoding.UTF8.GetBytes(text));
                    break;
                case FBXNameValue name:
                    WriteBytes('S', Encoding.UTF8.GetBytes(BinaryName(name.Text)));
                    break;
                case byte[] raw:
                    WriteBytes('R', raw);
                    break;
                case FBXArrayValue array:
                    WriteArray(array);
                    break;
            }
        }

        /// <summary>"Class::Name" becomes "Name\0\x01Class", as binary files store object names.</summary>
        private static string BinaryName(string text)
        {
            var separator = text.IndexOf("::", StringComparison.Ordinal);
            return separator < 0 ? text : text.Substring(separator + 2) + "\0\u0001" + text.Substring(0, separator);
        }

        private void WriteBytes(char type, byte[] bytes)
        {
            _writer.Write((byte)type);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        private void WriteArray(FBXArrayValue array)
        {
            var type = array.TypeCode;
            var data = new MemoryStream();
            using (var elements = new BinaryWriter(data, Encoding.ASCII, true))
            {
                for (var i = 0; i < array.Count; i++)
                {
                    switch (type)
                    {
                        case 'f':
                            elements.Write((float)array.Doubles[i]);
                            break;
                        case 'd':
                            elements.Write(array.Doubles[i]);
                            break;
                        case 'l':
                            elements.Write(array.Longs[i]);
                            break;
                        case 'b':
                            elements.Write((byte)array.Longs[i]);
                            break;
                        default:
                            elements.Write((int)array.Longs[i]);
                            break;
                    }
                }
            }
            var bytes = data.ToArray();
            var compress = Context.Options != null && Context.Options.CompressData && bytes.Length >= CompressFromBytes;
            if (compress)
            {
                bytes = Zlib(bytes);
            }
            _writer.Write((byte)type);
            _writer.Write(array.Count);
            _writer.Write(compress ? 1 : 0);
            _writer.Write(bytes.Length);
            _writer.Write(bytes);
        }

        /// <summary>A zlib stream: the two-byte header, deflate data and the big-endian Adler-32 of the input.</summary>
        private static byte[] Zlib(byte[] input)
        {
            var output = new MemoryStream();
            output.WriteByte(0x78);
            output.WriteByte(0x9C);
            using (var deflate = new DeflateStream(output, CompressionMode.Compress, true))
            {
                deflate.Write(input, 0, input.Length);
            }
            uint a = 1, b = 0;
            foreach (var value in input)
            {
                a = (a + value) % 65521;
                b = (b + a) % 65521;
            }
            var adler = (b << 16) | a;
            output.WriteByte((byte)(adler >> 24));
            output.WriteByte((byte)(adler >> 16));
            output.WriteByte((byte)(adler >> 8));
            output.WriteByte((byte)adler);
            return output.ToArray();
        }
    }
}
