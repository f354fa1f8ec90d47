// Stand-in for UnityEngine.JsonUtility (Unity engine, not available here): JSON of the fields Unity serializes
// (public or [SerializeField], not [NonSerialized]; primitives, strings, enums as numbers, arrays, List<T>, [Serializable] classes and structs).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using System.Text;

namespace UnityEngine
{
    public static class JsonUtility
    {
        const int MaxDepth = 10;

        public static string ToJson(object obj)
        {
            return ToJson(obj, false);
        }

        public static string ToJson(object obj, bool prettyPrint)
        {
            if (obj == null)
            {
                return "";
            }
            StringBuilder sb = new StringBuilder();
            WriteObject(sb, obj, prettyPrint, 0);
            return sb.ToString();
        }

        public static T FromJson<T>(string json)
        {
            return (T)FromJson(json, typeof(T));
        }

        public static object FromJson(string json, Type type)
        {
            if (string.IsNullOrEmpty(json))
            {
                return null;
            }
            if (typeof(Object).IsAssignableFrom(type) && !typeof(ScriptableObject).IsAssignableFrom(type))
            {
                throw new ArgumentException("Cannot deserialize JSON to new instances of type '" + type.Name + ".'");
            }
            // Unity's FromJson rejects every type derived from UnityEngine.Object,
            // ScriptableObject included, and points to FromJsonOverwrite instead; this stub
            // rejects only the other Object types and builds a new ScriptableObject through
            // CreateInstance, then fills it.
            object target = typeof(ScriptableObject).IsAssignableFrom(type) ? ScriptableObject.CreateInstance(type) : Activator.CreateInstance(type, true);
            Dictionary<string, object> data = Parse(json) as Dictionary<string, object>;
            if (data == null)
            {
                throw new ArgumentException("JSON parse error: the document is not an object.");
            }
            Fill(target, data);
            return target;
        }

        public static void FromJsonOverwrite(string json, object objectToOverwrite)
        {
            if (string.IsNullOrEmpty(json))
            {
                return;
            }
            if (objectToOverwrite == null)
            {
                throw new ArgumentNullException("objectToOverwrite");
            }
            Dictionary<string, object> data = Parse(json) as Dictionary<string, object>;
            if (data == null)
            {
                throw new ArgumentException("JSON parse error: the document is not an object.");
            }
            Fill(objectToOverwrite, data);
        }

        static IEnumerable<FieldInfo> Fields(Type type)
        {
            List<Type> chain = new List<Type>();
            for (Type t = type; t != null && t != typeof(object) && t != typeof(Object) && t != typeof(ValueType); t = t.BaseType)
            {
                if (t.Assembly == typeof(Object).Assembly && (t == typeof(MonoBehaviour) || t == typeof(ScriptableObject) || t == typeof(Behaviour) || t == typeof(Component)))
                {
                    break;
                }
                chain.Insert(0, t);
            }
            foreach (Type t in chain)
            {
                foreach (FieldInfo f in t.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly))
                {
                    if (f.IsNotSerialized || f.IsInitOnly || f.IsLiteral)
                    {
                        continue;
                    }
                    if (!f.IsPublic && !HasAttribute(f, "SerializeField") && !HasAttribute(f, "SerializeReference"))
                    {
                        continue;
                    }
                    if (IsSerializable(f.FieldType))
                    {
                        yield return f;
                    }
                }
            }
        }

        internal static bool HasAttribute(FieldInfo f, string name)
        {
            foreach (object a in f.GetCustomAttributes(false))
            {
                string n = a.GetType().Name;
                if (n == name || n == name + "Attribute")
                {
                    return true;
                }
            }
            return false;
        }

        internal static bool IsSerializable(Type t)
        {
            if (t.IsPrimitive || t == typeof(string) || t.IsEnum || typeof(Object).IsAssignableFrom(t))
            {
                return true;
            }
            if (t.IsArray)
            {
                return t.GetArrayRank() == 1 && !t.GetElementType().IsArray && IsSerializable(t.GetElementType());
            }
            if (t.IsGenericType && t.GetGenericTypeDefinition() == typeof(List<>))
            {
                Type e = t.GetGenericArguments()[0];
                return !e.IsArray && !(e.IsGenericType && e.GetGenericTypeDefinition() == typeof(List<>)) && IsSerializable(e);
            }
            if (t.IsGenericType || t.IsAbstract || t.IsInterface || t == typeof(decimal) || t == typeof(DateTime))
            {
                return false;
            }
            return t.IsSerializable || (t.IsValueType && t.Namespace != null && t.Namespace.StartsWith("UnityEngine", StringComparison.Ordinal));
        }

        static void NewLine(StringBuilder sb, bool pretty, int depth)
        {
            if (pretty)
            {
                sb.Append('\n').Append(' ', depth * 4);
            }
        }

