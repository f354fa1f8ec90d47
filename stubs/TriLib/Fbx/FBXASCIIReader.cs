// Stand-in for TriLibCore.Fbx.ASCII.FBXASCIIReader (TriLib FBX reader, not available here).
using System.IO;

namespace TriLibCore.Fbx.ASCII
{
    /// <summary>Byte reader over the text of an ASCII FBX file.</summary>
    public class FBXASCIIReader : BinaryReader
    {
        public FBXASCIIReader(Stream stream) : base(stream)
        {
        }
    }
}
