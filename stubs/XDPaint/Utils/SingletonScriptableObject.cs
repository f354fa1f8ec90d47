// Stand-in for XDPaint.Utils.SingletonScriptableObject (XDPaint package, not available here).
using UnityEngine;

namespace XDPaint.Utils
{
    public class SingletonScriptableObject<T> : ScriptableObject where T : ScriptableObject
    {
        private static T instance;

        public static T Instance
        {
            get
            {
                if (instance == null)
                {
                    instance = CreateInstance<T>();
                }
                return instance;
            }
        }
    }
}
