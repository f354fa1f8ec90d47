// Stand-in for UnityEngine.ExecuteInEditMode (Unity engine, not available here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class ExecuteInEditMode : Attribute
    {
    }
}
