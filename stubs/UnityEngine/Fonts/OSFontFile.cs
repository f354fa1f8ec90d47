// Lists the machine's installed font files with their family and style names, for the Font and TMP_FontAsset stand-ins (Unity engine not available here).
using System;
using System.Collections.Generic;
using System.IO;
using System.Text;

namespace UnityEngine
{
    /// <summary>
    /// Finds .ttf and .otf files in the Windows, Unix and macOS font folders and their subfolders,
    /// keeping each one whose 'name' table yields a family. All stores its first list and hands
    /// that same list to every later call. Read looks up the 'name' table through TableOffset,
    /// which FontRaster also uses. A Unicode-platform or Windows record then replaces a Macintosh
    /// one, with Macintosh names decoded as ASCII and the rest as big-endian UTF-16. I/O and access
    /// errors give null.
    /// </summary>
    internal class OSFontFile
    {
        public string path;
        public string family;
        public string style;

        static List<OSFontFile> cache;

        public static List<OSFontFile> All()
        {
            if (cache != null)
            {
                return cache;
            }
            List<OSFontFile> list = new List<OSFontFile>();
            foreach (string dir in Folders())
            {
                if (!Directory.Exists(dir))
                {
                    continue;
                }
                foreach (string file in Directory.GetFiles(dir, "*.*", SearchOption.AllDirectories))
                {
                    string ext = Path.GetExtension(file).ToLowerInvariant();
                    if (ext != ".ttf" && ext != ".otf")
                    {
                        continue;
                    }
                    OSFontFile f = Read(file);
                    if (f != null)
                    {
                        list.Add(f);
                    }
                }
            }
            cache = list;
            return list;
        }

        static IEnumerable<string> Folders()
        {
            string windir = Environment.GetEnvironmentVariable("WINDIR");
            if (!string.IsNullOrEmpty(windir))
            {
                yield return Path.Combine(windir, "Fonts");
            }
            string local = Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData);
            if (!string.IsNullOrEmpty(local))
            {
                yield return Path.Combine(local, "Microsoft", "Windows", "Fonts");
            }
            yield return "/usr/share/fonts";
            yield return "/usr/local/share/fonts";
            yield return "/Library/Fonts";
            yield return "/System/Library/Fonts";
            string home = Environment.GetFolderPath(Environment.SpecialFolder.UserProfile);
            if (!string.IsNullOrEmpty(home))
            {
                yield return Path.Combine(home, ".fonts");
                yield return Path.Combine(home, ".local", "share", "fonts");
            }
        }

        // Reads the family (name id 1) and subfamily (name id 2) from the font's 'name' table.
        internal static OSFontFile Read(string file)
        {
            try
            {
                using (BinaryReader r = new BinaryReader(File.OpenRead(file)))
                {
                    long offset = TableOffset(r, "name");
                    if (offset >= 0)
                    {
                        return ReadNames(r, offset, file);
                    }
                }
            }
            catch (IOException)
            {
            }
            catch (UnauthorizedAccessException)
            {
            }
            return null;
        }

        // Where the font's table of that tag starts, or -1.
        internal static long TableOffset(BinaryReader r, string wanted)
        {
            r.BaseStream.Position = 4;
            int tables = U16(r);
            r.BaseStream.Position = 12;
            for (int i = 0; i < tables; i++)
            {
                string tag = Encoding.ASCII.GetString(r.ReadBytes(4));
                r.ReadBytes(4);
                long offset = U32(r);
                U32(r);
                if (tag == wanted)
                {
                    return offset;
                }
            }
            return -1;
        }

        static OSFontFile ReadNames(BinaryReader r, long table, string file)
        {
            r.BaseStream.Position = table + 2;
            int count = U16(r);
            long strings = table + U16(r);
            OSFontFile f = new OSFontFile { path = file };
            for (int i = 0; i < count; i++)
            {
                r.BaseStream.Position = table + 6 + i * 12;
                int platform = U16(r);
                U16(r);
                int language = U16(r);
                int id = U16(r);
                int length = U16(r);
                int offset = U16(r);
                bool unicode = platform == 0 || (platform == 3 && (language == 0x409 || f.family == null));
                if ((id != 1 && id != 2) || (!unicode && platform != 1))
                {
                    continue;
                }
                r.BaseStream.Position = strings + offset;
                byte[] raw = r.ReadBytes(length);
                string text = platform == 1 ? Encoding.ASCII.GetString(raw) : Encoding.BigEndianUnicode.GetString(raw);
                if (id == 1 && (f.family == null || platform != 1))
                {
                    f.family = text;
                }
                else if (id == 2 && (f.style == null || platform != 1))
                {
                    f.style = text;
                }
            }
            return string.IsNullOrEmpty(f.family) ? null : f;
        }

        internal static int U16(BinaryReader r)
        {
            byte[] b = r.ReadBytes(2);
            return (b[0] << 8) | b[1];
        }

        static long U32(BinaryReader r)
        {
            byte[] b = r.ReadBytes(4);
            return ((long)b[0] << 24) | ((long)b[1] << 16) | ((long)b[2] << 8) | b[3];
        }
    }
}
