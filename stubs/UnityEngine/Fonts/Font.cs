// Stand-in for UnityEngine.Font (Unity engine, not available here): keeps its name or file; the installed-font list is read from the machine's font folders.
using System.Collections.Generic;

namespace UnityEngine
{
    public class Font : Object
    {
        public Font()
        {
        }

        public Font(string name)
        {
            this.name = name;
        }

        public static string[] GetOSInstalledFontNames()
        {
            SortedSet<string> families = new SortedSet<string>();
            foreach (OSFontFile f in OSFontFile.All())
            {
                families.Add(f.family);
            }
            string[] result = new string[families.Count];
            families.CopyTo(result);
            return result;
        }
    }
}
