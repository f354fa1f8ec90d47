// Stand-in for UnityEngine.SerializeField (Unity engine, not available here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Field, Inherited = true, AllowMultiple = false)]
    public class SerializeField : Attribute
    {
    }
}
