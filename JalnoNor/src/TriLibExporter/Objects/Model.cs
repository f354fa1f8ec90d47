/*
 * Snapshots a GameObject's transform, activity and static flag into plain fields, and links models
 * into a parent/children tree that also carries bones, geometry, light and materials. Every matrix
 * is rebuilt from the stored local and global position, rotation and scale rather than from the
 * live transform, so those fields must be kept current when edited. FixNegativeScale walks the
 * tree and removes negative local scale by mirroring children and their geometry. SetParent moves
 * a node while keeping its world placement, and UpdateBindPose derives bone bind transforms from
 * the mesh's bind poses.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace TriLibExporter.Objects
{
    /// <summary>Represents a Unity game object.</summary>
    public class Model : ObjectBase
    {
        /// <summary>
        /// Written by the skinned model's UpdateBindPose: the bone's world transform at bind time.
        /// </summary>
        public Vector3 BindPosition;
        public Quaternion BindRotation;
        public Vector3 BindScale;
        /// <summary>
        /// Indexed in parallel with GeometryGroup.BindPoses, so bone i uses bind pose i.
        /// </summary>
        public List<Model> Bones;
        public Camera Camera;
        public IList<Model> Children;
        public CustomAttributes CustomAttributes;

        public GameObject GameObject;
        public GeometryGroup GeometryGroup;
        public Vector3 GlobalPosition;
        public Quaternion GlobalRotation;
        public Vector3 GlobalScale;
        public bool IsBone;
        public bool IsRootBone;
        public Light Light;
        public Vector3 LocalPosition;
        public Quaternion LocalRotation;
        public Vector3 LocalScale;

        public MaterialGroup MaterialGroup;
        public Model Parent;
        public Model RootBone;
        public bool Static;

        public bool Visible;

        public Model(AssetWriterContext assetWriterContext, GameObject gameObject) : base(assetWriterContext, gameObject?.name)
        {
            if (gameObject == null)
            {
                throw new ArgumentNullException(nameof(gameObject));
            }
            GameObject = gameObject;
            // activeInHierarchy is false when any ancestor is inactive, not only when this object
            // itself is.
            Visible = gameObject.activeInHierarchy;
            Static = gameObject.isStatic;
            // Unity's GetComponent yields null when the component is absent, so CustomAttributes
            // may be null.
            CustomAttributes = gameObject.GetComponent<CustomAttributes>();
            var t = GameObject.transform;
            LocalPosition = t.localPosition;
            LocalRotation = t.localRotation;
            LocalScale = t.localScale;
            // The global values are captured once here; later changes to the local values do not
            // refresh them, except through UpdateGlobalPosition.
            GlobalPosition = t.position;
            GlobalRotation = t.rotation;
            GlobalScale = t.lossyScale;
        }

        /// <summary>
        /// Counts all descendants but not the parent itself. Example: two children, one of which
        /// has three children of its own, gives 2 + 3 = 5.
        /// </summary>
        public static int GetChildCount(Model parent)
        {
            var numOfChildren = parent.Children?.Count ?? 0;
            if (parent.Children != null)
            {
                for (var i = 0; i < parent.Children.Count; i++)
                {
                    var node = parent.Children[i];
                    numOfChildren += GetChildCount(node);
                }
            }
            return numOfChildren;
        }

        /// <summary>Fixes negative scale after applying mirroring on this model.</summary>
        public void FixNegativeScale()
        {
            // Each negative axis of the local scale is made positive, and every direct child is
            // mirrored on that axis to keep the world result. Example: scale (-1,1,1) with a child
            // at position (3,0,0) and scale (1,2,1) becomes (1,1,1); the child moves to (-3,0,0)
            // with scale (-1,2,1), which the recursion below then fixes in turn.
            var localScaleRef = LocalScale;
            for (var axis = 0; axis < 3; axis++)
            {
                if (localScaleRef[axis] < 0)
                {
                    localScaleRef[axis] = Math.Abs(localScaleRef[axis]);
                    // Vector3 is a struct, so the modified copy has to be written back.
                    LocalScale = localScaleRef;
                    if (Children?.Count > 0)
                    {
                        foreach (var child in Children)
                        {
                            AdjustChildForNegativeScale(child, axis);
                        }
                    }
                }
            }
            // The recursion runs only after all axes are handled, so children also resolve the
            // negatives their parent's flips introduced.
            if (Children?.Count > 0)
            {
                foreach (var child in Children)
                {
                    child.FixNegativeScale();
                }
            }
        }
        
        /// <summary>Returns an enumerator for iterating this model children.</summary>
        public IEnumerable<Model> GetAllChildren()
        {
            // Pre-order depth-first: this model first, then each child's subtree in list order.
            yield return this;
            if (Children != null)
            {
                foreach (var child in Children)
                {
                    foreach (var grandChild in child.GetAllChildren())
                    {
                        yield return grandChild;
                    }
                }
            }
        }

        /// <summary>Returns the local world matrix.</summary>
        public Matrix4x4 GetLocalMatrix()
        {
            // T * R * S applies scale, then rotation, then translation to a point.
            var localPositionMatrix = Matrix4x4.Translate(LocalPosition);
            var localRotationMatrix = Matrix4x4.Rotate(LocalRotation);
            var localScaleMatrix = Matrix4x4.Scale(LocalScale);
            return localPositionMatrix * localRotationMatrix * localScaleMatrix;
        }

        /// <summary>Returns the local to world matrix.</summary>
        public Matrix4x4 GetLocalToWorldMatrix()
        {
            return GetWorldToLocalMatrix().inverse;
        }

        /// <summary>Returns the world to local matrix.</summary>
        public Matrix4x4 GetWorldToLocalMatrix()
        {
            // This is the inverse of a global T * R * S, so the factors are inverted and their
            // order reversed; each global scale component serves as a divisor.
            var negatedGlobalPositionMatrix = Matrix4x4.Translate(-GlobalPosition);
            var inverseGlobalRotationMatrix = Matrix4x4.Rotate(Quaternion.Inverse(GlobalRotation));
            var globalScaleMatrix = Matrix4x4.Scale(new Vector3(1.0f / GlobalScale.x, 1.0f / GlobalScale.y, 1.0f / GlobalScale.z));
            return globalScaleMatrix * inverseGlobalRotationMatrix * negatedGlobalPositionMatrix;
        }

        /// <summary>Sets a new parent to this model.</summary>
        /// <param name="parent">The new parent.</param>
        public void SetParent(Model parent)
        {
            if (Parent == parent)
            {
                return;
            }
            // Multiplying the new parent's world-to-local by this model's local-to-world gives the
            // local transform that keeps the world placement unchanged.
            var newToParent = parent.GetWorldToLocalMatrix();
            var localToWorld = GetLocalToWorldMatrix();
            (newToParent * localToWorld).Decompose(out var localPosition, out var localRotation, out var localScale);
            LocalPosition = localPosition;
            LocalRotation = localRotation;
            LocalScale = localScale;
            // Both the old Parent and the new parent must be non-null and have Children lists,
            // since the old entry is removed and the new one appended.
            Parent.Children.Remove(this);
            Parent = parent;
            Parent.Children.Add(this);
        }

        public override string ToString()
        {
            return $"{Name}";
        }

        /// <summary>Updates the local bind pose from model bones.</summary>
        public void UpdateBindPose()
        {
            // For bone i, the inverse bind pose is the bone's transform in this mesh's space;
            // combining it with this model's local-to-world gives the bone's world bind transform.
            // BindPoses must have at least Bones.Count entries.
            if (Bones?.Count > 0)
            {
                for (var i = 0; i < Bones.Count; i++)
                {
                    var bone = Bones[i];
                    (GetLocalToWorldMatrix() * GeometryGroup.BindPoses[i].inverse).Decompose(out var position, out var rotation, out var scale);
                    bone.BindPosition = position;
                    bone.BindRotation = rotation;
                    bone.BindScale = scale;
                }
            }
        }
        
        /// <summary>Updates a model global position.</summary>
        public void UpdateGlobalPosition(Vector3 globalPosition)
        {
            // Only the position changes; rotation, scale and the children's stored global values
            // stay as they were. Requires a non-null Parent.
            var localToParent = Parent.GetWorldToLocalMatrix();
            GlobalPosition = globalPosition;
            LocalPosition = localToParent.MultiplyPoint(globalPosition);
        }

        private void AdjustChildForNegativeScale(Model child, int axis)
        {
            // Built from this model's stored transforms after its scale was made positive. Each
            // child vertex, normal and tangent is mapped through this matrix, negated on the axis,
            // then mapped back through its inverse.
            var worldspaceToLocalspace = GetWorldToLocalMatrix() * GetLocalMatrix();
            var childLocalScale = child.LocalScale;
            childLocalScale[axis] = -childLocalScale[axis];
            child.LocalScale = childLocalScale;
            var childLocalPosition = child.LocalPosition;
            childLocalPosition[axis] = -childLocalPosition[axis];
            child.LocalPosition = childLocalPosition;
            if (child.GeometryGroup != null)
            {
                if (child.GeometryGroup.Vertices?.Length > 0)
                {
                    for (var i = 0; i < child.GeometryGroup.Vertices.Length; i++)
                    {
                        var vertex = child.GeometryGroup.Vertices[i];
                        vertex = worldspaceToLocalspace.MultiplyPoint3x4(vertex);
                        vertex[axis] = -vertex[axis];
                        vertex = worldspaceToLocalspace.inverse.MultiplyPoint3x4(vertex);
                        child.GeometryGroup.Vertices[i] = vertex;
                    }
                }
                if (child.GeometryGroup.Normals?.Length > 0)
                {
                    for (var i = 0; i < child.GeometryGroup.Normals.Length; i++)
                    {
                        var normal = child.GeometryGroup.Normals[i];
                        normal = worldspaceToLocalspace.MultiplyVector(normal);
                        normal[axis] = -normal[axis];
                        normal = worldspaceToLocalspace.inverse.MultiplyVector(normal);
                        child.GeometryGroup.Normals[i] = normal;
                    }
                }
                if (child.GeometryGroup.Tangents?.Length > 0)
                {
                    // Read before the flag is set, so w is negated only on the group's first
                    // mirror, even when several axes or calls mirror it.
                    var flipHandedness = !child.GeometryGroup.TangentsFlipped;
                    child.GeometryGroup.TangentsFlipped = true;
                    for (var i = 0; i < child.GeometryGroup.Tangents.Length; i++)
                    {
                        var tangent = child.GeometryGroup.Tangents[i];
                        var tangent3 = new Vector3(tangent.x, tangent.y, tangent.z);
                        tangent3 = worldspaceToLocalspace.MultiplyVector(tangent3);
                        tangent3[axis] = -tangent3[axis];
                        tangent3 = worldspaceToLocalspace.inverse.MultiplyVector(tangent3);
                        tangent.x = tangent3.x;
                        tangent.y = tangent3.y;
                        tangent.z = tangent3.z;
                        // Handedness w flips only once per group, for every tangent in it.
                        if (flipHandedness)
                        {
                            tangent.w = -tangent.w;
                        }
                        child.GeometryGroup.Tangents[i] = tangent;
                    }
                }
                if (child.GeometryGroup.Geometries?.Length > 0)
                {
                    for (var i = 0; i < child.GeometryGroup.Geometries.Length; i++)
                    {
                        // Mirroring inverts face winding, so each geometry's index list is
                        // reversed; the Reversed flag stops later mirrors from reversing it again.
                        if (child.GeometryGroup.Geometries[i].Reversed)
                        {
                            continue;
                        }
                        child.GeometryGroup.Geometries[i].Reversed = true;
                        Array.Reverse(child.GeometryGroup.Geometries[i].Triangles);
                        // Reversing the flat list reverses both the polygon order and each
                        // polygon's vertex order, so the sizes must be reversed too. Example:
                        // [0,1,2, 3,4,5,6] with sizes [3,4] becomes [6,5,4,3, 2,1,0] with sizes
                        // [4,3].
                        if (child.GeometryGroup.Geometries[i].PolygonSizes != null)
                        {
                            Array.Reverse(child.GeometryGroup.Geometries[i].PolygonSizes);
                        }
                    }
                }
            }
        }
    }
}
