// Instantiate's copy of a GameObject hierarchy for the engine stand-in (Unity's serializer-based clone is not available here).
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;

namespace UnityEngine
{
    internal static class ObjectCloner
    {
        const BindingFlags Declared = BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly;

        public static GameObject CloneGameObject(GameObject original, Transform parent, bool worldPositionStays)
        {
            Dictionary<Object, Object> map = new Dictionary<Object, Object>();
            List<Component> made = new List<Component>();
            GameObject clone = CopyTree(original, map, made);
            clone.name = original.name + "(Clone)";
            foreach (Component c in made)
            {
                Remap(c, map);
            }
            Transform src = original.transform;
            Transform t = clone.transform;
            if (worldPositionStays)
            {
                t.localPosition = src.position;
                t.localRotation = src.rotation;
                t.localScale = src.lossyScale;
            }
            t.SetParent(parent, worldPositionStays);
            foreach (Component c in made)
            {
                c.Attached();
            }
            clone.SetActive(original.activeSelf);
            return clone;
        }

        static GameObject CopyTree(GameObject original, Dictionary<Object, Object> map, List<Component> made)
        {
            GameObject go = new GameObject(original.name);
            go.SetActive(false);
            map[original] = go;
            go.tag = original.tag;
            go.layer = original.layer;
            Transform src = original.transform;
            if (src.GetType() != typeof(Transform))
            {
                go.AddComponent(src.GetType());
            }
            Transform tr = go.transform;
            CopyFields(src, tr, typeof(Transform));
            map[src] = tr;
            tr.localPosition = src.localPosition;
            tr.localRotation = src.localRotation;
            tr.localScale = src.localScale;
            foreach (Component c in original.components)
            {
                if (c is Transform || c.isDestroyed)
                {
                    continue;
                }
                Component copy = go.CreateDetached(c.GetType());
                CopyFields(c, copy, typeof(Component));
                copy.ResetForClone();
                go.components.Add(copy);
                map[c] = copy;
                made.Add(copy);
            }
            foreach (Transform child in src.ChildList())
            {
                GameObject childCopy = CopyTree(child.gameObject, map, made);
                childCopy.transform.SetParent(tr, false);
                childCopy.SetActive(child.gameObject.activeSelf);
            }
            return go;
        }

        // Engine types copy their whole state; script types copy what Unity serializes (public or [SerializeField] fields),
        // by value, and keep their other fields as their constructor left them.
        static void CopyFields(object from, object to, Type stopAt)
        {
            for (Type t = from.GetType(); t != null && t != stopAt && t != typeof(Object); t = t.BaseType)
            {
                bool engine = t.Assembly == typeof(Object).Assembly;
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (engine)
                    {
                        f.SetValue(to, CopyValue(f.GetValue(from)));
                    }
                    else if (Serialized(f))
                    {
                        f.SetValue(to, DeepCopy(f.GetValue(from), f.FieldType, 0));
                    }
                }
            }
        }

        static bool Serialized(FieldInfo f)
        {
            return !f.IsNotSerialized && !f.IsInitOnly && (f.IsPublic || JsonUtility.HasAttribute(f, "SerializeField") || JsonUtility.HasAttribute(f, "SerializeReference"))
                && JsonUtility.IsSerializable(f.FieldType);
        }

        static object CopyValue(object v)
        {
            if (v is Array a)
            {
                return a.Clone();
            }
            if (v is IList list && v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() == typeof(List<>))
            {
                IList copy = (IList)Activator.CreateInstance(v.GetType());
                foreach (object item in list)
                {
                    copy.Add(item);
                }
                return copy;
            }
            return v;
        }

        static object DeepCopy(object v, Type type, int depth)
        {
            // A null field stays null in the copy, unlike Unity, whose serializer gives a plain
            // serializable class, array or list field a new empty value. Each [SerializeReference]
            // value is also copied on its own, so two fields that shared one object get separate
            // copies, whereas Unity keeps that sharing within one object.
            if (v == null || v is Object || v is string || type.IsPrimitive || type.IsEnum)
            {
                return v;
            }
            if (depth > 10)
            {
                return null;
            }
            if (v is IList list)
            {
                Type element = type.IsArray ? type.GetElementType() : type.GetGenericArguments()[0];
                IList copy = type.IsArray ? Array.CreateInstance(element, list.Count) : (IList)Activator.CreateInstance(type);
                for (int i = 0; i < list.Count; i++)
                {
                    object item = DeepCopy(list[i], element, depth + 1);
                    if (type.IsArray)
                    {
                        copy[i] = item;
                    }
                    else
                    {
                        copy.Add(item);
                    }
                }
                return copy;
            }
            object result = Activator.CreateInstance(v.GetType(), true);
            for (Type t = v.GetType(); t != null && t != typeof(object) && t != typeof(ValueType); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    if (Serialized(f))
                    {
                        f.SetValue(result, DeepCopy(f.GetValue(v), f.FieldType, depth + 1));
                    }
                }
            }
            return result;
        }

        // Points references to objects inside the copied hierarchy at their copies, as Unity's Instantiate does.
        static void Remap(Component c, Dictionary<Object, Object> map)
        {
            // Only direct Object fields and Object arrays or List<> fields are remapped here.
            // References held inside nested serializable classes or structs keep pointing at the
            // original, unlike Unity's Instantiate, which remaps every serialized reference in the
            // copy.
            for (Type t = c.GetType(); t != null && t != typeof(Component); t = t.BaseType)
            {
                foreach (FieldInfo f in t.GetFields(Declared))
                {
                    object v = f.GetValue(c);
                    Object o = v as Object;
                    Object mapped;
                    if (!ReferenceEquals(o, null))
                    {
                        if (map.TryGetValue(o, out mapped))
                        {
                            f.SetValue(c, mapped);
                        }
                        continue;
                    }
                    IList list = v as IList;
                    if (list == null || v.GetType().IsGenericType && v.GetType().GetGenericTypeDefinition() != typeof(List<>))
                    {
                        continue;
                    }
                    Type element = v.GetType().IsArray ? v.GetType().GetElementType() : v.GetType().IsGenericType ? v.GetType().GetGenericArguments()[0] : null;
                    if (element == null || !typeof(Object).IsAssignableFrom(element))
                    {
                        continue;
                    }
                    for (int i = 0; i < list.Count; i++)
                    {
                        Object item = list[i] as Object;
                        if (!ReferenceEquals(item, null) && map.TryGetValue(item, out mapped))
                        {
                            list[i] = mapped;
                        }
                    }
                }
            }
        }
    }
}
