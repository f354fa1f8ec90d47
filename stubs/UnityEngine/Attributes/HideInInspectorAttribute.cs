// Stand-in for UnityEngine.HideInInspectorAttribute (Unity engine, not available here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class HideInInspectorAttribute : Attribute
    {
    }
}
