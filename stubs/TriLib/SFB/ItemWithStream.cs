// Stand-in for TriLibCore.SFB.ItemWithStream (TriLib's file browser, not available here).
using System.IO;

namespace TriLibCore.SFB
{
    /// <summary>One picked file or folder: its path, and a stream when the platform gives one.</summary>
    public class ItemWithStream
    {
        public string Name { get; set; }
        public Stream Stream { get; set; }

        public bool HasData => !string.IsNullOrEmpty(Name) || Stream != null;

        public Stream OpenStream()
        {
            return Stream ?? (string.IsNullOrEmpty(Name) ? null : File.OpenRead(Name));
        }
    }
}
