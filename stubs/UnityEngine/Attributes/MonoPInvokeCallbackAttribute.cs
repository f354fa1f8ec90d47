// Stand-in for AOT.MonoPInvokeCallbackAttribute (Unity engine, not available here).
using System;

namespace AOT
{
    [AttributeUsage(AttributeTargets.Method, Inherited = false, AllowMultiple = false)]
    public class MonoPInvokeCallbackAttribute : Attribute
    {
        public MonoPInvokeCallbackAttribute(Type type)
        {
        }
    }
}
