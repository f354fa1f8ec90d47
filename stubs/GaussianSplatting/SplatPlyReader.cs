// Part of the Gaussian-splat package stand-in: reads the vertex element of a PLY splat file (ascii or binary).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    /// <summary>
    /// Parses the header line by line into elements and their properties, checks the format, then
    /// reads the body in declaration order through one ValueReader. Elements before the vertex
    /// element are read and discarded so the position stays in step, and reading stops at the first
    /// vertex element. List properties are consumed but never kept. Colour comes from f_dc or red,
    /// and alpha from opacity through a sigmoid or from an alpha byte.
    /// </summary>
    internal static class SplatPlyReader
    {
        // Degree-0 spherical harmonic, 1 / (2 sqrt(pi)): colour = 0.5 + SH_C0 * f_dc.
        internal const float SH_C0 = 0.2820948f;

        class Element
        {
            public string name;
            public int count;
            public List<Property> properties = new List<Property>();
        }

        class Property
        {
            public string name;
            public string type;
            public string countType;
        }

        /// <summary>Positions from x, y, z; colours from f_dc_0..2 and opacity (a logit), or from red, green, blue and alpha bytes.</summary>
        public static void Read(byte[] bytes, out Vector3[] positions, out Color[] colors)
        {
            int pos = 0;
            string format = null;
            var elements = new List<Element>();
            if (bytes.Length < 4 || Encoding.ASCII.GetString(bytes, 0, 3) != "ply")
            {
                throw new InvalidDataException("not a PLY file");
            }
            for (;;)
            {
                string line = ReadLine(bytes, ref pos).Trim();
                string[] t = line.Split(new[] { ' ', '\t' }, StringSplitOptions.RemoveEmptyEntries);
                if (line == "end_header")
                {
                    break;
                }
                if (t.Length >= 2 && t[0] == "format")
                {
                    format = t[1];
                }
                else if (t.Length >= 3 && t[0] == "element")
                {
                    elements.Add(new Element { name = t[1], count = int.Parse(t[2], CultureInfo.InvariantCulture) });
                }
                else if (t.Length >= 3 && t[0] == "property" && elements.Count > 0)
                {
                    var p = t[1] == "list" && t.Length >= 5
                        ? new Property { countType = t[2], type = t[3], name = t[4] }
                        : new Property { type = t[1], name = t[2] };
                    elements[elements.Count - 1].properties.Add(p);
                }
            }
            if (format != "ascii" && format != "binary_little_endian" && format != "binary_big_endian")
            {
                throw new InvalidDataException("unknown PLY format " + format);
            }

            var values = new ValueReader(bytes, pos, format);
            foreach (Element e in elements)
            {
                if (e.name != "vertex")
                {
                    for (int i = 0; i < e.count; i++)
                    {
                        foreach (Property p in e.properties)
                        {
                            ReadProperty(values, p, null, 0);
                        }
                    }
                    continue;
                }

                int n = e.count;
                var fields = new double[e.properties.Count];
                int x = Find(e, "x"), y = Find(e, "y"), z = Find(e, "z");
                if (x < 0 || y < 0 || z < 0)
                {
                    throw new InvalidDataException("the vertex element has no x, y, z");
                }
                int dc = Find(e, "f_dc_0"), opacity = Find(e, "opacity");
                int red = Find(e, "red"), alpha = Find(e, "alpha");
                positions = new Vector3[n];
                colors = new Color[n];
                for (int i = 0; i < n; i++)
                {
                    for (int f = 0; f < fields.Length; f++)
                    {
                        ReadProperty(values, e.properties[f], fields, f);
                    }
                    positions[i] = new Vector3((float)fields[x], (float)fields[y], (float)fields[z]);
                    Color c = Color.white;
                    if (dc >= 0 && dc + 2 < fields.Length)
                    {
                        c = new Color(0.5f + SH_C0 * (float)fields[dc], 0.5f + SH_C0 * (float)fields[dc + 1], 0.5f + SH_C0 * (float)fields[dc + 2], 1f);
                    }
                    else if (red >= 0 && red + 2 < fields.Length)
                    {
                        c = new Color((float)fields[red] / 255f, (float)fields[red + 1] / 255f, (float)fields[red + 2] / 255f, 1f);
                    }
                    if (opacity >= 0)
                    {
                        c.a = 1f / (1f + Mathf.Exp(-(float)fields[opacity]));
                    }
                    else if (alpha >= 0)
                    {
                        c.a = (float)fields[alpha] / 255f;
                    }
                    colors[i] = c;
                }
                return;
            }
            throw new InvalidDataException("no vertex element");
        }

        static int Find(Element e, string name)
        {
            return e.properties.FindIndex(p => p.name == name && p.countType == null);
        }

        static void ReadProperty(ValueReader values, Property p, double[] into, int slot)
        {
            if (p.countType != null)
            {
                int count = (int)values.Next(p.countType);
                for (int k = 0; k < count; k++)
                {
                    values.Next(p.type);
                }
                return;
            }
            double v = values.Next(p.type);
            if (into != null)
            {
                into[slot] = v;
            }
        }

        static string ReadLine(byte[] bytes, ref int pos)
        {
            int start = pos;
            while (pos < bytes.Length && bytes[pos] != '\n')
            {
                pos++;
            }
            if (pos >= bytes.Length)
            {
                throw new InvalidDataException("the header has no end_header");
            }
            pos++;
            return Encoding.ASCII.GetString(bytes, start, pos - start);
        }

        class ValueReader
        {
            readonly byte[] bytes;
            readonly bool ascii;
            readonly bool bigEndian;
            int pos;

            public ValueReader(byte[] bytes, int pos, string format)
            {
                this.bytes = bytes;
                this.pos = pos;
                ascii = format == "ascii";
                bigEndian = format == "binary_big_endian";
            }

            public double Next(string type)
            {
                if (ascii)
                {
                    while (pos < bytes.Length && bytes[pos] <= ' ')
                    {
                        pos++;
                    }
                    int start = pos;
                    while (pos < bytes.Length && bytes[pos] > ' ')
                    {
                        pos++;
                    }
                    if (start == pos)
                    {
                        throw new InvalidDataException("the file ends early");
                    }
                    return double.Parse(Encoding.ASCII.GetString(bytes, start, pos - start), NumberStyles.Float, CultureInfo.InvariantCulture);
                }
                int size = Size(type);
                if (pos + size > bytes.Length)
                {
                    throw new InvalidDataException("the file ends early");
                }
                if (bigEndian != !BitConverter.IsLittleEndian)
                {
                    Array.Reverse(bytes, pos, size);
                }
                double v;
                switch (type)
                {
                    case "char": case "int8": v = (sbyte)bytes[pos]; break;
                    case "uchar": case "uint8": v = bytes[pos]; break;
                    case "short": case "int16": v = BitConverter.ToInt16(bytes, pos); break;
                    case "ushort": case "uint16": v = BitConverter.ToUInt16(bytes, pos); break;
                    case "int": case "int32": v = BitConverter.ToInt32(bytes, pos); break;
                    case "uint": case "uint32": v = BitConverter.ToUInt32(bytes, pos); break;
                    case "float": case "float32": v = BitConverter.ToSingle(bytes, pos); break;
                    default: v = BitConverter.ToDouble(bytes, pos); break;
                }
                pos += size;
                return v;
            }

            static int Size(string type)
            {
                switch (type)
                {
                    case "char": case "int8": case "uchar": case "uint8": return 1;
                    case "short": case "int16": case "ushort": case "uint16": return 2;
                    case "int": case "int32": case "uint": case "uint32": case "float": case "float32": return 4;
                    case "double": case "float64": return 8;
                    default: throw new InvalidDataException("unknown PLY type " + type);
                }
            }
        }
    }
}
