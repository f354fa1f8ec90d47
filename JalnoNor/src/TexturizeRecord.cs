/*
 * Groups a mesh and source snapshot with resulting checksum and vertex count.
 */
using UnityEngine;

public class TexturizeRecord {
    public double afterChecksum;
    public int afterVerts;
    public TexturizeMeshSnapshot source;
    public Mesh mesh;
}
