// Stand-in for TriLibExporter.FileUtil (TriLib's exporter, not available here).
using System.IO;

namespace TriLibExporter
{
    public static class FileUtil
    {
        /// <summary>The path with forward slashes and characters invalid in file names replaced by '_'.</summary>
        public static string SanitizePath(string path)
        {
            if (string.IsNullOrEmpty(path))
            {
                return path;
            }
            path = path.Replace('\\', '/');
            var slash = path.LastIndexOf('/');
            var name = path.Substring(slash + 1);
            foreach (var c in Path.GetInvalidFileNameChars())
            {
                name = name.Replace(c, '_');
            }
            return path.Substring(0, slash + 1) + name;
        }

        public static string GetFilename(string path)
        {
            return string.IsNullOrEmpty(path) ? path : Path.GetFileName(path.Replace('\\', '/'));
        }
    }
}
