// What ObjMultiMaterialWriter wrote: the OBJ, its MTL, and one material and albedo per part.

using System.Collections.Generic;

/// <summary>
/// Paths and names written by ObjMultiMaterialWriter.Write; entry i of each list belongs to part i.
/// </summary>
public class ObjMultiMaterialWriteResult
{
    public string objPath;
    public string mtlPath;
    public List<string> materialNames;
    public List<string> albedoPaths;

    public int PartCount
    {
        get { return materialNames != null ? materialNames.Count : 0; }
    }
}
