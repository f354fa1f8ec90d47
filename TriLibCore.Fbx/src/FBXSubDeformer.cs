/*
 * An FBX sub-deformer that pairs vertex indexes with weights and holds two transform matrices plus
 * its linked model and base deformer.
 */
using System.Collections.Generic;
using UnityEngine;

namespace TriLibCore.Fbx
{
	public class FBXSubDeformer : FBXObject
	{
		public IList<int> Indexes;

		public Matrix4x4 Transform;

		public Matrix4x4 TransformLink;

		public IList<float> Weights;

		public FBXModel Model;

		public FBXDeformer BaseDeformer;
		
		public int WeightsCount;
		
		public bool TransformParsed;

		public FBXSubDeformer(FBXDocument document, string name, long objectId, string objectClass) : base(document, name, objectId, objectClass)
		{
			ObjectType = FBXObjectType.SubDeformer;
			// Only non-negative ids load the definition, while -1 or below skips it.
			if (objectId > -1)
			{
				LoadDefinition();
			}
		}
	}
}
