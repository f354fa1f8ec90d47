/*
 * Maps JSON text onto a type the caller chooses, using reflection. FromJson loads a Variant tree
 * through JSON.Load, and DecodeType walks that tree recursively against the target type.
 * Primitives come from Variant's implicit conversions. Arrays and List<T> are built element by
 * element from a ProxyArray. Classes and non-primitive structs are created with Activator and
 * filled from a ProxyObject. A node of the wrong kind, or an unsupported type, decodes to null.
 */
using System;

namespace GaussianSplattingTorsavan.Runtime.Utils
{
    public static class TinyJsonParser
    {
        public static T FromJson<T>(string json)
        {
            Variant v = JSON.Load(json);
            // Null or empty text returns default(T) without reaching DecodeType; for int that is
            // 0.
            if (v == null) return default(T);
            return (T)DecodeType(v, typeof(T));
        }

        static object DecodeType(Variant v, Type type)
        {
            if (v == null) return null;
            if (type == typeof(string)) return (string)v;
            if (type == typeof(int)) return (int)v;
            if (type == typeof(float)) return (float)v;
            if (type == typeof(double)) return (double)v;
            if (type == typeof(bool)) return (bool)v;
            if (type.IsArray)
            {
                Type elem = type.GetElementType();
                var arr = v as ProxyArray;
                if (arr == null) return null;
                Array result = Array.CreateInstance(elem, arr.Count);
                for (int i = 0; i < arr.Count; i++) result.SetValue(DecodeType(arr[i], elem), i);
                return result;
            }
            if (type.IsGenericType && type.GetGenericTypeDefinition() == typeof(System.Collections.Generic.List<>))
            {
                Type elem = type.GetGenericArguments()[0];
                var arr = v as ProxyArray;
                if (arr == null) return null;
                var list = (System.Collections.IList)Activator.CreateInstance(type);
                for (int i = 0; i < arr.Count; i++) list.Add(DecodeType(arr[i], elem));
                return list;
            }
            // Only public fields are set, static ones included, and properties are ignored. A
            // field whose name is not found in the object keeps the value the constructor gave it.
            // Activator needs a parameterless constructor.
            if (type.IsClass || (type.IsValueType && !type.IsPrimitive))
            {
                var obj = v as ProxyObject;
                if (obj == null) return null;
                object inst = Activator.CreateInstance(type);
                foreach (var f in type.GetFields(System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Static))
                {
                    Variant child;
                    if (obj.TryGetValue(f.Name, out child)) f.SetValue(inst, DecodeType(child, f.FieldType));
                }
                return inst;
            }
            return null;
        }
    }
}
