// Stand-in for UnityEngine.MeshFilter (Unity engine, not available here).
namespace UnityEngine
{
    public sealed class MeshFilter : Component
    {
        Mesh shared;

        public Mesh sharedMesh
        {
            get { return shared; }
            set
            {
                if (!ReferenceEquals(value, shared))
                {
                    owned = false;
                }
                shared = value;
            }
        }

        // Reading mesh gives this filter its own copy of a shared mesh (or a new mesh when there is none), as Unity does, and keeps it from then on.
        public Mesh mesh
        {
            get
            {
                if (shared == null)
                {
                    shared = new Mesh();
                    owned = true;
                }
                if (!owned)
                {
                    Mesh copy = (Mesh)shared.InstantiateCopy();
                    copy.name = shared.name + " Instance";
                    shared = copy;
                    owned = true;
                }
                return shared;
            }
            set
            {
                shared = value;
                owned = true;
            }
        }

        bool owned;
    }
}
