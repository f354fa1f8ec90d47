// Stand-in for TriLibCore.SFB.ExtensionFilter (TriLib's file browser, not available here).
namespace TriLibCore.SFB
{
    /// <summary>A named group of file extensions for a file dialog.</summary>
    public struct ExtensionFilter
    {
        public string Name;
        public string[] Extensions;

        public ExtensionFilter(string filterName, params string[] filterExtensions)
        {
            Name = filterName;
            Extensions = filterExtensions;
        }
    }
}
