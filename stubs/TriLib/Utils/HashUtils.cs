// Stand-in for TriLibCore.Utils.HashUtils (TriLib, not available here).
namespace TriLibCore.Utils
{
    public static class HashUtils
    {
        /// <summary>A 64-bit FNV-1a hash of the string's characters; null hashes as empty.</summary>
        public static long GetHash(string value)
        {
            unchecked
            {
                var hash = (long)14695981039346656037UL;
                if (value != null)
                {
                    foreach (var c in value)
                    {
                        hash = (hash ^ c) * 1099511628211L;
                    }
                }
                return hash;
            }
        }
    }
}
