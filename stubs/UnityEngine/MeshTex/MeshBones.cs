// Stand-in for UnityEngine.Mesh skinning data: bone weights and bind poses (Unity engine, not available here).
using System;
using System.Collections.Generic;
using Unity.Collections;

namespace UnityEngine
{
    public sealed partial class Mesh
    {
        byte[] bonesPerVertex;
        BoneWeight1[] boneWeightData;
        Matrix4x4[] bindposeData = new Matrix4x4[0];

        public Matrix4x4[] bindposes
        {
            get { return (Matrix4x4[])bindposeData.Clone(); }
            set { bindposeData = value == null ? new Matrix4x4[0] : (Matrix4x4[])value.Clone(); }
        }

        public int bindposeCount
        {
            get { return bindposeData.Length; }
        }

        public BoneWeight[] boneWeights
        {
            get
            {
                if (bonesPerVertex == null)
                {
                    return new BoneWeight[0];
                }
                BoneWeight[] result = new BoneWeight[bonesPerVertex.Length];
                int k = 0;
                for (int v = 0; v < result.Length; v++)
                {
                    BoneWeight w = new BoneWeight();
                    for (int j = 0; j < bonesPerVertex[v]; j++, k++)
                    {
                        BoneWeight1 b = boneWeightData[k];
                        switch (j)
                        {
                            case 0: w.boneIndex0 = b.boneIndex; w.weight0 = b.weight; break;
                            case 1: w.boneIndex1 = b.boneIndex; w.weight1 = b.weight; break;
                            case 2: w.boneIndex2 = b.boneIndex; w.weight2 = b.weight; break;
                            case 3: w.boneIndex3 = b.boneIndex; w.weight3 = b.weight; break;
                        }
                    }
                    result[v] = w;
                }
                return result;
            }
            set
            {
                if (value == null || value.Length == 0)
                {
                    ClearBones();
                    return;
                }
                byte[] counts = new byte[value.Length];
                List<BoneWeight1> all = new List<BoneWeight1>();
                for (int v = 0; v < value.Length; v++)
                {
                    BoneWeight w = value[v];
                    int[] idx = { w.boneIndex0, w.boneIndex1, w.boneIndex2, w.boneIndex3 };
                    float[] wt = { w.weight0, w.weight1, w.weight2, w.weight3 };
                    for (int j = 0; j < 4; j++)
                    {
                        if (wt[j] > 0f)
                        {
                            all.Add(new BoneWeight1 { boneIndex = idx[j], weight = wt[j] });
                            counts[v]++;
                        }
                    }
                }
                bonesPerVertex = counts;
                boneWeightData = all.ToArray();
            }
        }

        public NativeArray<byte> GetBonesPerVertex()
        {
            // Returns a new copy allocated with Allocator.Temp, so later changes to the mesh are
            // not reflected in it; Unity instead returns an array that refers directly to the
            // mesh's own bone data.
            return new NativeArray<byte>(bonesPerVertex ?? new byte[0], Allocator.Temp);
        }

        public NativeArray<BoneWeight1> GetAllBoneWeights()
        {
            return new NativeArray<BoneWeight1>(boneWeightData ?? new BoneWeight1[0], Allocator.Temp);
        }

        // Weights come per vertex, heaviest first, as many as bonesPerVertex says.
        public void SetBoneWeights(NativeArray<byte> bonesPerVertex, NativeArray<BoneWeight1> weights)
        {
            // Only an empty count array is handled here: the lengths, the total count and the
            // weight order are never checked, whereas Unity rejects counts that do not match the
            // mesh's vertices or weights.
            if (bonesPerVertex.Length == 0)
            {
                ClearBones();
                return;
            }
            this.bonesPerVertex = bonesPerVertex.ToArray();
            boneWeightData = weights.ToArray();
        }

        void ClearBones()
        {
            bonesPerVertex = null;
            boneWeightData = null;
        }

        void ResizeBones(int length)
        {
            if (bonesPerVertex == null)
            {
                return;
            }
            BoneWeight[] old = boneWeights;
            Array.Resize(ref old, length);
            boneWeights = old;
        }

        void CopyBonesFrom(Mesh other)
        {
            bonesPerVertex = (byte[])other.bonesPerVertex?.Clone();
            boneWeightData = (BoneWeight1[])other.boneWeightData?.Clone();
            bindposeData = (Matrix4x4[])other.bindposeData.Clone();
        }

        int MaxBonesPerVertex()
        {
            int max = 0;
            for (int i = 0; bonesPerVertex != null && i < bonesPerVertex.Length; i++)
            {
                max = Math.Max(max, bonesPerVertex[i]);
            }
            return max;
        }
    }
}
