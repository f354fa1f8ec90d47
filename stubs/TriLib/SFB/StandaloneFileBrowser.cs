// Stand-in for TriLibCore.SFB.StandaloneFileBrowser (TriLib's file browser, not available here).
using System;
using System.Collections.Generic;
using System.IO;

namespace TriLibCore.SFB
{
    /// <summary>
    /// No window can be shown here: every dialog answers with the paths named in the environment
    /// variable JALNONOR_FILE_DIALOG (separated by Path.PathSeparator), or as cancelled when it is
    /// unset or empty.
    /// </summary>
    public static class StandaloneFileBrowser
    {
        public const string PathsVariable = "JALNONOR_FILE_DIALOG";

        public static IList<ItemWithStream> OpenFilePanel(string title, string directory, string extension, bool multiselect)
        {
            return Answer(multiselect);
        }

        public static IList<ItemWithStream> OpenFilePanel(string title, string directory, ExtensionFilter[] extensions, bool multiselect)
        {
            return Answer(multiselect);
        }

        public static void OpenFilePanelAsync(string title, string directory, string extension, bool multiselect, Action<IList<ItemWithStream>> cb)
        {
            cb?.Invoke(Answer(multiselect));
        }

        public static void OpenFilePanelAsync(string title, string directory, ExtensionFilter[] extensions, bool multiselect, Action<IList<ItemWithStream>> cb)
        {
            cb?.Invoke(Answer(multiselect));
        }

        public static IList<ItemWithStream> OpenFolderPanel(string title, string directory, bool multiselect)
        {
            return Answer(multiselect);
        }

        public static void OpenFolderPanelAsync(string title, string directory, bool multiselect, Action<IList<ItemWithStream>> cb)
        {
            cb?.Invoke(Answer(multiselect));
        }

        public static ItemWithStream SaveFilePanel(string title, string directory, string defaultName, string extension)
        {
            var items = Answer(false);
            return items.Count > 0 ? items[0] : null;
        }

        public static ItemWithStream SaveFilePanel(string title, string directory, string defaultName, ExtensionFilter[] extensions)
        {
            var items = Answer(false);
            return items.Count > 0 ? items[0] : null;
        }

        public static void SaveFilePanelAsync(string title, string directory, string defaultName, string extension, Action<ItemWithStream> cb)
        {
            cb?.Invoke(SaveFilePanel(title, directory, defaultName, extension));
        }

        public static void SaveFilePanelAsync(string title, string directory, string defaultName, ExtensionFilter[] extensions, Action<ItemWithStream> cb)
        {
            cb?.Invoke(SaveFilePanel(title, directory, defaultName, extensions));
        }

        /// <summary>
        /// The title, start directory and extension filters never reach this answer, so every
        /// listed path comes back whatever its extension, while the real panel shows them in its
        /// dialog.
        /// </summary>
        private static IList<ItemWithStream> Answer(bool multiselect)
        {
            var items = new List<ItemWithStream>();
            var value = Environment.GetEnvironmentVariable(PathsVariable);
            if (string.IsNullOrEmpty(value))
            {
                return items;
            }
            foreach (var path in value.Split(new[] { Path.PathSeparator }, StringSplitOptions.RemoveEmptyEntries))
            {
                items.Add(new ItemWithStream { Name = path });
                if (!multiselect)
                {
                    break;
                }
            }
            return items;
        }
    }
}
