/// <summary>
/// One polygon on the retopo mesh: indices into RetopoMeshBuilder.vertices. Triangles and quads
/// are the only shapes the tool produces.
/// </summary>
public class RetopoFace
{
    public int[] indices;

    public RetopoFace()
    {
        // Never null from these constructors, so length checks elsewhere are enough.
        indices = new int[0];
    }

    public RetopoFace(int[] faceIndices)
    {
        indices = faceIndices != null ? faceIndices : new int[0];
    }

    public bool IsQuad
    {
        get { return indices != null && indices.Length == 4; }
    }

    public bool IsTriangle
    {
        get { return indices != null && indices.Length == 3; }
    }

    /// <summary>
    /// A triangle or quad with no negative and no repeated index.
    /// </summary>
    public bool Valid
    {
        get
        {
            // The field is public and can still be set to null after construction.
            if (indices == null) return false;
            if (indices.Length != 3 && indices.Length != 4) return false;
            for (int i = 0; i < indices.Length; i++)
            {
                if (indices[i] < 0) return false;
                for (int j = i + 1; j < indices.Length; j++)
                {
                    // A repeated index would make a collapsed face, e.g. {0,1,1,2}.
                    if (indices[i] == indices[j]) return false;
                }
            }
            return true;
        }
    }
}
