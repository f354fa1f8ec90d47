// Stand-in for UnityEngine.LODGroup (Unity engine, not available here): keeps its levels; switches nothing, since nothing is drawn.
namespace UnityEngine
{
    public class LODGroup : Component
    {
        LOD[] lods = new LOD[0];

        public int lodCount
        {
            get { return lods.Length; }
        }

        public LOD[] GetLODs()
        {
            return (LOD[])lods.Clone();
        }

        public void SetLODs(LOD[] lods)
        {
            this.lods = lods == null ? new LOD[0] : (LOD[])lods.Clone();
        }
    }
}
