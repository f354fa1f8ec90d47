// Stand-in for UnityEngine.DefaultExecutionOrder (Unity engine, not available here).
using System;

namespace UnityEngine
{
    [AttributeUsage(AttributeTargets.Class, Inherited = true, AllowMultiple = false)]
    public class DefaultExecutionOrder : Attribute
    {
        public int order { get; private set; }

        public DefaultExecutionOrder(int order)
        {
            this.order = order;
        }
    }
}
