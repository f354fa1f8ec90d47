/*
 * A top-level model that, besides its own children, carries lists of every model, animation,
 * material, geometry group, texture, camera, light and mesh.
 */
using System.Collections.Generic;
using TriLibCore.Interfaces;

namespace TriLibCore.Fbx
{
	public class FBXRootModel : FBXModel, IRootModel
	{
		public List<IModel> AllModels { get; set; }
		
		public List<IAnimation> AllAnimations { get; set; }
		
		public List<IMaterial> AllMaterials { get; set; }
		
		public List<IGeometryGroup> AllGeometryGroups { get; set; }
		
		public List<ITexture> AllTextures { get; set; }
		
		public List<ICamera> AllCameras { get; set; }
		
		public List<ILight> AllLights { get; set; }
		
		public List<IFBXMesh> AllMeshes;

		/// <summary>
		/// True only when Children is non-null with exactly one entry.
		/// </summary>
		public bool HasSingleChild
		{
			get { return Children != null && Children.Count == 1; }
		}
	}
}
