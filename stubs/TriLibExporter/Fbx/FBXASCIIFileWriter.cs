// Stand-in for TriLibExporter.Fbx.Writer.FBXASCIIFileWriter (TriLib's exporter, not available here).
using System;
using System.Globalization;
using System.IO;
using System.Text;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>ASCII FBX 7.4: "Name: values {" lines, tab-indented, arrays as "*count { a: ... }".</summary>
    public class FBXASCIIFileWriter : FBXFileWriter
    {
        private readonly StreamWriter _writer;

        public FBXASCIIFileWriter(AssetWriterContext assetWriterContext) : base(assetWriterContext)
        {
            _writer = new StreamWriter(Stream, new UTF8Encoding(false), 65536, true);
            _writer.NewLine = "\n";
        }

        public override void WriteDocumentHeader()
        {
            _writer.WriteLine("; FBX 7.4.0 project file");
            _writer.WriteLine("; ----------------------------------------------------");
            _writer.WriteLine();
        }

        protected override void WriteDocument(FBXNode document, DateTime dateTime)
        {
            WriteChildren(document, 0);
            _writer.Flush();
        }

        private void WriteChildren(FBXNode node, int depth)
        {
            for (var i = 0; i <= node.Children.Count; i++)
            {
                if (node.Comments.TryGetValue(i, out var comments))
                {
                    foreach (var comment in comments)
                    {
                        _writer.Write(new string('\t', depth));
                        _writer.WriteLine(";" + comment);
                    }
                }
                if (i < node.Children.Count)
                {
                    WriteNode(node.Children[i], depth);
                }
            }
        }

        private void WriteNode(FBXNode node, int depth)
        {
            var indent = new string('\t', depth);
            _writer.Write(indent);
            _writer.Write(node.Name);
            _writer.Write(": ");
            FBXArrayValue array = null;
            for (var i = 0; i < node.Values.Count; i++)
            {
                if (node.Values[i] is FBXArrayValue arrayValue)
                {
                    array = arrayValue;
                    _writer.Write("*" + arrayValue.Count.ToString(CultureInfo.InvariantCulture));
                    continue;
                }
                if (i > 0)
                {
                    _writer.Write(", ");
                }
                _writer.Write(Format(node.Values[i]));
            }
            if (array == null && node.Children.Count == 0 && !node.HasBody)
            {
                _writer.WriteLine();
                return;
            }
            _writer.WriteLine(" {");
            if (array != null)
            {
                _writer.Write(indent + "\ta: ");
                for (var i = 0; i < array.Count; i++)
                {
                    if (i > 0)
                    {
                        _writer.Write(',');
                    }
                    _writer.Write(array.BitPatterns.Contains(i) ? BitConverter.ToInt32(BitConverter.GetBytes((float)array.Doubles[i]), 0).ToString(CultureInfo.InvariantCulture)
                        : array.IsFloating ? Number(array.ElementType == typeof(float) ? (float)array.Doubles[i] : array.Doubles[i]) : array.Longs[i].ToString(CultureInfo.InvariantCulture));
                }
                _writer.WriteLine();
            }
            WriteChildren(node, depth + 1);
            _writer.Write(indent);
            _writer.WriteLine("}");
        }

        private static string Number(double value)
        {
            return value.ToString("R", CultureInfo.InvariantCulture);
        }

        private static string Format(object value)
        {
            switch (value)
            {
                case bool b:
                    return b ? "T" : "F";
                case float f:
                    return f.ToString("R", CultureInfo.InvariantCulture);
                case double d:
                    return Number(d);
                case string text:
                    return "\"" + text + "\"";
                case FBXNameValue name:
                    return "\"" + name.Text + "\"";
                case byte[] raw:
                    return "\"" + Convert.ToBase64String(raw) + "\"";
                default:
                    return Convert.ToString(value, CultureInfo.InvariantCulture);
            }
        }
    }
}