        static void WriteObject(StringBuilder sb, object obj, bool pretty, int depth)
        {
            sb.Append('{');
            bool first = true;
            foreach (FieldInfo f in Fields(obj.GetType()))
            {
                if (!first)
                {
                    sb.Append(',');
                }
                first = false;
                NewLine(sb, pretty, depth + 1);
                WriteString(sb, f.Name);
                sb.Append(pretty ? ": " : ":");
                WriteValue(sb, f.GetValue(obj), f.FieldType, pretty, depth + 1);
            }
            if (!first)
            {
                NewLine(sb, pretty, depth);
            }
            sb.Append('}');
        }

        static void WriteValue(StringBuilder sb, object v, Type type, bool pretty, int depth)
        {
            if (type == typeof(string))
            {
                WriteString(sb, (string)v ?? "");
            }
            else if (type == typeof(bool))
            {
                sb.Append((bool)v ? "true" : "false");
            }
            else if (type == typeof(char))
            {
                sb.Append((int)(char)v);
            }
            else if (type == typeof(float))
            {
                sb.Append(Number((float)v, ((float)v).ToString("R", CultureInfo.InvariantCulture)));
            }
            else if (type == typeof(double))
            {
                sb.Append(Number((double)v, ((double)v).ToString("R", CultureInfo.InvariantCulture)));
            }
            else if (type.IsEnum)
            {
                sb.Append(Convert.ToInt64(v, CultureInfo.InvariantCulture).ToString(CultureInfo.InvariantCulture));
            }
            else if (type.IsPrimitive)
            {
                sb.Append(Convert.ToString(v, CultureInfo.InvariantCulture));
            }
            else if (typeof(Object).IsAssignableFrom(type))
            {
                Object o = v as Object;
                sb.Append("{\"instanceID\":").Append(o != null ? o.GetInstanceID() : 0).Append('}');
            }
            else if (type.IsArray || type.IsGenericType)
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                sb.Append('[');
                IList list = v as IList;
                if (list != null && list.Count > 0)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        if (i > 0)
                        {
                            sb.Append(',');
                        }
                        NewLine(sb, pretty, depth + 1);
                        WriteValue(sb, list[i], element, pretty, depth + 1);
                    }
                    NewLine(sb, pretty, depth);
                }
                sb.Append(']');
            }
            else if (depth > MaxDepth)
            {
                sb.Append("{}");
            }
            else
            {
                WriteObject(sb, v ?? Activator.CreateInstance(type, true), pretty, depth);
            }
        }

        static string Number(double value, string text)
        {
            if (double.IsNaN(value))
            {
                return "NaN";
            }
            if (double.IsInfinity(value))
            {
                return value > 0 ? "Infinity" : "-Infinity";
            }
            return text;
        }

        static void WriteString(StringBuilder sb, string s)
        {
            sb.Append('"');
            foreach (char c in s)
            {
                switch (c)
                {
                    case '"':
                        sb.Append("\\\"");
                        break;
                    case '\\':
                        sb.Append("\\\\");
                        break;
                    case '\n':
                        sb.Append("\\n");
                        break;
                    case '\r':
                        sb.Append("\\r");
                        break;
                    case '\t':
                        sb.Append("\\t");
                        break;
                    case '\b':
                        sb.Append("\\b");
                        break;
                    case '\f':
                        sb.Append("\\f");
                        break;
                    default:
                        if (c < 0x20)
                        {
                            sb.Append("\\u").Append(((int)c).ToString("x4"));
                        }
                        else
                        {
                            sb.Append(c);
                        }
                        break;
                }
            }
            sb.Append('"');
        }

        static void Fill(object target, Dictionary<string, object> data)
        {
            foreach (FieldInfo f in Fields(target.GetType()))
            {
                object raw;
                if (data.TryGetValue(f.Name, out raw))
                {
                    f.SetValue(target, ConvertValue(raw, f.FieldType, f.GetValue(target)));
                }
            }
        }

        static object ConvertValue(object raw, Type type, object existing)
        {
            if (type == typeof(string))
            {
                return raw as string ?? (raw == null ? null : System.Convert.ToString(raw, CultureInfo.InvariantCulture));
            }
            if (type == typeof(bool))
            {
                return raw is bool b ? b : raw is double d && d != 0;
            }
            if (type.IsEnum)
            {
                if (raw is string name)
                {
                    return Enum.Parse(type, name, true);
                }
                return Enum.ToObject(type, System.Convert.ToInt64(ToDouble(raw)));
            }
            if (type == typeof(float))
            {
                return (float)ToDouble(raw);
            }
            if (type == typeof(double))
            {
                return ToDouble(raw);
            }
            if (type.IsPrimitive)
            {
                double d = ToDouble(raw);
                return type == typeof(char) ? (object)(char)d : System.Convert.ChangeType(Math.Truncate(d), type, CultureInfo.InvariantCulture);
            }
            if (typeof(Object).IsAssignableFrom(type))
            {
                return existing;
            }
            if (type.IsArray || (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(List<>)))
            {
                List<object> items = raw as List<object>;
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                int n = items != null ? items.Count : 0;
                IList result = type.IsArray ? (IList)Array.CreateInstance(element, n) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < n; i++)
                {
                    object item = ConvertValue(items[i], element, null);
                    if (type.IsArray)
                    {
                        result[i] = item;
                    }
                    else
                    {
                        result.Add(item);
                    }
                }
                return result;
            }
            object target = existing ?? Activator.CreateInstance(type, true);
            Dictionary<string, object> fields = raw as Dictionary<string, object>;
            if (fields != null)
            {
                Fill(target, fields);
            }
            return target;
        }

        static double ToDouble(object raw)
        {
            if (raw is double d)
            {
                return d;
            }
            if (raw is bool b)
            {
                return b ? 1 : 0;
            }
            if (raw is string s)
            {
                double p;
                return double.TryParse(s, NumberStyles.Float, CultureInfo.InvariantCulture, out p) ? p : 0;
            }
            return 0;
        }

        static object Parse(string json)
        {
            int pos = 0;
            object v = ParseValue(json, ref pos);
            SkipSpace(json, ref pos);
            if (pos != json.Length)
            {
                throw new ArgumentException("JSON parse error: unexpected text at " + pos + ".");
            }
            return v;
        }

        static void SkipSpace(string s, ref int pos)
        {
            while (pos < s.Length && char.IsWhiteSpace(s[pos]))
            {
                pos++;
            }
        }

        static Exception Error(int pos)
        {
            return new ArgumentException("JSON parse error: invalid value at " + pos + ".");
        }

        static object ParseValue(string s, ref int pos)
        {
            SkipSpace(s, ref pos);
            if (pos >= s.Length)
            {
                throw Error(pos);
            }
            char c = s[pos];
            if (c == '{')
            {
                Dictionary<string, object> obj = new Dictionary<string, object>();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == '}')
                {
                    pos++;
                    return obj;
                }
                while (true)
                {
                    SkipSpace(s, ref pos);
                    if (pos >= s.Length || s[pos] != '"')
                    {
                        throw Error(pos);
                    }
                    string key = ParseString(s, ref pos);
                    SkipSpace(s, ref pos);
                    if (pos >= s.Length || s[pos] != ':')
                    {
                        throw Error(pos);
                    }
                    pos++;
                    obj[key] = ParseValue(s, ref pos);
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    if (pos < s.Length && s[pos] == '}')
                    {
                        pos++;
                        return obj;
                    }
                    throw Error(pos);
                }
            }
            if (c == '[')
            {
                List<object> list = new List<object>();
                pos++;
                SkipSpace(s, ref pos);
                if (pos < s.Length && s[pos] == ']')
                {
                    pos++;
                    return list;
                }
                while (true)
                {
                    list.Add(ParseValue(s, ref pos));
                    SkipSpace(s, ref pos);
                    if (pos < s.Length && s[pos] == ',')
                    {
                        pos++;
                        continue;
                    }
                    if (pos < s.Length && s[pos] == ']')
                    {
                        pos++;
                        return list;
                    }
                    throw Error(pos);
                }
            }
            if (c == '"')
            {
                return ParseString(s, ref pos);
            }
            int start = pos;
            while (pos < s.Length && (char.IsLetterOrDigit(s[pos]) || s[pos] == '-' || s[pos] == '+' || s[pos] == '.'))
            {
                pos++;
            }
            string word = s.Substring(start, pos - start);
            switch (word)
            {
                case "true":
                    return true;
                case "false":
                    return false;
                case "null":
                    return null;
                case "NaN":
                    return double.NaN;
                case "Infinity":
                    return double.PositiveInfinity;
                case "-Infinity":
                    return double.NegativeInfinity;
            }
            double d;
            if (double.TryParse(word, NumberStyles.Float, CultureInfo.InvariantCulture, out d))
            {
                return d;
            }
            throw Error(start);
        }

        static string ParseString(string s, ref int pos)
        {
            StringBuilder sb = new StringBuilder();
            pos++;
            while (pos < s.Length)
            {
                char c = s[pos++];
                if (c == '"')
                {
                    return sb.ToString();
                }
                if (c != '\\')
                {
                    sb.Append(c);
                    continue;
                }
                if (pos >= s.Length)
                {
                    break;
                }
                char e = s[pos++];
                switch (e)
                {
                    case 'n':
                        sb.Append('\n');
                        break;
                    case 'r':
                        sb.Append('\r');
                        break;
                    case 't':
                        sb.Append('\t');
                        break;
                    case 'b':
                        sb.Append('\b');
                        break;
                    case 'f':
                        sb.Append('\f');
                        break;
                    case 'u':
                        if (pos + 4 > s.Length)
                        {
                            throw Error(pos);
                        }
                        sb.Append((char)int.Parse(s.Substring(pos, 4), NumberStyles.HexNumber, CultureInfo.InvariantCulture));
                        pos += 4;
                        break;
                    default:
                        sb.Append(e);
                        break;
                }
            }
            throw Error(pos);
        }
    }
}
