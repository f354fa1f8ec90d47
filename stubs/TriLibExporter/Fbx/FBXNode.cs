// Stand-in for TriLibExporter.Fbx.Writer.FBXNode (TriLib's exporter, not available here).
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>
    /// A node being written: a name, values and child nodes, kept in memory until the file writer
    /// closes the document. Property calls chain. ArrayProperty declares an array value whose
    /// elements are then appended through ArrayNode().Property(...).
    /// </summary>
    public class FBXNode
    {
        public readonly FBXFileWriter Writer;
        public readonly string Name;
        public readonly List<object> Values = new List<object>();
        public readonly List<FBXNode> Children = new List<FBXNode>();
        /// <summary>Comment lines written before each child (ASCII only), by child index.</summary>
        public readonly Dictionary<int, List<string>> Comments = new Dictionary<int, List<string>>();
        public bool HasBody;

        private readonly FBXNode _arrayOwner;
        private FBXNode _arrayNode;

        /// <summary>The document: the nameless root whose children are the file's top-level nodes.</summary>
        public FBXNode(FBXFileWriter writer)
        {
            Writer = writer;
            Name = "";
        }

        private FBXNode(FBXFileWriter writer, string name, FBXNode arrayOwner)
        {
            Writer = writer;
            Name = name;
            _arrayOwner = arrayOwner;
        }

        public FBXNode Node(string name)
        {
            var child = new FBXNode(Writer, name, null);
            Children.Add(child);
            return child;
        }

        /// <summary>Writes the node with an empty body even though it has no children.</summary>
        public FBXNode Empty()
        {
            HasBody = true;
            return this;
        }

        public FBXNode Comment(string text)
        {
            if (!Comments.TryGetValue(Children.Count, out var list))
            {
                list = new List<string>();
                Comments.Add(Children.Count, list);
            }
            list.Add(text);
            return this;
        }

        private FBXNode Add(object value)
        {
            if (_arrayOwner != null)
            {
                ((FBXArrayValue)_arrayOwner.Values[_arrayOwner.Values.Count - 1]).Add(value);
            }
            else
            {
                Values.Add(value);
            }
            return this;
        }

        public FBXNode Property(bool value) => Add(value);
        public FBXNode Property(short value) => Add(value);
        public FBXNode Property(int value) => Add(value);
        public FBXNode Property(long value) => Add(value);
        public FBXNode Property(float value) => Add(value);
        public FBXNode Property(double value) => Add(value);

        /// <summary>A string; "Class::Name" object names are stored in binary files as Name\0\x01Class.</summary>
        public FBXNode Property(string value) => Add(new FBXNameValue(value ?? ""));

        /// <summary>A string stored exactly as given.</summary>
        public FBXNode PlainStringProperty(string value) => Add(value ?? "");

        public FBXNode RawProperty(byte[] value) => Add(value ?? new byte[0]);

        /// <summary>An embedded texture: its PNG bytes.</summary>
        public FBXNode EmbeddedProperty(Objects.Texture texture) => RawProperty(Mappers.ExporterMaterialMapper.GetPNGData(texture));

        public FBXNode ColorRGBProperty(Color color)
        {
            return Property("Color").Property("").Property("A").Property((double)color.r).Property((double)color.g).Property((double)color.b);
        }

        public FBXNode VectorProperty(Color color)
        {
            return VectorProperty(new Vector3(color.r, color.g, color.b));
        }

        /// <summary>A float stored by its IEEE 754 bits: as the float in binary files, as the int of its bits in ASCII.</summary>
        public FBXNode IEE754Property(float value)
        {
            if (_arrayOwner != null)
            {
                var array = (FBXArrayValue)_arrayOwner.Values[_arrayOwner.Values.Count - 1];
                array.BitPatterns.Add(array.Count);
            }
            return Add(value);
        }

        public FBXNode VectorProperty(Vector3 vector)
        {
            return Property("Vector3D").Property("Vector").Property("").Property((double)vector.x).Property((double)vector.y).Property((double)vector.z);
        }

        /// <summary>The 16 elements of the matrix, column by column.</summary>
        public FBXNode MatrixProperty(Matrix4x4 matrix)
        {
            for (var i = 0; i < 16; i++)
            {
                Property((double)matrix[i]);
            }
            return this;
        }

        public FBXNode ArrayProperty<T>(int length) where T : struct
        {
            Values.Add(new FBXArrayValue(typeof(T), length));
            _arrayNode = null;
            return this;
        }

        /// <summary>The node through which elements of the last declared array are appended.</summary>
        public FBXNode ArrayNode()
        {
            if (_arrayNode == null)
            {
                _arrayNode = new FBXNode(Writer, Name, this);
            }
            return _arrayNode;
        }
    }

    /// <summary>A string value that names an object ("Class::Name").</summary>
    public struct FBXNameValue
    {
        public readonly string Text;

        public FBXNameValue(string text)
        {
            Text = text;
        }
    }

    /// <summary>An array value: its element type and elements converted to it.</summary>
    public class FBXArrayValue
    {
        public readonly Type ElementType;
        public readonly List<double> Doubles;
        public readonly List<long> Longs;
        /// <summary>Positions of float elements given by their bits (IEE754Property).</summary>
        public readonly HashSet<int> BitPatterns = new HashSet<int>();

        public FBXArrayValue(Type elementType, int capacity)
        {
            ElementType = elementType;
            if (IsFloating)
            {
                Doubles = new List<double>(Math.Max(0, capacity));
            }
            else
            {
                Longs = new List<long>(Math.Max(0, capacity));
            }
        }

        public bool IsFloating => ElementType == typeof(float) || ElementType == typeof(double);

        public int Count => IsFloating ? Doubles.Count : Longs.Count;

        public void Add(object value)
        {
            if (IsFloating)
            {
                Doubles.Add(Convert.ToDouble(value is FBXNameValue ? 0 : value));
            }
            else
            {
                Longs.Add(value is bool b ? (b ? 1 : 0) : Convert.ToInt64(value is FBXNameValue ? 0 : value));
            }
        }

        /// <summary>The binary type code: f, d, i, l or b.</summary>
        public char TypeCode => ElementType == typeof(float) ? 'f' : ElementType == typeof(double) ? 'd' : ElementType == typeof(long) ? 'l' : ElementType == typeof(bool) ? 'b' : 'i';
    }
}
