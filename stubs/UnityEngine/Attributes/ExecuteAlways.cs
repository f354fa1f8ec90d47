// Stand-in for UnityEngine.ExecuteAlways (Unity engine, not available here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class ExecuteAlways : Attribute
    {
    }
}
