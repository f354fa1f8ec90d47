// Stand-in for UnityEngine.DisallowMultipleComponent (Unity engine, not available here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = false, AllowMultiple = false)]
    public class DisallowMultipleComponent : Attribute
    {
    }
}
