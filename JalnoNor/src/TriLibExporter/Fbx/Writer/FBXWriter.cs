/*
 * Writes a scene model tree to an FBX document, in binary or ASCII form depending on the export
 * options, by building a tree of FBXNode sections in a fixed order: header, global settings,
 * documents, definitions, objects, connections and takes. Each export resets a set of
 * dictionaries. The object-writing passes fill them with generated long IDs and with parent and
 * child links, and CreateConnections later reads them to emit every link, so all objects have to
 * be written before any connection. The per-type counts declared in the definitions are computed
 * up front and must agree with the objects written later. Mesh export can optionally merge
 * duplicate vertices and per-corner attributes into indexed arrays, and it rebuilds edge and hard
 * or soft smoothing data from each polygon loop. Progress and scene-wide settings live in static
 * fields shared by every writer instance.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using UnityEngine;
using Object = UnityEngine.Object;
using System.Net;
using JalnoNor.Export;

namespace TriLibExporter.Fbx.Writer
{
    /// <summary>
    /// Per-export state such as the ID maps, the edge buffers and the root decision lives in
    /// instance fields. Units, time mode, creator labels and progress live in static fields, so
    /// every instance shares them and they persist from one export to the next until
    /// ResetSceneSettings or SetSourceUnits changes them.
    /// </summary>
    public class FBXWriter : WriterBase
    {
        /// <summary>
        /// Drives one complete export. The order of calls matters: counts and the root decision
        /// come first, then the document sections in file order, then objects, connections and
        /// takes. Connections look up IDs that only the object passes register, and the definition
        /// totals must be known before the Definitions node is written.
        /// </summary>
        public override void SaveToStream(AssetWriterContext assetWriterContext)
        {
            base.SaveToStream(assetWriterContext);

            // The progress total is sized here, before any mesh or texture work, because
            // ProgressMeshStep and ProgressTextureDone only add to a total that ProgressBegin has
            // already set.
            ProgressBegin(assetWriterContext);

            // Every link dictionary is replaced on each call, so objects and links from an earlier
            // export on the same instance are not written again. The ID counter itself is not
            // reset here.
            _uniqueIDs = new Dictionary<Objects.ObjectBase, long>();
            _nodeAttributes = new Dictionary<long, Objects.ObjectBase>();
            _deformers = new Dictionary<Objects.ObjectBase, long>();
            _deformerGeometries = new Dictionary<long, Objects.GeometryGroup>();
            _subDeformers = new Dictionary<long, Objects.Model>();
            _subDeformersDeformers = new Dictionary<long, long>();
            _shapeDeformers = new Dictionary<long, long>();
            _videos = new Dictionary<Objects.ObjectBase, long>();
            _animationLayerToAnimStacks = new Dictionary<long, long>();
            _animationCurveNodesToAnimLayers = new Dictionary<long, long>();
            _animationCurveNodesToModels = new Dictionary<long, PropertyConnection>();
            _animationCurveNodesToSubDeformers = new Dictionary<long, PropertyConnection>();
            _animationCurveToNodes = new Dictionary<long, PropertyConnection>();
            // Binary is the default; only the ExportAsASCII option switches to the text writer.
            var exportAsBinary = !assetWriterContext.Options.ExportAsASCII;

            // The curve and curve node totals feed the definitions and must equal what
            // CreateAnimations writes later. currentAnimation is the take used for the time span,
            // the active stack name and the Takes section, and the root decision also depends on
            // it.
            CountAnimationObjects(assetWriterContext, out var animationCurveCount, out var animationCurveNodeCount, out var currentAnimation);
            // These counts size the NodeAttribute template block for lights and cameras in the
            // definitions.
            CountCamerasAndLights(assetWriterContext, out var lightCount, out var cameraCount);
            // This must run before any model is written, because _omitRoot changes both the model
            // objects and their connections.
            DecideOmitRoot(assetWriterContext, currentAnimation != null);
            FBXFileWriter fbxFileWriter;

            if (exportAsBinary)
            {
                fbxFileWriter = new FBXBinaryFileWriter(assetWriterContext);
            }
            else
            {
                fbxFileWriter = new FBXASCIIFileWriter(assetWriterContext);
            }
            // The writer emits its own document header before any node is attached to the document
            // tree.
            fbxFileWriter.WriteDocumentHeader();
            // Every section node below is a child of this document node, and the document is
            // handed back to the writer when Close is called.
            var document = new FBXNode(fbxFileWriter);
            // The same local timestamp is passed both to the header extension and to Close, so
            // every time written in the file comes from one moment.
            var dateTime = DateTime.Now;
            CreateHeaderExtension(assetWriterContext, document, dateTime);
            CreateGlobalSettings(document, currentAnimation);
            CreateDocuments(document, currentAnimation);
            // An empty References section is written; nothing in this writer adds references.
            document.Node("References").Empty();
            // Counts models other than the root that have no geometry and are not bones. The count
            // feeds the null NodeAttribute template count.
            var nullObjectCount = CountNullObjects(assetWriterContext, assetWriterContext.RootModel);
            // The plan has to exist before the definitions are written, because its texture and
            // video counts feed the header totals.
            _writeBackPlan = BuildWriteBackPlan(assetWriterContext);
            // Root is subtracted from the model count when it is omitted, because
            // CreateModelsRecursively then writes no Model for it.
            CreateDefinitions(document, (assetWriterContext.ModelMapping?.Count ?? 0) - (_omitRoot ? 1 : 0), assetWriterContext.GeometryGroups?.Count ?? 0, assetWriterContext.SkeletonCount, assetWriterContext.BonesCount, assetWriterContext.MaterialMapping?.Count ?? 0, assetWriterContext.TextureMapping?.Count ?? 0, assetWriterContext.BlendShapeCount, assetWriterContext.BlendShapeKeyCount, assetWriterContext.SceneAnimation != null ? 1 : assetWriterContext.AnimationMapping?.Count ?? 0, animationCurveCount, animationCurveNodeCount, nullObjectCount, cameraCount, lightCount);
            // Objects, connections and takes must run in this order: CreateConnections looks up
            // IDs that CreateObjects registered, and WriteBackConnections clears the write-back
            // plan, which WriteBackObjects inside CreateObjects still needs.
            CreateObjects(assetWriterContext, document);
            CreateConnections(assetWriterContext, document);
            CreateTakes(assetWriterContext, document, currentAnimation);
            // Progress text changes to the closing step before Close, while the fraction stays
            // below 1 because of the share reserved in ProgressBegin.
            ProgressClosing();
            fbxFileWriter.Close(document, dateTime);
            ProgressEnd();
        }

        /// <summary>
        /// Adds to the running curve node and curve totals for one animation, using the same
        /// per-binding tests that CreateAnimation uses when it writes. For example, a binding with
        /// a 2-key position X curve and single-key rotation curves adds 1 node and 3 curves; the
        /// rotation channel adds nothing because no axis has more than one key.
        /// </summary>
        internal static void erp(Objects.Animation animation, ref int animationCurveNodeCount, ref int animationCurveCount)
        {
            foreach (var animationBinding in animation.AnimationBindings)
            {
                // These counts must match what CreateAnimation later writes: one node and three
                // curves per animated transform channel, and three curves per blend shape curve. A
                // channel counts only when some axis has more than one key.
                if (animationBinding.Value.LocalPositionCurveX?.length > 1 || animationBinding.Value.LocalPositionCurveY?.length > 1 ||
                    animationBinding.Value.LocalPositionCurveZ?.length > 1)
                {
                    animationCurveNodeCount += 1;
                    animationCurveCount += 3;
                }

                if (animationBinding.Value.LocalRotationCurveX?.length > 1 || animationBinding.Value.LocalRotationCurveY?.length > 1 ||
                    animationBinding.Value.LocalRotationCurveZ?.length > 1)
                {
                    animationCurveNodeCount += 1;
                    animationCurveCount += 3;
                }

                if (animationBinding.Value.LocalScaleCurveX?.length > 1 || animationBinding.Value.LocalScaleCurveY?.length > 1 ||
                    animationBinding.Value.LocalScaleCurveZ?.length > 1)
                {
                    animationCurveNodeCount += 1;
                    animationCurveCount += 3;
                }

                // The null-conditional makes a missing blend shape dictionary count as empty, so
                // the binding adds nothing for blend shapes.
                if (animationBinding.Value.BlendShapeCurves?.Count > 0)
                {
                    animationCurveNodeCount += animationBinding.Value.BlendShapeCurves.Count;
                    animationCurveCount += animationBinding.Value.BlendShapeCurves.Count * 3;
                }
            }
        }

        /// <summary>
        /// Starts a layer element that maps one value per polygon through an index array, and
        /// returns its array node, which is already declared with arrayLength times stride values.
        /// The caller must then append exactly that many values. For example, a mesh with 10
        /// polygons and stride 1 declares 10 ints.
        /// </summary>
        private static FBXNode ByPolygonIndexToDirect<T>(FBXNode geometry, string layerElementName, string arrayName, int layerElementIndex, int arrayLength, int stride, string name = null) where T : struct
        {
            var layerElement = geometry.Node(layerElementName);
            // The layer index becomes the element's first property; the Layer entries written at
            // the end of CreateMeshesRecursively refer to it through TypedIndex.
            layerElement.Property(layerElementIndex);
            layerElement.Node("Version").Property(101);
            layerElement.Node("Name").Property(name ?? "");
            layerElement.Node("MappingInformationType").Property("ByPolygon");
            layerElement.Node("ReferenceInformationType").Property("IndexToDirect");
            // ArrayProperty declares the element count before any value is added, which is why
            // every caller computes its exact length first.
            return layerElement.Node(arrayName).ArrayProperty<T>(arrayLength * stride).ArrayNode();
        }

        /// <summary>
        /// Starts a layer element with one value per polygon corner, stored directly in
        /// PolygonVertexIndex order. Callers pass TriangleCount, the same length PolygonVertexIndex
        /// is declared with, so with stride 3 a 12-corner mesh declares 36 doubles.
        /// </summary>
        private static FBXNode ByPolygonVertexDirectLayerElement<T>(FBXNode geometry, string layerElementName, string arrayName, int layerElementIndex, int arrayLength, int stride, string name = null) where T : struct
        {
            var layerElement = geometry.Node(layerElementName);
            layerElement.Property(layerElementIndex);
            layerElement.Node("Version").Property(101);
            layerElement.Node("Name").Property(name ?? "");
            layerElement.Node("MappingInformationType").Property("ByPolygonVertex");
            layerElement.Node("ReferenceInformationType").Property("Direct");
            return layerElement.Node(arrayName).ArrayProperty<T>(arrayLength * stride).ArrayNode();
        }

        /// <summary>
        /// Same as the direct per-corner element, but with indexed references. The returned array
        /// holds only the unique values, and the element node comes back through the out parameter
        /// so the caller can add the matching per-corner index array with CreateIndices.
        /// </summary>
        private static FBXNode ByPolygonVertexIndexDirectLayerElement<T>(FBXNode geometry, string layerElementName, string arrayName, int layerElementIndex, int arrayLength, int stride, out FBXNode layerElement, string name = null) where T : struct
        {
            layerElement = geometry.Node(layerElementName);
            layerElement.Property(layerElementIndex);
            layerElement.Node("Version").Property(101);
            layerElement.Node("Name").Property(name ?? "");
            layerElement.Node("MappingInformationType").Property("ByPolygonVertex");
            layerElement.Node("ReferenceInformationType").Property("IndexToDirect");
            return layerElement.Node(arrayName).ArrayProperty<T>(arrayLength * stride).ArrayNode();
        }

        /// <summary>
        /// Fills a color array in one of two ways. With count above zero it writes the first count
        /// entries of the list as-is, which is the unique-value table after a merge. With the
        /// default of 0 it writes one color per polygon corner, walking each geometry's triangle
        /// indices from last to first so the order matches PolygonVertexIndex.
        /// </summary>
        private static void CreateByPolygonColor(Objects.Model model, FBXNode array, IList<Color> list, int count = 0)
        {
            if (count > 0)
            {
                for (var c = 0; c < count; c++)
                {
                    var color = list[c];
                    // Four doubles per color (RGBA), matching the stride of 4 used when the array
                    // was declared.
                    array.Property((double) color.r).Property((double) color.g).Property((double) color.b).Property((double) color.a);
                }
            }
            else
            {
                foreach (var geometry in model.GeometryGroup.Geometries)
                {
                    // The reverse walk must stay in step with the corner loop in
                    // CreateMeshesRecursively; if it went forward, colors would land on the wrong
                    // corners.
                    for (var i = geometry.Triangles.Length - 1; i >= 0; i--)
                    {
                        var triangle = geometry.Triangles[i];
                        var color = list[triangle];
                        array.Property((double) color.r).Property((double) color.g).Property((double) color.b).Property((double) color.a);
                    }
                }
            }
        }

        /// <summary>
        /// Same two modes as CreateByPolygonColor, but with two doubles per UV. A positive count
        /// writes the merged unique UVs, and zero writes one UV per corner in reversed triangle
        /// order.
        /// </summary>
        private static void CreateByPolygonUV(Objects.Model model, FBXNode array, IList<Vector2> uvs, int count = 0)
        {
            if (count > 0)
            {
                for (var c = 0; c < count; c++)
                {
                    var uv = uvs[c];
                    array.Property((double) uv.x).Property((double) uv.y);
                }
            }
            else
            {
                foreach (var geometry in model.GeometryGroup.Geometries)
                {
                    for (var i = geometry.Triangles.Length - 1; i >= 0; i--)
                    {
                        var triangle = geometry.Triangles[i];
                        var uv = uvs[triangle];
                        array.Property((double) uv.x).Property((double) uv.y);
                    }
                }
            }
        }

        /// <summary>
        /// Writes three doubles per vector, either the first count entries or one per corner in
        /// reversed order. With applyHandiness the x component is negated, in the same way as
        /// vertex positions, so normals stay consistent with the mirrored geometry.
        /// </summary>
        private static void CreateByPolygonVector(Objects.Model model, FBXNode array, IList<Vector3> list, bool applyHandiness = false, int count = 0)
        {
            if (count > 0)
            {
                for (var c = 0; c < count; c++)
                {
                    var vector = list[c];
                    array.Property((double) (applyHandiness ? -vector.x : vector.x)).Property((double) vector.y).Property((double) vector.z);
                }
            }
            else
            {
                foreach (var geometry in model.GeometryGroup.Geometries)
                {
                    for (var i = geometry.Triangles.Length - 1; i >= 0; i--)
                    {
                        var triangle = geometry.Triangles[i];
                        var vector = list[triangle];
                        array.Property((double) (applyHandiness ? -vector.x : vector.x)).Property((double) vector.y).Property((double) vector.z);
                    }
                }
            }
        }

        /// <summary>
        /// Vector4 overload used for tangents. Only x, y and z are written and w is dropped, which
        /// is why tangent arrays are declared with stride 3.
        /// </summary>
        private static void CreateByPolygonVector(Objects.Model model, FBXNode array, IList<Vector4> list, bool applyHandiness = false, int count = 0)
        {
            if (count > 0)
            {
                for (var c = 0; c < count; c++)
                {
                    var vector = list[c];
                    array.Property((double) (applyHandiness ? -vector.x : vector.x)).Property((double) vector.y).Property((double) vector.z);
                }
            }
            else
            {
                foreach (var geometry in model.GeometryGroup.Geometries)
                {
                    for (var i = geometry.Triangles.Length - 1; i >= 0; i--)
                    {
                        var triangle = geometry.Triangles[i];
                        var vector = list[triangle];
                        array.Property((double) (applyHandiness ? -vector.x : vector.x)).Property((double) vector.y).Property((double) vector.z);
                    }
                }
            }
        }

        /// <summary>
        /// Adds one LayerElement entry to a Layer node, naming the element type and its index. The
        /// local variable's name suggests normals, but it is used for every element type.
        /// </summary>
        private static void CreateLayer(int layerIndex, FBXNode layer, string type)
        {
            var normalLayerElement = layer.Node("LayerElement");
            normalLayerElement.Node("Type").Property(type);
            normalLayerElement.Node("TypedIndex").Property(layerIndex);
        }

        /// <summary>
        /// UV channels use TypedIndex 0 to 3 to match the layer index given to their
        /// LayerElementUV.
        /// </summary>
        private static void CreateUVLayer(FBXNode layer, int layerIndex)
        {
            CreateLayer(layerIndex, layer, "LayerElementUV");
        }

        /// <summary>
        /// double.Epsilon is the smallest positive double, so the test holds only for +0 and -0.
        /// Any nonzero value passes through unchanged, and NaN fails the comparison and also passes
        /// through. For example, a scale of (1, 0, 1) is written as (1, double.Epsilon, 1).
        /// </summary>
        private static double FixZeroValues(double value)
        {
            if (Math.Abs(value) < double.Epsilon)
            {
                return double.Epsilon;
            }

            return value;
        }

        /// <summary>
        /// Builds a bone's bind-pose matrix. The bind position is scaled by ScaleFactor, position
        /// and rotation are converted to the other handedness, and an invalid rotation is replaced
        /// by identity with a warning. Scale is used as stored. For example, with ScaleFactor 100,
        /// a bind position of (0.01, 0, 0) becomes (1, 0, 0) before conversion.
        /// </summary>
        private static Matrix4x4 GetBindMatrix(Objects.Model model)
        {
            var position = model.BindPosition * (float) ScaleFactor;
            var rotation = model.BindRotation;
            var convertedPosition = RightHandToLeftHandConverter.ConvertVector(position);
            rotation = RightHandToLeftHandConverter.ConvertRotation(rotation);
            if (rotation.IsInvalid())
            {
                Debug.LogWarning($"Model [{model.Name}] rotation matrix is invalid.");
                rotation = Quaternion.identity;
            }

            var bindMatrix = Matrix4x4.TRS(convertedPosition, rotation, model.BindScale);
            return bindMatrix;
        }

        /// <summary>
        /// Global-space counterpart of GetBindMatrix, with the same scaling and handedness
        /// conversion. The converted rotation is not checked for validity here.
        /// </summary>
        private static Matrix4x4 GetMatrix(Objects.Model model)
        {
            var position = model.GlobalPosition * (float) ScaleFactor;
            var rotation = model.GlobalRotation;
            var scale = model.GlobalScale;
            var convertedPosition = RightHandToLeftHandConverter.ConvertVector(position);
            rotation = RightHandToLeftHandConverter.ConvertRotation(rotation);
            var matrix = Matrix4x4.TRS(convertedPosition, rotation, scale);
            return matrix;
        }

        /// <summary>
        /// Replaces control characters below 0x20, DEL and double quotes with underscores so names
        /// can be embedded in quoted strings. A copy is made only when the first such character is
        /// found; otherwise the same string is returned. Null and empty names come back unchanged.
        /// For example, a name containing a quote followed by a tab becomes two underscores at
        /// those positions.
        /// </summary>
        private static string SanitizeName(string name)
        {
            if (string.IsNullOrEmpty(name))
            {
                return name;
            }

            char[] chars = null;
            for (int i = 0; i < name.Length; i++)
            {
                char c = name[i];
                if (c < 0x20 || c == 0x7F || c == '"')
                {
                    if (chars == null)
                    {
                        chars = name.ToCharArray();
                    }
                    chars[i] = '_';
                }
            }
            if (chars == null)
            {
                return name;
            }
            return new string(chars);
        }

        /// <summary>
        /// The multiplication is done in float and the cast truncates toward zero, so a negative
        /// time yields negative ticks.
        /// </summary>
        private static long ToFBXTime(float time)
        {
            // 46186158000 ticks make one second in this file's time unit. For example, 0.5 s
            // becomes 23093079000. Float precision limits exactness for long times.
            return (long)(time * 46186158000f);
        }

        /// <summary>
        /// A scene animation takes priority and is the only one counted. Otherwise every mapped
        /// animation is summed. With neither, both totals stay 0 and currentAnimation stays null,
        /// which later disables the Takes section and lets the root be omitted.
        /// </summary>
        private void CountAnimationObjects(AssetWriterContext assetWriterContext, out int animationCurveCount, out int animationCurveNodeCount, out Objects.Animation currentAnimation)
        {
            animationCurveCount = 0;
            animationCurveNodeCount = 0;
            currentAnimation = null;
            if (assetWriterContext.SceneAnimation != null)
            {
                erp(assetWriterContext.SceneAnimation, ref animationCurveNodeCount, ref animationCurveCount);
                currentAnimation = assetWriterContext.SceneAnimation;
                return;
            }
            if(assetWriterContext.AnimationMapping != null && assetWriterContext.AnimationMapping.Count > 0)
            {
                foreach (var animationKVP in assetWriterContext.AnimationMapping)
                {
                    erp(animationKVP.Value, ref animationCurveNodeCount, ref animationCurveCount);
                    // With several animations, the last one enumerated becomes the current take.
                    currentAnimation = animationKVP.Value;
                }
            }
        }

        /// <summary>
        /// Walks the whole model tree, root included, through a local function that increments the
        /// captured counters. A model carrying both a light and a camera is counted once in each
        /// total. RootModel must not be null.
        /// </summary>
        private void CountCamerasAndLights(AssetWriterContext assetWriterContext, out int lightCount, out int cameraCount)
        {
            int currentLightCount = 0;
            int currentCameraCount = 0;
            CountModelCameraAndLight(assetWriterContext.RootModel);
            lightCount = currentLightCount;
            cameraCount = currentCameraCount;
            void CountModelCameraAndLight(Objects.Model model)
            {
                if (model.Light != null)
                {
                    currentLightCount++;
                }

                if (model.Camera != null)
                {
                    currentCameraCount++;
                }

                if (model.Children?.Count > 0)
                {
                    foreach (var triLibModel in model.Children)
                    {
                        CountModelCameraAndLight(triLibModel);
                    }
                }
            }
        }

        /// <summary>
        /// Recursive count of models that are not the root, have no geometry group and are not
        /// bones. For example, a root with one mesh child and one empty group child returns 1.
        /// </summary>
        private int CountNullObjects(AssetWriterContext assetWriterContext, Objects.Model model)
        {
            var count = 0;
            if (model != assetWriterContext.RootModel && model.GeometryGroup == null && !model.IsBone)
            {
                count += 1;
            }

            if (model.Children != null)
            {
                foreach (var childModel in model.Children)
                {
                    count += CountNullObjects(assetWriterContext, childModel);
                }
            }

            return count;
        }

        /// <summary>
        /// Writes one animation layer and one stack per animation: only the scene animation when
        /// one is set, otherwise every mapped animation. The local function captures objects and
        /// assetWriterContext.
        /// </summary>
        private void CreateAnimations(AssetWriterContext assetWriterContext, FBXNode objects)
        {
            if (assetWriterContext.SceneAnimation != null)
            {
                CreateAnimation(assetWriterContext.SceneAnimation);
                return;
            }
            if(assetWriterContext.AnimationMapping != null && assetWriterContext.AnimationMapping.Count > 0)
            {
                foreach (var animationKVP in assetWriterContext.AnimationMapping)
                {
                    CreateAnimation(animationKVP.Value);
                }
            }

            void CreateAnimation(Objects.Animation animation)
            {
                // The layer ID is drawn before the stack ID. The layer-to-stack link is only
                // recorded here and is written later by CreateConnections.
                var animationLayerID = GetNextUniqueID();
                objects.Node("AnimationLayer")
                    .Property(animationLayerID)
                        .Property("AnimLayer::BaseLayer")
                        .Property("")
                    .Empty();
                var animationStackID = GetNextUniqueID();
                _animationLayerToAnimStacks.Add(animationLayerID, animationStackID);
                // The stack name is the sanitized animation name with the AnimStack:: prefix.
                // LocalStop and ReferenceStop both hold the length in FBX ticks, so a 2-second
                // clip stops at 92372316000.
                var animationStackProperties =  objects.Node("AnimationStack").Property(animationStackID).Property("AnimStack::" + SanitizeName(animation.Name)).Property("").Node("Properties70");
                animationStackProperties.Node("P").Property("LocalStop").Property("KTime").Property("Time").Property("").Property(ToFBXTime(animation.Length));
                animationStackProperties.Node("P").Property("ReferenceStop").Property("KTime").Property("Time").Property("").Property(ToFBXTime(animation.Length));
                // The three transform tests repeat the ones in erp; if they diverged, the declared
                // curve and node counts would no longer match the written objects.
                foreach (var animationBinding in animation.AnimationBindings)
                {
                    if (animationBinding.Value.LocalPositionCurveX?.length > 1 || animationBinding.Value.LocalPositionCurveY?.length > 1 || animationBinding.Value.LocalPositionCurveZ?.length > 1)
                    {
                        // CreateTransformCurveNode looks up the bound model in _uniqueIDs, so
                        // every animated model must already have a Model ID. An animated scene
                        // never omits the root (see DecideOmitRoot), so a binding on the root
                        // still finds an ID.
                        var curveNodeID = CreateTransformCurveNode(assetWriterContext, animationBinding.Key, animationLayerID, objects, "Lcl Translation");
                        // CreateCurve writes nothing for a null or key-less axis curve. The node
                        // is still created with all three d|X, d|Y and d|Z channels, so an axis
                        // without keys keeps the node's default.
                        CreateCurve(assetWriterContext, curveNodeID,objects, animationBinding.Value.LocalPositionCurveX, "d|X");
                        CreateCurve(assetWriterContext, curveNodeID,objects, animationBinding.Value.LocalPositionCurveY, "d|Y");
                        CreateCurve(assetWriterContext, curveNodeID,objects, animationBinding.Value.LocalPositionCurveZ, "d|Z");
                    }
                    if (animationBinding.Value.LocalRotationCurveX?.length > 1 || animationBinding.Value.LocalRotationCurveY?.length > 1 || animationBinding.Value.LocalRotationCurveZ?.length > 1)
                    {
                        var curveNodeID = CreateTransformCurveNode(assetWriterContext, animationBinding.Key, animationLayerID, objects, "Lcl Rotation");
                        CreateCurve(assetWriterContext, curveNodeID, objects,animationBinding.Value.LocalRotationCurveX, "d|X");
                        CreateCurve(assetWriterContext, curveNodeID,objects, animationBinding.Value.LocalRotationCurveY, "d|Y");
                        CreateCurve(assetWriterContext, curveNodeID,objects, animationBinding.Value.LocalRotationCurveZ, "d|Z");
                    }
                    if (animationBinding.Value.LocalScaleCurveX?.length > 1 || animationBinding.Value.LocalScaleCurveY?.length > 1 || animationBinding.Value.LocalScaleCurveZ?.length > 1)
                    {
                        var curveNodeID = CreateTransformCurveNode(assetWriterContext, animationBinding.Key, animationLayerID, objects, "Lcl Scaling");
                        CreateCurve(assetWriterContext, curveNodeID, objects,animationBinding.Value.LocalScaleCurveX, "d|X");
                        CreateCurve(assetWriterContext, curveNodeID,objects, animationBinding.Value.LocalScaleCurveY, "d|Y");
                        CreateCurve(assetWriterContext, curveNodeID,objects, animationBinding.Value.LocalScaleCurveZ, "d|Z");
                    }
                    if (animationBinding.Value.BlendShapeCurves?.Count > 0)
                    {
                        foreach (var blendShapeCurveKVP in animationBinding.Value.BlendShapeCurves)
                        {
                            // The curve node attaches to the blend shape channel through the
                            // DeformPercent property, and its single curve is named
                            // d|DeformPercent to match the channel on the node.
                            var curveNodeID = CreateBlendShapeCurveNode(assetWriterContext, blendShapeCurveKVP.Key, animationLayerID, objects, "DeformPercent");
                            CreateCurve(assetWriterContext, curveNodeID,objects, blendShapeCurveKVP.Value, "d|DeformPercent");
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Writes NodeAttribute objects for every model except the root. Lights and cameras each
        /// get their own attribute, and a model with both gets two. Models with none of light,
        /// camera or geometry get a Null or skeleton attribute, and meshes get none. Each attribute
        /// ID maps back to its model in _nodeAttributes, and CreateConnections later links it to
        /// the model's ID.
        /// </summary>
        private void CreateAttributesRecursively(AssetWriterContext assetWriterContext, Objects.Model parent, FBXNode objects)
        {
            if (parent != assetWriterContext.RootModel)
            {
                if (parent.Light != null)
                {
                    var id = GetNextUniqueID();
                    var node = objects.Node("NodeAttribute").Property(id)
                        .Property("NodeAttribute::" + SanitizeName(parent.Name))
                        .Property("Light");
                    var properties = node.Node("Properties70");
                    // Only the RGB channels of the light color are written; alpha is dropped.
                    properties.Node("P").Property("Color").Property("Color").Property("").Property("A").Property((double)parent.Light.Color.r).Property((double)parent.Light.Color.g).Property((double)parent.Light.Color.b);
                    // Intensity is multiplied by ScaleFactor, so with the default of 100 an
                    // intensity of 1.5 becomes 150.
                    properties.Node("P").Property("Intensity").Property("Number").Property("").Property("A").Property(parent.Light.Intensity * ScaleFactor);
                    properties.Node("P").Property("FarAttenuationStart").Property("Number").Property("").Property("A").Property(0.01f);
                    // The light range is scaled like distances, so a range of 10 with ScaleFactor
                    // 100 is written as an attenuation end of 1000.
                    properties.Node("P").Property("FarAttenuationEnd").Property("Number").Property("").Property("A").Property(parent.Light.Range * ScaleFactor);
                    // Any shadow mode other than None (hard or soft) is written as 1.
                    properties.Node("P").Property("CastShadows").Property("bool").Property("").Property("").Property(parent.Light.CastShadows != LightShadows.None ? 1 : 0);
                    // The values 2, 1 and 0 written for spot, directional and all other light
                    // types are the same as the eSPOT, eDIRECTIONAL and ePOINT constants at the
                    // end of the class. Any light type not tested here falls to 0.
                    if (parent.Light.Type == LightType.Spot)
                    {
                        properties.Node("P").Property("LightType").Property("enum").Property("").Property("").Property(2);
                        properties.Node("P").Property("InnerAngle").Property("Number").Property("").Property("A").Property((double)parent.Light.InnerAngle);
                        properties.Node("P").Property("OuterAngle").Property("Number").Property("").Property("A").Property((double)parent.Light.OuterAngle);
                    }
                    else if (parent.Light.Type == LightType.Directional)
                    {
                        properties.Node("P").Property("LightType").Property("enum").Property("").Property("").Property(1);
                    }
                    else
                    {
                        properties.Node("P").Property("LightType").Property("enum").Property("").Property("").Property(0);
                    }
                    node.Node("TypeFlags").Property("Light");
                    node.Node("GeometryVersion").Property(124);
                    _nodeAttributes.Add(id, parent);
                }
                if (parent.Camera != null)
                {
                    var id = GetNextUniqueID();
                    var node = objects.Node("NodeAttribute").Property(id)
                        .Property("NodeAttribute::" + SanitizeName(parent.Name))
                        .Property("Camera");
                    // Position, Up, LookAt and the other camera values are appended as extra
                    // properties of the NodeAttribute node itself, after its ID, name and class.
                    node.Property("Position").Property(0f).Property(0f).Property(0f);
                    // Up and forward come from the model's local rotation without any handedness
                    // conversion. The interest position is the local position plus one unit
                    // forward, unscaled. For example, identity rotation at (0, 0, 5) gives up (0,
                    // 1, 0) and interest (0, 0, 6).
                    var up = parent.LocalRotation * Vector3.up;
                    var forward = parent.LocalRotation * Vector3.forward;
                    var interestPosition = parent.LocalPosition + forward;
                    node.Property("Up").Property(up.x).Property(up.y).Property(up.z);
                    node.Property("LookAt").Property(0f).Property(0f).Property(0f);
                    node.Property("ShowInfoOnMoving").Property(1);
                    node.Property("ShowAudio").Property(0);
                    node.Property("AudioColor").Property(0d).Property(1d).Property(0d);
                    node.Property("CameraOrthoZoom").Property(1d);
                    var properties = node.Node("Properties70");
                    properties.Node("P").Property("InterestPosition").Property("Vector").Property("").Property("A").Property(interestPosition.x)
                        .Property(interestPosition.y).Property(interestPosition.z);
                    properties.Node("P").Property("BackgroundColor").Property("Color").Property("").Property("A").Property((double)parent.Camera.BackgroundColor.r).Property((double)parent.Camera.BackgroundColor.g).Property((double)parent.Camera.BackgroundColor.b);
                    // AspectWidth and AspectHeight take the camera's pixel rectangle size, not its
                    // aspect ratio.
                    properties.Node("P").Property("AspectWidth").Property("double").Property("Number").Property("").Property(parent.Camera.PixelRect.width);
                    properties.Node("P").Property("AspectHeight").Property("double").Property("Number").Property("").Property(parent.Camera.PixelRect.height);
                    // Film height is fixed and film width follows the aspect ratio. For example,
                    // an aspect of 1.7778 gives a film width of about 1.088 for a height of 0.612.
                    var filmHeight = 0.612f;
                    var filmWidth = parent.Camera.AspectRatio * filmHeight;
                    properties.Node("P").Property("FilmWidth").Property("Number").Property("").Property("A").Property(filmWidth);
                    properties.Node("P").Property("FilmHeight").Property("Number").Property("").Property("A").Property(filmHeight);
                    properties.Node("P").Property("FilmAspectRatio").Property("double").Property("Number").Property("").Property(parent.Camera.AspectRatio);
                    // ApertureMode 2 and GateFit 0 equal the eVertical and eFitNone constants
                    // declared at the end of the class.
                    properties.Node("P").Property("ApertureMode").Property("enum").Property("").Property("").Property(2);
                    properties.Node("P").Property("GateFit").Property("enum").Property("").Property("").Property(0);
                    properties.Node("P").Property("FieldOfView").Property("FieldOfView").Property("").Property("A").Property(parent.Camera.FieldOfView);
                    // Focal length and the near and far planes are scaled by ScaleFactor, but the
                    // field of view is an angle and is written unchanged.
                    properties.Node("P").Property("FocalLength").Property("Number").Property("").Property("A").Property(parent.Camera.FocalLength * ScaleFactor);
                    properties.Node("P").Property("NearPlane").Property("double").Property("Number").Property("").Property(parent.Camera.NearPlane * ScaleFactor);
                    properties.Node("P").Property("FarPlane").Property("double").Property("Number").Property("").Property(parent.Camera.FarPlane * ScaleFactor);
                    node.Node("TypeFlags").Property("Camera");
                    node.Node("GeometryVersion").Property(124);
                    _nodeAttributes.Add(id, parent);
                }
                    
                // The attribute class is Root for the root bone, LimbNode for other bones and Null
                // for plain grouping nodes. Only bones get a Size property.
                if (parent.Light == null && parent.Camera == null && parent.GeometryGroup == null)
                {
                    var id = GetNextUniqueID();
                    var node = objects.Node("NodeAttribute").Property(id)
                        .Property("NodeAttribute::" + SanitizeName(parent.Name))
                        .Property(parent.IsBone ? parent.IsRootBone ? "Root" : "LimbNode" : "Null");
                    if (parent.IsBone)
                    {
                        var properties = node.Node("Properties70");
                        properties.Node("P").Property("Size").Property("double").Property("Number").Property("").Property(20d);
                    }
                    node.Node("TypeFlags").Property(parent.IsBone ? "Skeleton" : "Null");
                    _nodeAttributes.Add(id, parent);
                }
            }
            // The recursion continues through the root's children even though the root itself
            // never gets an attribute.
            if (parent.Children != null)
            {
                foreach (var child in parent.Children)
                {
                    CreateAttributesRecursively(assetWriterContext, child, objects);
                }
            }
        }

        /// <summary>
        /// Creates an animation curve node for one blend shape and records two links: node to
        /// layer, and node to the blend shape channel's DeformPercent. _uniqueIDs[blendShape]
        /// throws if CreateDeformersRecursively has not yet registered the channel. propertyName is
        /// used only for the connection; the P name and its default of 100 are fixed.
        /// </summary>
        private long CreateBlendShapeCurveNode(AssetWriterContext assetWriterContext, Objects.BlendShape blendShape, long layerID, FBXNode objects, string propertyName)
        {
            var curveNodeID = GetNextUniqueID();
            _animationCurveNodesToAnimLayers.Add(curveNodeID, layerID);
            _animationCurveNodesToSubDeformers.Add(curveNodeID, new PropertyConnection(_uniqueIDs[blendShape], propertyName));
            objects.Node("AnimationCurveNode").Property(curveNodeID).Property("AnimCurveNode::").Property("").
                Node("Properties70").
                    Node("P")
                .Property("d|DeformPercent")
                .Property("Number")
                .Property("")
                .Property("A")
                .Property(100d);
            return curveNodeID;
        }

        /// <summary>
        /// Emits every C entry, each preceded by a readable comment. OO entries link a child object
        /// to a parent object, and OP entries link an object to a named property of another. Every
        /// ID comes from dictionaries that CreateObjects filled, so this must run after it. The
        /// model hierarchy is written first and write-back links last.
        /// </summary>
        private void CreateConnections(AssetWriterContext assetWriterContext, FBXNode document)
        {
            var connections = document.Node("Connections");
            // An omitted root has no Model ID, so it gets no link to the scene root; its children
            // are linked to node 0 through ConnectionParent instead.
            if (!_omitRoot)
            {
                CreateNodeToNodeConnection(connections, assetWriterContext.RootModel, null);
            }
            CreateNodeToNodeConnectionRecursively(connections, assetWriterContext.RootModel);
            foreach (var nodeAttribute in _nodeAttributes)
            {
                // The attribute is linked to the Model of the same scene object, which
                // CreateModelsRecursively registered.
                var modelID = _uniqueIDs[nodeAttribute.Value];
                connections.Comment(("NodeAttribute::" + SanitizeName(nodeAttribute.Value.Name) + ", Model::" + SanitizeName(nodeAttribute.Value.Name)));
                connections.Node("C").Property("OO").Property(nodeAttribute.Key).Property(modelID);
            }
            foreach (var shapeDeformer in _shapeDeformers)
            {
                connections.Comment(("Geometry::, SubDeformer::"));
                // Each Shape geometry is linked to its blend shape channel.
                connections.Node("C").Property("OO").Property(shapeDeformer.Key).Property(shapeDeformer.Value);
            }
            foreach (var deformerGeometry in _deformerGeometries)
            {
                var geometryID = _uniqueIDs[deformerGeometry.Value];
                connections.Comment("Deformer::, Geometry::" + SanitizeName(deformerGeometry.Value.Name));
                // The geometry group's ID is looked up only now; it was registered at the end of
                // CreateMeshesRecursively.
                connections.Node("C").Property("OO").Property(deformerGeometry.Key).Property(geometryID);
            }
            foreach (var subDeformerDeformer in _subDeformersDeformers)
            {
                connections.Comment(("SubDeformer::, Deformer::"));
                // Both skin clusters and blend shape channels are linked to their parent deformer
                // through this one dictionary.
                connections.Node("C").Property("OO").Property(subDeformerDeformer.Key).Property(subDeformerDeformer.Value);
            }
            foreach (var subDeformer in _subDeformers)
            {
                var boneID = _uniqueIDs[subDeformer.Value];
                connections.Comment("Model::" + SanitizeName(subDeformer.Value.Name) + ", SubDeformer::");
                // Here the bone Model is the source and the cluster the destination, the reverse
                // of the other deformer entries.
                connections.Node("C").Property("OO").Property(boneID).Property(subDeformer.Key);
            }
            foreach (var kvp in _animationLayerToAnimStacks)
            {
                connections.Comment("AnimLayer::, AnimStack::");
                connections.Node("C").Property("OO").Property(kvp.Key).Property(kvp.Value);
            }
            foreach (var kvp in _animationCurveNodesToAnimLayers)
            {
                connections.Comment("AnimCurveNode::, AnimLayer::");
                connections.Node("C").Property("OO").Property(kvp.Key).Property(kvp.Value);
            }
            foreach (var kvp in _animationCurveNodesToModels)
            {
                connections.Comment("AnimCurveNode::, Model::");
                // OP connections carry the property name as a fourth property. Here it is Lcl
                // Translation, Lcl Rotation or Lcl Scaling on the model.
                connections.Node("C").Property("OP").Property(kvp.Key).Property(kvp.Value.ID).Property(kvp.Value.Property);
            }
            foreach (var kvp in _animationCurveNodesToSubDeformers)
            {
                connections.Comment("AnimCurveNode::, SubDeformer::");
                connections.Node("C").Property("OP").Property(kvp.Key).Property(kvp.Value.ID).Property(kvp.Value.Property);
            }
            foreach (var kvp in _animationCurveToNodes)
            {
                connections.Comment("AnimCurve::, AnimCurveNode::");
                // The curve's property is its channel name on the curve node, such as d|X or
                // d|DeformPercent.
                connections.Node("C").Property("OP").Property(kvp.Key).Property(kvp.Value.ID).Property(kvp.Value.Property);
            }
            // Every texture a material references must also be in TextureMapping, because only
            // those textures receive IDs and videos in CreateTextures; otherwise the dictionary
            // lookups below throw. The texture is linked to the material property chosen by
            // GetPropertyName, and its video to the texture.
            if (assetWriterContext.MaterialMapping != null && assetWriterContext.MaterialMapping.Count > 0)
            {
                foreach (var materialKVP in assetWriterContext.MaterialMapping)
                {
                    var materialID = _uniqueIDs[materialKVP.Value];
                    if (materialKVP.Value.Textures != null)
                    {
                        foreach (var textureKVP in materialKVP.Value.Textures)
                        {
                            var textureID = _uniqueIDs[textureKVP.Value];
                            connections.Comment("Texture::" + SanitizeName(textureKVP.Value.Name) + ", Material::" + SanitizeName(materialKVP.Value.Name));
                            connections.Node("C").Property("OP").Property(textureID).Property(materialID).Property(GetPropertyName(textureKVP));
                            var videoID = _videos[textureKVP.Value];
                            connections.Comment("Video::" + SanitizeName(textureKVP.Value.Name) + ", Texture::" + SanitizeName(textureKVP.Value.Name));
                            connections.Node("C").Property("OO").Property(videoID).Property(textureID);
                        }
                    }
                }
            }
            // Write-back links come after every regular link. This call also clears the plan, so
            // it has to be the last use of the plan in an export.
            WriteBackConnections(connections);
        }

        /// <summary>
        /// Writes one animation curve under a curve node. A null curve or one without keys writes
        /// nothing and registers no link. Key times are converted to FBX ticks; for example, keys
        /// at 0, 0.5 and 1 seconds become 0, 23093079000 and 46186158000. Values are written as
        /// floats. A single attribute entry is then written whose reference count is the key count,
        /// so it applies to every key.
        /// </summary>
        private void CreateCurve(AssetWriterContext assetWriterContext, long curveNodeID, FBXNode objects, AnimationCurve triLibCurve, string curveName)
        {
            if (triLibCurve != null && triLibCurve.length > 0)
            {
                var curveID = GetNextUniqueID();
                _animationCurveToNodes.Add(curveID, new PropertyConnection(curveNodeID, curveName));
                var properties = objects.Node("AnimationCurve").Property(curveID).Property("AnimCurve::").Property("");
                properties.Node("Default").Property(0d);
                properties.Node("KeyVer").Property(4008);
                // In Unity, AnimationCurve.keys builds a new array on each access, so it is read
                // once instead of once per key.
                var triLibKeyFrames = triLibCurve.keys;
                var keyTimeArray = properties.Node("KeyTime").ArrayProperty<long>(triLibCurve.length).ArrayNode();
                for (var j = 0; j < triLibCurve.length; j++)
                {
                    var keyframe = triLibKeyFrames[j];
                    keyTimeArray.Property(ToFBXTime(keyframe.time));
                }
                // The key value array has the same length as the key time array, so the two arrays
                // pair up entry by entry.
                var keyValueArray = properties.Node("KeyValueFloat").ArrayProperty<float>(triLibCurve.length).ArrayNode();
                for (var j = 0; j < triLibCurve.length; j++)
                {
                    var keyframe = triLibKeyFrames[j];
                    keyValueArray.Property((float)keyframe.value);
                }
                properties.Node("KeyAttrFlags").ArrayProperty<int>(1).ArrayNode().Property(0x000904);
                var keyAttrDataFloat = properties.Node("KeyAttrDataFloat").ArrayProperty<float>(4).ArrayNode();
                keyAttrDataFloat.Property(0f);
                keyAttrDataFloat.Property(0f);
                keyAttrDataFloat.IEE754Property(0.3333f);
                keyAttrDataFloat.Property(0f);
                // The reference count equals the key count, so the one flags and data entry above
                // covers all keys.
                properties.Node("KeyAttrRefCount").ArrayProperty<int>(1).ArrayNode().Property(triLibCurve.length);
            }
        }

        /// <summary>
        /// modelCount already excludes an omitted root. The leading 1 in the total is the
        /// GlobalSettings object, which matches the GlobalSettings ObjectType with Count 1 that
        /// CreateTemplates writes first.
        /// </summary>
        private void CreateDefinitions(FBXNode document, int modelCount, int geometryCount, int skeletonCount, int boneCount, int materialCount, int textureCount, int blendShapeCount, int blendShapeKeyCount, int animationCount, int animationCurveCount, int animationCurveNodeCount, int nullObjectCount, int cameraCount, int lightCount)
        {
            var definitions = document.Node("Definitions");
            definitions.Node("Version").Property(100);
            // The declared total object count has to match the objects that are actually written.
            // Bone and skeleton counts appear twice because each covers both a node or pose object
            // and a deformer object. Textures count twice because each texture also writes a
            // Video.
            definitions.Node("Count").Property(1 +  modelCount + geometryCount + blendShapeKeyCount + boneCount + skeletonCount + boneCount + skeletonCount + materialCount + textureCount * 2 + WriteBackTextureCount + WriteBackVideoCount + blendShapeCount + blendShapeKeyCount + animationCount + animationCurveCount + animationCurveNodeCount + cameraCount + lightCount);
            // CreateTemplates takes blendShapeKeyCount before blendShapeCount, the reverse of this
            // method's own parameter order, and the call passes them in that order.
            CreateTemplates(definitions, modelCount, geometryCount, skeletonCount, boneCount, materialCount, textureCount, blendShapeKeyCount, blendShapeCount, animationCount, animationCurveCount, animationCurveNodeCount, nullObjectCount, cameraCount, lightCount);
        }

        /// <summary>
        /// Writes deformers for one model and then recurses into its children. A skin deformer is
        /// written only when the model has bones and its geometry has bone weights, with one
        /// cluster per bone. A blend shape deformer is written whenever the geometry has blend
        /// shapes, with one channel per shape and one Shape geometry per key. A model can get both.
        /// </summary>
        private void CreateDeformersRecursively(Objects.Model parent, FBXNode objects)
        {
            if (parent.Bones?.Count > 0 && parent.GeometryGroup?.BoneWeights?.Length > 0)
            {
                var deformerID = GetNextUniqueID();
                var deformerNode = objects.Node("Deformer").Property(deformerID).Property("Deformer::" + SanitizeName(parent.Name)).Property("Skin");
                deformerNode.Node("Version").Property(101);
                deformerNode.Node("Link_DeformAcuracy").Property(50d);
                deformerNode.Node("SkinningType").Property("Linear");
                // The bone index is the bone's position in parent.Bones, which is also the index
                // the geometry group's per-bone index and weight queries expect.
                for (var boneIndex = 0; boneIndex < parent.Bones.Count; boneIndex++)
                {
                    var bone = parent.Bones[boneIndex];
                    var subDeformerID = GetNextUniqueID();
                    var subDeformerNode = objects.Node("Deformer").Property(subDeformerID).Property("SubDeformer::" + SanitizeName(bone.Name)).Property("Cluster");
                    subDeformerNode.Node("Version").Property(100);
                    subDeformerNode.Node("UserData").Property("").Property("");
                    var geometryGroup = parent.GeometryGroup;
                    var boneVertexIndices = geometryGroup.GetBoneVertexIndices(boneIndex);
                    // The array is declared with the count method's result and then filled from
                    // the enumerable, so both must report the same number of entries for that
                    // bone. A bone with no weighted vertices still gets a cluster with empty
                    // arrays.
                    var indexes = subDeformerNode.Node("Indexes").ArrayProperty<int>(geometryGroup.GetBoneVertexIndicesCount(boneIndex)).ArrayNode();
                    foreach (var boneVertexIndex in boneVertexIndices)
                    {
                        indexes.Property(boneVertexIndex);
                    }
                    var boneWeights = geometryGroup.GetBoneWeights(boneIndex);
                    var weights = subDeformerNode.Node("Weights").ArrayProperty<double>(geometryGroup.GetBoneWeightsCount(boneIndex)).ArrayNode();
                    foreach (float bw in boneWeights)
                    {
                        weights.Property((double)bw);
                    }
                    // Both matrices are written as 16 doubles through MatrixProperty. The cluster
                    // Transform uses the mesh's current global matrix, not a bind matrix of its
                    // own.
                    var bindMatrix = GetBindMatrix(bone);
                    var matrix = GetMatrix(parent);
                    // Cluster Transform is the inverse bind matrix of the bone times the mesh's
                    // global matrix. TransformLink is the bone's bind matrix.
                    var transformMatrix = bindMatrix.inverse * matrix;
                    subDeformerNode.Node("Transform").ArrayProperty<double>(16).ArrayNode().MatrixProperty(transformMatrix);
                    subDeformerNode.Node("TransformLink").ArrayProperty<double>(16).ArrayNode().MatrixProperty(bindMatrix);
                    // The cluster is linked to its bone model and to its skin deformer;
                    // CreateConnections writes both links.
                    _subDeformers.Add(subDeformerID, bone);
                    _subDeformersDeformers.Add(subDeformerID, deformerID);
                }
                _deformers.Add(parent, deformerID);
                // The skin deformer is linked to the geometry group itself, and the geometry ID is
                // resolved at connection time.
                _deformerGeometries.Add(deformerID, parent.GeometryGroup);
            }

            if (parent.GeometryGroup?.BlendShapes?.Length > 0)
            {
                var deformerID = GetNextUniqueID();
                // The blend shape deformer is named after the geometry group, while each channel
                // is named after its blend shape.
                objects.Node("Deformer").Property(deformerID).Property("Deformer::" + SanitizeName(parent.GeometryGroup.Name)).Property("BlendShape").Node("Version").Property(100);
                foreach (var triLibBlendShape in parent.GeometryGroup.BlendShapes)
                {
                    var subDeformerID = GetNextUniqueID();
                    var subDeformerNode = objects.Node("Deformer").Property(subDeformerID).Property("SubDeformer::" + SanitizeName(triLibBlendShape.Name)).Property("BlendShapeChannel");
                    subDeformerNode.Node("Version").Property(100);
                    // Channels start at a DeformPercent of 0, both as a property and as a node;
                    // animation curve nodes default the same property to 100.
                    subDeformerNode.Node("Properties70").Node("P").Property("DeformPercent").Property("Number").Property("").Property("A").Property(0d);
                    subDeformerNode.Node("DeformPercent").Property(0d);
                    // Each key's weight is written into this one array node, in key order.
                    var fullWeights = subDeformerNode.Node("FullWeights").ArrayProperty<double>(triLibBlendShape.Keys.Length);
                    foreach (var triLibBlendShapeKey in triLibBlendShape.Keys)
                    {
                        fullWeights.ArrayNode().Property((double)triLibBlendShapeKey.Weight);
                    }
                    // The blend shape object is registered with the channel's ID so that
                    // CreateBlendShapeCurveNode can find the channel when animations are written.
                    _uniqueIDs.Add(triLibBlendShape, subDeformerID);
                    _subDeformersDeformers.Add(subDeformerID, deformerID);
                    for (var patchIndex = 0; patchIndex < triLibBlendShape.Keys.Length; patchIndex++)
                    {
                        var triLibBlendShapeKey = triLibBlendShape.Keys[patchIndex];
                        var geometryID = GetNextUniqueID();
                        // Shape geometries are named by the blend shape name plus a 1-based key
                        // number. For example, a shape named Smile with two keys yields Smile1 and
                        // Smile2.
                        var geometryNode = objects.Node("Geometry").Property(geometryID).Property($"Geometry::{SanitizeName(triLibBlendShape.Name)}{patchIndex + 1}").Property("Shape");
                        geometryNode.Node("Version").Property(100);
                        // A key without deltas still gets a Shape geometry holding only its
                        // Version, and it is still linked to the channel.
                        if (triLibBlendShapeKey.DeltaVertices?.Length > 0)
                        {
                            // OverrideCount is set by the vertex merge, so after merging the shape
                            // writes one delta per merged control point. The Indexes array then
                            // lists every control point from 0 to vertexCount minus 1, so the
                            // shape is stored densely.
                            var vertexCount = triLibBlendShapeKey.OverrideCount > 0 ? triLibBlendShapeKey.OverrideCount : triLibBlendShapeKey.DeltaVertices.Length;
                            var orderedArray = geometryNode.Node("Indexes").ArrayProperty<int>(vertexCount).ArrayNode();
                            for (var i = 0; i < vertexCount; i++)
                            {
                                orderedArray.Property(i);
                            }
                            var vertices = geometryNode.Node("Vertices").ArrayProperty<double>(vertexCount * 3).ArrayNode();
                            for (var i = 0; i < vertexCount; i++)
                            {
                                var vertex = triLibBlendShapeKey.DeltaVertices[i];
                                // X is negated to flip handedness, in the same way as the mesh
                                // vertices.
                                vertices.Property(-vertex.x * ScaleFactor).Property(vertex.y * ScaleFactor).Property(vertex.z * ScaleFactor);
                            }
                            if (triLibBlendShapeKey.DeltaNormals?.Length > 0)
                            {
                                var normals = geometryNode.Node("Normals").ArrayProperty<double>(vertexCount * 3).ArrayNode();
                                for (var i = 0; i < vertexCount; i++)
                                {
                                    var normal = triLibBlendShapeKey.DeltaNormals[i];
                                    // Normal deltas get their x negated for handedness but are not
                                    // scaled, because they are directions.
                                    normals.Property(-(double)normal.x).Property((double)normal.y).Property((double)normal.z);
                                }
                            }
                        }
                        _shapeDeformers.Add(geometryID, subDeformerID);
                    }
                }
                // The blend shape deformer is linked to the same geometry group as any skin
                // deformer on this model.
                _deformerGeometries.Add(deformerID, parent.GeometryGroup);
            }
            if (parent.Children != null)
            {
                foreach (var child in parent.Children)
                {
                    CreateDeformersRecursively(child, objects);
                }
            }
        }

        /// <summary>
        /// Writes the single scene Document. Its ID comes from the shared counter but is not stored
        /// anywhere. The active stack name is the same sanitized name the AnimationStack gets,
        /// without the AnimStack:: prefix, or empty when there is no animation.
        /// </summary>
        private void CreateDocuments(FBXNode document, Objects.Animation currentAnimation)
        {
            var documents = document.Node("Documents");
            documents.Node("Count").Property(1);
            var documentNode = documents.Node("Document");
            documentNode.Property(GetNextUniqueID()).Property("").Property("Scene");
            var properties = documentNode.Node("Properties70");
            properties.Node("P").Property("SourceObject").Property("object").Property("").Property("");
            properties.Node("P").Property("ActiveAnimStackName").Property("KString").Property("").Property("").Property(currentAnimation == null ? "" : SanitizeName(currentAnimation.Name));
            // RootNode 0 is the same ID that CreateNodeToNodeConnection uses for top-level models.
            documentNode.Node("RootNode").Property(0L);
        }

        /// <summary>
        /// Writes the scene-wide settings. The axis entries are fixed, while the unit scale, time
        /// mode and custom frame rate come from the static settings fields. The time span runs from
        /// 0 to the current animation's length in ticks, or is 0 when there is no animation.
        /// </summary>
        private void CreateGlobalSettings(FBXNode document, Objects.Animation currentAnimation)
        {
            var globalSettings = document.Node("GlobalSettings");
            globalSettings.Node("Version").Property(1000);
            var properties = globalSettings.Node("Properties70");
            properties.Node("P").Property("UpAxis").Property("int").Property("Integer").Property("").Property(1);
            properties.Node("P").Property("UpAxisSign").Property("int").Property("Integer").Property("").Property(1);
            properties.Node("P").Property("FrontAxis").Property("int").Property("Integer").Property("").Property(2);
            properties.Node("P").Property("FrontAxisSign").Property("int").Property("Integer").Property("").Property(1);
            properties.Node("P").Property("CoordAxis").Property("int").Property("Integer").Property("").Property(0);
            properties.Node("P").Property("CoordAxisSign").Property("int").Property("Integer").Property("").Property(1);
            properties.Node("P").Property("OriginalUpAxis").Property("int").Property("Integer").Property("").Property(-1);
            properties.Node("P").Property("OriginalUpAxisSign").Property("int").Property("Integer").Property("").Property(1);
            // UnitScaleFactor and OriginalUnitScaleFactor both take the value stored by
            // SetSourceUnits, 1 by default.
            properties.Node("P").Property("UnitScaleFactor").Property("double").Property("Number").Property("").Property(UnitScaleFactorOut);
            properties.Node("P").Property("OriginalUnitScaleFactor").Property("double").Property("Number").Property("").Property(UnitScaleFactorOut);
            properties.Node("P").Property("AmbientColor").Property("ColorRGB").Property("Color").Property("").Property(0d).Property(0d).Property(0d);
            properties.Node("P").Property("DefaultCamera").Property("KString").Property("").Property("").Property("Producer Perspective");
            // TimeModeOut defaults to 3, the same value as the eFRAMES60 constant.
            properties.Node("P").Property("TimeMode").Property("enum").Property("").Property("").Property(TimeModeOut);
            properties.Node("P").Property("TimeSpanStart").Property("KTime").Property("Time").Property("").Property(0L);
            properties.Node("P").Property("TimeSpanStop").Property("KTime").Property("Time").Property("").Property(currentAnimation == null ? 0L : ToFBXTime(currentAnimation.Length));
            properties.Node("P").Property("CustomFrameRate").Property("double").Property("Number").Property("").Property(CustomFrameRateOut);
            properties.Node("P").Property("TimeProtocol").Property("enum").Property("").Property("").Property(2);
            properties.Node("P").Property("SnapOnFrameMode").Property("enum").Property("").Property("").Property(0);
            properties.Node("P").Property("TimeMarker").Property("Compound").Property("").Property("");
            properties.Node("P").Property("CurrentTimeMarker").Property("int").Property("Integer").Property("").Property(-1);
        }

        /// <summary>
        /// Writes the header extension. The timestamp fields come from the local DateTime passed
        /// in, the version from FBXVersionValue, and the creator from CreatorLabel. The export
        /// path, or an empty string when it is null, fills DocumentUrl, SrcDocumentUrl and
        /// Original|FileName alike; both GMT date fields are written empty.
        /// </summary>
        private void CreateHeaderExtension(AssetWriterContext assetWriterContext, FBXNode document, DateTime dateTime)
        {
            var headerExtension = document.Node("FBXHeaderExtension");
            headerExtension.Node("FBXHeaderVersion").Property(1003);
            headerExtension.Node("FBXVersion").Property(FBXVersionValue);
            var creationTimeStamp = headerExtension.Node("CreationTimeStamp");
            creationTimeStamp.Node("Version").Property(1000);
            creationTimeStamp.Node("Year").Property(dateTime.Year);
            creationTimeStamp.Node("Month").Property(dateTime.Month);
            creationTimeStamp.Node("Day").Property(dateTime.Day);
            creationTimeStamp.Node("Hour").Property(dateTime.Hour);
            creationTimeStamp.Node("Minute").Property(dateTime.Minute);
            creationTimeStamp.Node("Second").Property(dateTime.Second);
            creationTimeStamp.Node("Millisecond").Property(dateTime.Millisecond);
            headerExtension.Node("Creator").Property(CreatorLabel());
            var sceneInfo = headerExtension.Node("SceneInfo");
            sceneInfo.Property("SceneInfo::GlobalInfo");
            sceneInfo.Property("UserData");
            sceneInfo.Node("Type").Property("UserData");
            sceneInfo.Node("Version").Property(100);
            var metaData = sceneInfo.Node("MetaData");
            metaData.Node("Version").Property(100);
            metaData.Node("Title").Property("");
            metaData.Node("Subject").Property("");
            metaData.Node("Author").Property("");
            metaData.Node("Keywords").Property("");
            metaData.Node("Revision").Property("");
            metaData.Node("Comment").Property("");
            var docUrl = assetWriterContext.FilePath ?? "";
            var properties = sceneInfo.Node("Properties70");
            properties.Node("P").Property("DocumentUrl").Property("KString").Property("Url").Property("").Property(docUrl);
            properties.Node("P").Property("SrcDocumentUrl").Property("KString").Property("Url").Property("").Property(docUrl);
            properties.Node("P").Property("Original").Property("Compound").Property("").Property("");
            properties.Node("P").Property("Original|ApplicationVendor").Property("KString").Property("").Property("").Property(CreatorVendor);
            properties.Node("P").Property("Original|ApplicationName").Property("KString").Property("").Property("").Property(CreatorName);
            properties.Node("P").Property("Original|ApplicationVersion").Property("KString").Property("").Property("").Property(CreatorVersion);
            properties.Node("P").Property("Original|DateTime_GMT").Property("DateTime").Property("").Property("").Property("");
            properties.Node("P").Property("Original|FileName").Property("KString").Property("").Property("").Property(docUrl);
            properties.Node("P").Property("LastSaved").Property("Compound").Property("").Property("");
            properties.Node("P").Property("LastSaved|ApplicationVendor").Property("KString").Property("").Property("").Property(CreatorVendor);
            properties.Node("P").Property("LastSaved|ApplicationName").Property("KString").Property("").Property("").Property(CreatorName);
            properties.Node("P").Property("LastSaved|ApplicationVersion").Property("KString").Property("").Property("").Property(CreatorVersion);
            properties.Node("P").Property("LastSaved|DateTime_GMT").Property("DateTime").Property("").Property("").Property("");
        }

        /// <summary>
        /// Writes a per-corner index array for an indexed layer element. It first sums the triangle
        /// index counts of all geometries to declare the length, then walks corners in the same
        /// reversed order as PolygonVertexIndex and writes the merged slot of each one. For
        /// example, with a remap of [0, 1, 0] and triangle (0, 1, 2), the reversed corners 2, 1, 0
        /// write 0, 1, 0.
        /// </summary>
        private void CreateIndices(FBXNode layerElement, Objects.Model model, List<int> indices, string indicesName)
        {
            var count = 0;
            foreach(var geometry in model.GeometryGroup.Geometries)
            {
                count += geometry.Triangles.Length;
            }
            var indicesArray = layerElement.Node(indicesName).ArrayProperty<int>(count).ArrayNode();
            foreach (var geometry in model.GeometryGroup.Geometries)
            {
                for (var i = geometry.Triangles.Length - 1; i >= 0; i--)
                {
                    var triangle = geometry.Triangles[i];
                    indicesArray.Property(indices[triangle]);
                }
            }
        }

        /// <summary>
        /// Writes one Phong material per distinct material object. Diffuse and specular colors come
        /// from the material, glossiness goes to ShininessExponent, metallic to ReflectionFactor,
        /// and emission to Emissive; the other values are fixed. The registered ID is used by
        /// material connections and by WriteBackObjects.
        /// </summary>
        private void CreateMaterials(AssetWriterContext assetWriterContext, FBXNode objects)
        {
            if (assetWriterContext.MaterialMapping != null)
            {
                foreach (var matKVP in assetWriterContext.MaterialMapping)
                {
                    // A material that is already registered is skipped, so a material mapped under
                    // more than one key is written only once.
                    if (!_uniqueIDs.TryGetValue(matKVP.Value, out var materialUniqueID))
                    {
                        materialUniqueID = GetNextUniqueID();
                        var materialNode = objects.Node("Material").Property(materialUniqueID).Property("Material::" + SanitizeName(matKVP.Value.Name)).Property("");
                        materialNode.Node("Version").Property(102);
                        materialNode.Node("ShadingModel").Property("phong");
                        materialNode.Node("MultiLayer").Property(0);
                        var properties = materialNode.Node("Properties70");
                        properties.Node("P").Property("AmbientColor").ColorRGBProperty(Color.black);
                        properties.Node("P").Property("DiffuseColor").ColorRGBProperty(matKVP.Value.GetColor(GenericMaterialProperty.DiffuseColor));
                        properties.Node("P").Property("SpecularColor").ColorRGBProperty(matKVP.Value.GetColor(GenericMaterialProperty.SpecularColor));
                        properties.Node("P").Property("ShininessExponent").Property("Number").Property("").Property("A").Property((double)matKVP
                            .Value.GetFloat(GenericMaterialProperty.Glossiness));
                        properties.Node("P").Property("ReflectionFactor").Property("Number").Property("").Property("A").Property((double)matKVP
                            .Value.GetFloat(GenericMaterialProperty.Metallic));
                        properties.Node("P").Property("Emissive").VectorProperty(matKVP.Value.GetColor(GenericMaterialProperty.EmissionColor));
                        properties.Node("P").Property("Ambient").Property("Vector")
                            .Property("").Property("A").Property(0d).Property(0d).Property(0d);
                        properties.Node("P").Property("Diffuse").Property("Vector3D")
                            .Property("Vector").Property("").Property(0.5d).Property(0.5d).Property(0.5d);
                        properties.Node("P").Property("Specular").Property("Vector").Property("").Property("A")
                            .Property(0d).Property(0d).Property(0d);
                        properties.Node("P").Property("Shininess").Property("double")
                            .Property("Number").Property("").Property(0d);
                        properties.Node("P").Property("Opacity").Property("double").Property("Number").Property("").Property(1d);
                        properties.Node("P").Property("Reflectivity").Property("double").Property("Number").Property("").Property(0d);
                        _uniqueIDs.Add(matKVP.Value, materialUniqueID);
                    }
                }
            }
        }
        /// <summary>
        /// Links every non-null material slot of a model to the model's ID, in MaterialGroup order.
        /// A null slot is skipped and writes no link.
        /// </summary>
        private void CreateMaterialsToNodeConnection(FBXNode connections, Objects.Model model)
        {
            if (model.MaterialGroup?.Count > 0)
            {
                for(var i = 0; i < model.MaterialGroup.Count; i++)
                {
                    var material = model.MaterialGroup[i];
                    if (material != null)
                    {
                        var materialID = _uniqueIDs[material];
                        connections.Comment("Material::" + SanitizeName(material.Name) + ", Model::" + SanitizeName(model.Name));
                        connections.Node("C").Property("OO").Property(materialID).Property(_uniqueIDs[model]);
                    }
                }
            }
        }

        /// <summary>
        /// Writes one Mesh geometry for a model that has a geometry group, then recurses into the
        /// children. The geometry ID is taken first but registered only at the end. Progress steps
        /// mark each stage. With MergeVertices, positions and every per-corner attribute are
        /// deduplicated and written as indexed arrays; without it, attributes are written once per
        /// corner.
        /// </summary>
        private void CreateMeshesRecursively(AssetWriterContext assetWriterContext, Objects.Model model, FBXNode objects)
        {
            if (model.GeometryGroup != null)
            {
                var geometryID = GetNextUniqueID();
                var geometryNode = objects.Node("Geometry").Property(geometryID)
                    .Property("Geometry::" + model.Name).Property("Mesh");
                ProgressMeshStart(model);
                // When merging, identical corners share one index table per layer element.
                List<int> mergeRemap;
                HashSet<int> surviving;
                Dictionary<Vector4, int> vertexMergedVectors;
                Dictionary<Vector3, int> normalsMergedVectors;
                Dictionary<Vector2, int> uv1MergedVectors;
                Dictionary<Color, int> colorMergedVectors;
                // The merge buffers are created once per mesh and reused by every layer element
                // below, which is why each merge begins by clearing them.
                if (assetWriterContext.Options.MergeVertices)
                {
                    mergeRemap = new List<int>();
                    surviving = new HashSet<int>();
                    vertexMergedVectors = new Dictionary<Vector4, int>(FastVector4Comparer.Instance);
                    normalsMergedVectors = new Dictionary<Vector3, int>(FastVector3Comparer.Instance);
                    uv1MergedVectors = new Dictionary<Vector2, int>(FastVector2Comparer.Instance);
                    colorMergedVectors = new Dictionary<Color, int>(FastColorComparer.Instance);
                }
                else
                {
                    mergeRemap = null;
                    surviving = null;
                    vertexMergedVectors = null;
                    normalsMergedVectors = null;
                    uv1MergedVectors = null;
                    colorMergedVectors = null;
                }
                if (model.GeometryGroup.Vertices?.Length > 0)
                {
                    if (assetWriterContext.Options.MergeVertices)
                    {
                        // The vertex merge keys include the weld group in w (see
                        // JalnoNorPointKeys), so only vertices in the same group can collapse into
                        // one control point.
                        CollectionUtil.EnsureCapacityAndClear(surviving, model.GeometryGroup.Vertices.Length);
                        CollectionUtil.EnsureCapacityAndClear(mergeRemap, model.GeometryGroup.Vertices.Length);
                        CollectionUtil.EnsureCapacityAndClear(vertexMergedVectors, model.GeometryGroup.Vertices.Length);
                        // From here on, mergeRemap maps each original vertex to its merged control
                        // point, and the Vertices array is compacted in place. Only the first
                        // mergedCount entries stay meaningful, which is why the loop below stops
                        // at mergedCount and not at the array length.
                        var mergedCount = CollectionUtil.MergeElements(JalnoNorPointKeys(model.GeometryGroup), surviving, mergeRemap, vertexMergedVectors);
                        // Vertices and bone weights are compacted with the same surviving set, so
                        // bone weight index i still belongs to control point i.
                        // OverrideBoneWeightCount records how many weights remain.
                        CollectionUtil.RemoveByIndices(model.GeometryGroup.Vertices, surviving);
                        if (model.GeometryGroup.BoneWeights?.Length > 0)
                        {
                            model.GeometryGroup.OverrideBoneWeightCount = CollectionUtil.RemoveByIndices(model.GeometryGroup.BoneWeights, surviving);
                        }
                        // Blend shape key arrays are compacted the same way as the vertices.
                        if (model.GeometryGroup.BlendShapes?.Length > 0)
                        {
                            foreach (var blendShape in model.GeometryGroup.BlendShapes)
                            {
                                foreach (var key in blendShape.Keys)
                                {
                                    if (key.DeltaVertices.Length > 0)
                                    {
                                        CollectionUtil.RemoveByIndices(key.DeltaVertices, surviving);
                                    }
                                    if (key.DeltaNormals.Length > 0)
                                    {
                                        CollectionUtil.RemoveByIndices(key.DeltaNormals, surviving);
                                    }
                                    if (key.DeltaTangents.Length > 0)
                                    {
                                        CollectionUtil.RemoveByIndices(key.DeltaTangents, surviving);
                                    }
                                    // The shape geometry then writes only mergedCount deltas, so
                                    // it matches the compacted vertex array.
                                    key.OverrideCount = mergedCount;
                                }
                            }
                        }
                        // Each control point is written with x negated and all axes scaled. For
                        // example, (0.01, 0.02, 0) with ScaleFactor 100 becomes (-1, 2, 0).
                        var vertices = geometryNode.Node("Vertices").ArrayProperty<double>(mergedCount * 3).ArrayNode();
                        for (var v = 0; v < mergedCount; v++)
                        {
                            var vertex = model.GeometryGroup.Vertices[v];
                            vertices.Property(-vertex.x * ScaleFactor).Property(vertex.y * ScaleFactor).Property(vertex.z * ScaleFactor);
                        }
                    }
                    else
                    {
                        // Without merging, every vertex is written in its original order, so
                        // triangle indices can be used as control point indices directly.
                        var vertices = geometryNode.Node("Vertices").ArrayProperty<double>(model.GeometryGroup.Vertices.Length * 3).ArrayNode();
                        foreach (var vertex in model.GeometryGroup.Vertices)
                        {
                            vertices.Property(-vertex.x * ScaleFactor).Property(vertex.y * ScaleFactor).Property(vertex.z * ScaleFactor);
                        }
                    }
                }
                ProgressMeshStep(model, 0.35, "polygons + edges");
                geometryNode.Node("GeometryVersion").Property(124);
                if (model.GeometryGroup.Geometries?.Length > 0)
                {
                    // PolygonVertexIndex is declared with TriangleCount entries: one int for each
                    // triangle index of every geometry, written once each.
                    var indices = geometryNode.Node("PolygonVertexIndex").ArrayProperty<int>(model.GeometryGroup.TriangleCount).ArrayNode();
                    // The original normals are handed to the edge tracker, and SameNormal later
                    // compares original vertex indices against them.
                    BeginEdges(model.GeometryGroup.Normals, model.GeometryGroup.TriangleCount);
                    // polygonVertex counts positions across all geometries of the group, so edge
                    // records refer to positions in the whole PolygonVertexIndex array.
                    var polygonVertex = 0;
                    for (var g = 0; g < model.GeometryGroup.Geometries.Length; g++)
                    {
                        var geometry = model.GeometryGroup.Geometries[g];
                        // Corners are written in reverse order; polygon boundaries come from the
                        // recorded polygon sizes when present, otherwise every three corners.
                        var polygonSizes = geometry.PolygonSizes;
                        var polygonIndex = polygonSizes != null ? polygonSizes.Length - 1 : -1;
                        // When there are no polygon sizes, the countdown restarts at 3, so every
                        // three reversed corners close a triangle. A size list that is present but
                        // empty starts the countdown at 0, and the pre-decrement then never
                        // reaches zero for that geometry.
                        var polygonRemaining = polygonSizes != null ? (polygonIndex >= 0 ? polygonSizes[polygonIndex] : 0) : 3;
                        // Example without polygon sizes: Triangles [0, 1, 2, 2, 1, 3] is walked as
                        // 3, 1, 2, 2, 1, 0 and written as 3, 1, -3, 2, 1, -1. Every third corner
                        // closes a triangle and is complemented. Polygon sizes are consumed from
                        // last to first for the same reason the corners are.
                        for (var t = geometry.Triangles.Length - 1; t >= 0; t--)
                        {
                            var original = geometry.Triangles[t];
                            var index = original;
                            if (assetWriterContext.Options.MergeVertices)
                            {
                                // The remapped index is written to the file. The original index is
                                // kept for the edge normal comparison because the normals array is
                                // still indexed by original vertex.
                                index = mergeRemap[index];
                            }
                            AddEdgeCorner(index, original, polygonVertex++);
                            if (--polygonRemaining == 0)
                            {
                                EndEdgePolygon();
                                // The last corner of each polygon is stored as its bitwise
                                // complement (-(index + 1)), which marks the end of the polygon;
                                // for example, index 5 is written as -6. The edge data is recorded
                                // before this step, so it always holds the non-negative index.
                                index ^= -1;
                                if (polygonSizes != null)
                                {
                                    polygonIndex--;
                                    // With sizes [4, 3] and seven corners, the reversed walk first
                                    // closes the final 3-corner polygon and then the 4-corner one
                                    // before it.
                                    polygonRemaining = polygonIndex >= 0 ? polygonSizes[polygonIndex] : 0;
                                }
                                else
                                {
                                    polygonRemaining = 3;
                                }
                            }
                            // The complemented value is written only for the closing corner; all
                            // other corners are written as plain non-negative control point
                            // indices.
                            indices.Property(index);
                        }
                    }
                }
                // Edges are written only after every polygon of every geometry has been closed,
                // because an edge's use count spans all of them.
                WriteEdges(geometryNode);
                ProgressMeshStep(model, 0.55, "normals + tangents");
                // Copies of the unmerged normals and tangents, used for the binormals.
                var mergedNormalsCopy = assetWriterContext.Options.MergeVertices && model.GeometryGroup.Normals != null
                    ? (Vector3[])model.GeometryGroup.Normals.Clone()
                    : null;
                var mergedTangentsCopy = assetWriterContext.Options.MergeVertices && model.GeometryGroup.Tangents != null
                    ? (Vector4[])model.GeometryGroup.Tangents.Clone()
                    : null;
                if (model.GeometryGroup.Normals?.Length > 0)
                {
                    if (assetWriterContext.Options.MergeVertices)
                    {
                        // The surviving, mergeRemap and dictionary buffers are shared by every
                        // layer element, so each layer must be cleared and sized for its own array
                        // before merging. The remap left over from the vertex merge is not valid
                        // for normals.
                        CollectionUtil.EnsureCapacityAndClear(surviving, model.GeometryGroup.Normals.Length);
                        CollectionUtil.EnsureCapacityAndClear(mergeRemap, model.GeometryGroup.Normals.Length);
                        CollectionUtil.EnsureCapacityAndClear(normalsMergedVectors, model.GeometryGroup.Normals.Length);
                        var mergedCount = CollectionUtil.MergeElements(model.GeometryGroup.Normals, surviving, mergeRemap, normalsMergedVectors);
                        // The direct array holds only the unique normals (the dictionary count).
                        // NormalsIndex then maps every polygon corner to one of them, in the same
                        // reversed corner order as PolygonVertexIndex.
                        var normals = ByPolygonVertexIndexDirectLayerElement<double>(geometryNode, "LayerElementNormal", "Normals", 0, normalsMergedVectors.Count, 3, out var normalsLayerElement);
                        // The array is declared with the dictionary's count but filled with
                        // mergedCount entries, so the two must be equal for the declared length to
                        // match.
                        CreateByPolygonVector(model, normals, model.GeometryGroup.Normals, true, mergedCount);
                        // NormalsIndex uses the remap produced by the normal merge; the vertex
                        // remap is not valid here.
                        CreateIndices(normalsLayerElement, model, mergeRemap, "NormalsIndex");
                    }
                    else
                    {
                        // Without merging, one normal per corner is written, for example 12
                        // corners give 36 doubles.
                        var normals = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementNormal", "Normals", 0, model.GeometryGroup.TriangleCount, 3);
                        CreateByPolygonVector(model, normals, model.GeometryGroup.Normals, true);
                    }
                }
                if (model.GeometryGroup.Tangents?.Length > 0)
                {
                    if (assetWriterContext.Options.MergeVertices)
                    {
                        CollectionUtil.EnsureCapacityAndClear(surviving, model.GeometryGroup.Tangents.Length);
                        CollectionUtil.EnsureCapacityAndClear(mergeRemap, model.GeometryGroup.Tangents.Length);
                        // Tangents reuse the Vector4 dictionary from the vertex merge, which the
                        // vertex writing above no longer needs; it is cleared first.
                        CollectionUtil.EnsureCapacityAndClear(vertexMergedVectors, model.GeometryGroup.Tangents.Length);
                        var mergedCount = CollectionUtil.MergeElements(model.GeometryGroup.Tangents, surviving, mergeRemap, vertexMergedVectors);
                        var tangents = ByPolygonVertexIndexDirectLayerElement<double>(geometryNode, "LayerElementTangent", "Tangents", 0, vertexMergedVectors.Count, 3, out var tangentsLayerElement);
                        // Tangent w is dropped by the Vector4 overload, so only three values per
                        // tangent are written.
                        CreateByPolygonVector(model, tangents, model.GeometryGroup.Tangents, true, mergedCount);
                        CreateIndices(tangentsLayerElement, model, mergeRemap, "TangentsIndex");
                        // Binormals are derived from the unmerged normals and tangents.
                        if (mergedNormalsCopy != null && mergedTangentsCopy != null)
                        {
                            // Binormals are always written per corner and directly, even when
                            // normals and tangents are indexed.
                            var binormals = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementBinormal", "Binormals", 0, model.GeometryGroup.TriangleCount, 3);
                            foreach (var geometry in model.GeometryGroup.Geometries)
                            {
                                for (var t = geometry.Triangles.Length - 1; t >= 0; t--)
                                {
                                    var triangle = geometry.Triangles[t];
                                    var normal = mergedNormalsCopy[triangle];
                                    // Both x components are negated before the cross product, so
                                    // binormals match the flipped normals and tangents. Tangent w
                                    // is not used. For example, normal (0, 0, 1) and tangent (1,
                                    // 0, 0) become (0, 0, 1) and (-1, 0, 0), and their cross
                                    // product is (0, -1, 0).
                                    normal.x = -normal.x;
                                    var tangent = mergedTangentsCopy[triangle];
                                    tangent.x = -tangent.x;
                                    var binormal = Vector3.Cross(normal, tangent);
                                    binormals.Property((double)binormal.x).Property((double)binormal.y).Property((double)binormal.z);
                                }
                            }
                        }
                    }
                    else
                    {
                        var tangents = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementTangent", "Tangents", 0, model.GeometryGroup.TriangleCount, 3);
                        CreateByPolygonVector(model, tangents, model.GeometryGroup.Tangents, true);
                        // Without merging, binormals are written whenever a normals array exists.
                        if (model.GeometryGroup.Normals != null)
                        {
                            var binormals = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementBinormal", "Binormals", 0, model.GeometryGroup.TriangleCount, 3);
                            foreach (var geometry in model.GeometryGroup.Geometries)
                            {
                                for (var t = geometry.Triangles.Length - 1; t >= 0; t--)
                                {
                                    var triangle = geometry.Triangles[t];
                                    var normal = model.GeometryGroup.Normals[triangle];
                                    normal.x = -normal.x;
                                    var tangent = model.GeometryGroup.Tangents[triangle];
                                    tangent.x = -tangent.x;
                                    var binormal = Vector3.Cross(normal, tangent);
                                    binormals.Property((double)binormal.x).Property((double)binormal.y).Property((double)binormal.z);
                                }
                            }
                        }
                    }
                }
                ProgressMeshStep(model, 0.75, "colors + UVs");
                if (model.GeometryGroup.Colors?.Length > 0)
                {
                    if (assetWriterContext.Options.MergeVertices)
                    {
                        CollectionUtil.EnsureCapacityAndClear(surviving, model.GeometryGroup.Colors.Length);
                        CollectionUtil.EnsureCapacityAndClear(mergeRemap, model.GeometryGroup.Colors.Length);
                        CollectionUtil.EnsureCapacityAndClear(colorMergedVectors, model.GeometryGroup.Colors.Length);
                        var mergedCount = CollectionUtil.MergeElements(model.GeometryGroup.Colors, surviving, mergeRemap, colorMergedVectors);
                        // Colors use stride 4, one double each for r, g, b and a.
                        var colors = ByPolygonVertexIndexDirectLayerElement<double>(geometryNode, "LayerElementColor", "Colors", 0, colorMergedVectors.Count, 4, out var colorsLayerElement);
                        CreateByPolygonColor(model, colors, model.GeometryGroup.Colors, mergedCount);
                        CreateIndices(colorsLayerElement, model, mergeRemap, "ColorIndex");
                    }
                    else
                    {
                        var colors = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementColor", "Colors", 0, model.GeometryGroup.TriangleCount, 4);
                        CreateByPolygonColor(model, colors, model.GeometryGroup.Colors);
                    }
                }
                if (model.GeometryGroup.UV1?.Length > 0)
                {
                    if (assetWriterContext.Options.MergeVertices)
                    {
                        CollectionUtil.EnsureCapacityAndClear(surviving, model.GeometryGroup.UV1.Length);
                        CollectionUtil.EnsureCapacityAndClear(mergeRemap, model.GeometryGroup.UV1.Length);
                        CollectionUtil.EnsureCapacityAndClear(uv1MergedVectors, model.GeometryGroup.UV1.Length);
                        var mergedCount = CollectionUtil.MergeElements(model.GeometryGroup.UV1, surviving, mergeRemap, uv1MergedVectors);
                        // UVChannel_1 is the same UV set name that CreateTextures writes into
                        // every texture's UVSet property.
                        var uv = ByPolygonVertexIndexDirectLayerElement<double>(geometryNode, "LayerElementUV", "UV", 0, uv1MergedVectors.Count, 2, out var uvLayerElement,
                            "UVChannel_1");
                        CreateByPolygonUV(model, uv, model.GeometryGroup.UV1, mergedCount);
                        CreateIndices(uvLayerElement, model, mergeRemap, "UVIndex");
                    }
                    else
                    {
                        var uv = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementUV", "UV", 0, model.GeometryGroup.TriangleCount, 2, "UVChannel_1");
                        CreateByPolygonUV(model, uv, model.GeometryGroup.UV1);
                    }
                }
                if (model.GeometryGroup.UV2?.Length > 0)
                {
                    if (assetWriterContext.Options.MergeVertices)
                    {
                        CollectionUtil.EnsureCapacityAndClear(surviving, model.GeometryGroup.UV2.Length);
                        CollectionUtil.EnsureCapacityAndClear(mergeRemap, model.GeometryGroup.UV2.Length);
                        // UV2 to UV4 reuse the UV1 dictionary. This only works because it is
                        // cleared before every merge.
                        CollectionUtil.EnsureCapacityAndClear(uv1MergedVectors, model.GeometryGroup.UV2.Length);
                        var mergedCount = CollectionUtil.MergeElements(model.GeometryGroup.UV2, surviving, mergeRemap, uv1MergedVectors);
                        // UV2 to UV4 use layer element indices 1 to 3, and each gets its own Layer
                        // node with the same index at the end of this method.
                        var uv = ByPolygonVertexIndexDirectLayerElement<double>(geometryNode, "LayerElementUV", "UV", 1, uv1MergedVectors.Count, 2, out var uvLayerElement,
                            "UVChannel_2");
                        CreateByPolygonUV(model, uv, model.GeometryGroup.UV2, mergedCount);
                        CreateIndices(uvLayerElement, model, mergeRemap, "UVIndex");
                    }
                    else
                    {
                        var uv = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementUV", "UV", 1, model.GeometryGroup.TriangleCount, 2, "UVChannel_2");
                        CreateByPolygonUV(model, uv, model.GeometryGroup.UV2);
                    }
                }
                if (model.GeometryGroup.UV3?.Length > 0)
                {
                    if (assetWriterContext.Options.MergeVertices)
                    {
                        CollectionUtil.EnsureCapacityAndClear(surviving, model.GeometryGroup.UV3.Length);
                        CollectionUtil.EnsureCapacityAndClear(mergeRemap, model.GeometryGroup.UV3.Length);
                        CollectionUtil.EnsureCapacityAndClear(uv1MergedVectors, model.GeometryGroup.UV3.Length);
                        var mergedCount = CollectionUtil.MergeElements(model.GeometryGroup.UV3, surviving, mergeRemap, uv1MergedVectors);
                        var uv = ByPolygonVertexIndexDirectLayerElement<double>(geometryNode, "LayerElementUV", "UV", 2, uv1MergedVectors.Count, 2, out var uvLayerElement,
                            "UVChannel_3");
                        CreateByPolygonUV(model, uv, model.GeometryGroup.UV3, mergedCount);
                        CreateIndices(uvLayerElement, model, mergeRemap, "UVIndex");
                    }
                    else
                    {
                        var uv = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementUV", "UV", 2, model.GeometryGroup.TriangleCount, 2, "UVChannel_3");
                        CreateByPolygonUV(model, uv, model.GeometryGroup.UV3);
                    }
                }
                if (model.GeometryGroup.UV4?.Length > 0)
                {
                    if (assetWriterContext.Options.MergeVertices)
                    {
                        CollectionUtil.EnsureCapacityAndClear(surviving, model.GeometryGroup.UV4.Length);
                        CollectionUtil.EnsureCapacityAndClear(mergeRemap, model.GeometryGroup.UV4.Length);
                        CollectionUtil.EnsureCapacityAndClear(uv1MergedVectors, model.GeometryGroup.UV4.Length);
                        var mergedCount = CollectionUtil.MergeElements(model.GeometryGroup.UV4, surviving, mergeRemap, uv1MergedVectors);
                        var uv = ByPolygonVertexIndexDirectLayerElement<double>(geometryNode, "LayerElementUV", "UV", 3, uv1MergedVectors.Count, 2, out var uvLayerElement,
                            "UVChannel_4");
                        CreateByPolygonUV(model, uv, model.GeometryGroup.UV4, mergedCount);
                        CreateIndices(uvLayerElement, model, mergeRemap, "UVIndex");
                    }
                    else
                    {
                        var uv = ByPolygonVertexDirectLayerElement<double>(geometryNode, "LayerElementUV", "UV", 3, model.GeometryGroup.TriangleCount, 2, "UVChannel_4");
                        CreateByPolygonUV(model, uv, model.GeometryGroup.UV4);
                    }
                }
                ProgressMeshStep(model, 0.92, "smoothing + materials");
                // Smoothing has to be written before EndEdges, which discards the edge records.
                // The returned flag decides whether Layer 0 lists the smoothing element.
                var hasSmoothing = WriteEdgeSmoothing(geometryNode);
                EndEdges();
                // One material index per polygon: the index of the geometry it belongs to.
                if (model.MaterialGroup?.Count > 0)
                {
                    // One material index is written per polygon across all geometries, with
                    // PolygonCount as the declared length. For example, geometry 0 with two plain
                    // triangles and geometry 1 with one quad (sizes [4]) write 0, 0, 1.
                    var materials = ByPolygonIndexToDirect<int>(geometryNode, "LayerElementMaterial", "Materials", 0, model.GeometryGroup.PolygonCount, 1);
                    for (var g = 0; g < model.GeometryGroup.Geometries?.Length; g++)
                    {
                        var geometry = model.GeometryGroup.Geometries[g];
                        // The forward order here lines up with the reversed corner walk because
                        // every polygon of one geometry gets the same value g, and both loops
                        // visit the geometries in the same forward order.
                        var sizes = geometry.PolygonSizes;
                        // Material indices are written per polygon, in forward geometry order.
                        // When there are no polygon sizes, every three triangle indices count as
                        // one polygon.
                        var triangles = sizes != null ? sizes.Length : geometry.Triangles.Length / 3;
                        for (var t = 0; t < triangles; t++)
                        {
                            materials.Property(g);
                        }
                    }
                }
                // Layer 0 gathers normals, binormals, tangents, colors, materials, smoothing and
                // UV1. UV2 to UV4 each get a separate layer numbered 1 to 3.
                var layer = geometryNode.Node("Layer").Property(0);
                layer.Node("Version").Property(100);
                if (model.GeometryGroup.Normals?.Length > 0)
                {
                    CreateLayer(0, layer, "LayerElementNormal");
                }
                if (model.GeometryGroup.Tangents?.Length > 0)
                {
                    if (model.GeometryGroup.Normals?.Length > 0)
                    {
                        // Binormals are listed only when normals also exist.
                        CreateLayer(0, layer, "LayerElementBinormal");
                    }
                    CreateLayer(0, layer, "LayerElementTangent");
                }
                if (model.GeometryGroup.Colors?.Length > 0)
                {
                    CreateLayer(0, layer, "LayerElementColor");
                }
                if (model.MaterialGroup?.Count > 0)
                {
                    CreateLayer(0, layer, "LayerElementMaterial");
                }
                if (hasSmoothing)
                {
                    CreateLayer(0, layer, "LayerElementSmoothing");
                }
                if (model.GeometryGroup.UV1?.Length > 0)
                {
                    CreateUVLayer(layer, 0);
                }
                if (model.GeometryGroup.UV2?.Length > 0)
                {
                    var layer2 = geometryNode.Node("Layer").Property(1);
                    layer2.Node("Version").Property(100);
                    CreateUVLayer(layer2, 1);
                }
                if (model.GeometryGroup.UV3?.Length > 0)
                {
                    var layer3 = geometryNode.Node("Layer").Property(2);
                    layer3.Node("Version").Property(100);
                    CreateUVLayer(layer3, 2);
                }
                if (model.GeometryGroup.UV4?.Length > 0)
                {
                    var layer4 = geometryNode.Node("Layer").Property(3);
                    layer4.Node("Version").Property(100);
                    CreateUVLayer(layer4, 3);
                }
                ProgressMeshStep(model, 1.0, null);
                // The geometry group is registered under the ID taken at the start. Mesh
                // connections and skin and blend shape deformer connections look it up by the
                // group object.
                _uniqueIDs.Add(model.GeometryGroup, geometryID);
            }
            if (model.Children != null)
            {
                foreach (var child in model.Children)
                {
                    CreateMeshesRecursively(assetWriterContext, child, objects);
                }
            }
        }

        /// <summary>
        /// The local variable named modelID holds the geometry ID. The link runs from the geometry
        /// to the model.
        /// </summary>
        private void CreateMeshToNodeConnection(FBXNode connections, Objects.Model model)
        {
            var modelID = _uniqueIDs[model.GeometryGroup];
            connections.Comment("Geometry::" + SanitizeName(model.Name) + ", Model::" + SanitizeName(model.Name));
            connections.Node("C").Property("OO").Property(modelID).Property(_uniqueIDs[model]);
        }

        private void CreateModelsRecursively(AssetWriterContext assetWriterContext, Objects.Model triLibModel, FBXNode objects)
        {
            // Identity-wrapper mode: the scene root is replaced by its children, which keep
            // their own local transforms.
            if (_omitRoot && triLibModel == _rootModel)
            {
                if (triLibModel.Children != null)
                {
                    foreach (var child in triLibModel.Children)
                    {
                        CreateModelsRecursively(assetWriterContext, child, objects);
                    }
                }
                return;
            }
            var modelUniqueID = GetNextUniqueID();
            string modelType;
            // The model type prefers a light over a camera, so a model with both becomes a Light
            // model. A root bone becomes LimbNode here even though its NodeAttribute is Root.
            if (triLibModel.Light != null)
            {
                modelType = "Light";
            }
            else if (triLibModel.Camera != null)
            {
                modelType = "Camera";
            }
            else if (triLibModel.GeometryGroup == null)
            {
                modelType = triLibModel.IsBone ? "LimbNode" : "Null";
            }
            else
            {
                modelType = "Mesh";
            }

            var node = objects.Node("Model").Property(modelUniqueID).Property("Model::" + SanitizeName(triLibModel.Name)).Property(modelType);
            node.Node("Version").Property(232);
            var properties = node.Node("Properties70");
            // RotationOrder 4 and InheritType 1 match the eEULER_ZXY and eINHERIT_RSrs constants.
            // They override the template defaults of 0 written in CreateTemplates.
            properties.Node("P").Property("RotationOrder").Property("enum").Property("").Property("").Property(4);
            properties.Node("P").Property("RotationActive").Property("bool").Property("").Property("").Property(1);
            properties.Node("P").Property("InheritType").Property("enum").Property("").Property("").Property(1);
            properties.Node("P").Property("ScalingMax").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
            properties.Node("P").Property("DefaultAttributeIndex").Property("int").Property("Integer").Property("").Property(0);
            var localPosition = triLibModel.LocalPosition;
            var localRotation = triLibModel.LocalRotation;
            var localScale = triLibModel.LocalScale;
            // Position and rotation are converted to the other handedness in place; scale is not
            // changed. Euler angles are then taken from the converted rotation in degrees.
            AxisUtils.ConvertHandiness(ref localPosition, ref localRotation);
            var localEulerAngles = localRotation.eulerAngles;
            // Only translation is scaled by ScaleFactor; rotation and scale are written in their
            // own units.
            properties.Node("P").Property("Lcl Translation").Property("Lcl Translation").Property("").Property("A+").Property(localPosition.x * ScaleFactor)
                .Property(localPosition.y * ScaleFactor).Property(localPosition.z * ScaleFactor);
            properties.Node("P").Property("Lcl Rotation").Property("Lcl Rotation").Property("").Property("A+").Property((double)localEulerAngles.x)
                .Property((double)localEulerAngles.y).Property((double)localEulerAngles.z);
            // Zero scale is written as double.Epsilon.
            properties.Node("P").Property("Lcl Scaling").Property("Lcl Scaling").Property("").Property("A+").Property(FixZeroValues(localScale.x)).Property(FixZeroValues(localScale.y)).Property(FixZeroValues(localScale.z));
            properties.Node("P").Property("GeometricScaling").Property("Vector3D").Property("Vector").Property("").Property(1d).Property(1d).Property(1d);
            // Defaults to 1 so a model's visibility can't inadvertently make a whole import invisible.
            properties.Node("P").Property("Visibility").Property("Visibility").Property("").Property("A").Property(assetWriterContext.Options.ExportVisibility ? (triLibModel.Visible ? 1d : 0d) : 1d);
            if (triLibModel.Light != null)
            {

                // Lights get a 90 degree post-rotation around X, cameras around Y.
                properties.Node("P").Property("PostRotation").Property("Vector3D").Property("Vector").Property("").Property(90.0).Property(0.0).Property(0.0);
            }
            else if (triLibModel.Camera != null)
            {
                properties.Node("P").Property("PostRotation").Property("Vector3D").Property("Vector").Property("").Property(0.0).Property(90.0).Property(0.0);
            }
            // Each custom attribute becomes a user-defined P entry under its sanitized name. An
            // attribute whose type matches none of the cases keeps a P entry that holds only the
            // name.
            if (triLibModel.CustomAttributes != null)
            {
                foreach (var attribute in triLibModel.CustomAttributes)
                {
                    var name = SanitizeName(attribute.Name);
                    var value = properties.Node("P").Property(name);
                    switch (attribute.Type)
                    {
                        case CustomAttribute.AttributeType.Vector:
                            value.Property("Vector").Property("").Property("A+U").Property((double) attribute.VectorValue.x).Property((double) attribute.VectorValue.y).Property((double) attribute.VectorValue.z);
                            break;
                        case CustomAttribute.AttributeType.Integer:
                            // Integers are written as doubles with the Number type, like floats.
                            value.Property("Number").Property("").Property("A+U").Property((double) attribute.IntegerValue);
                            break;
                        case CustomAttribute.AttributeType.String:
                            // String attribute values are HTML-encoded before they are written.
                            value.Property("KString").Property("").Property("A+U").Property(WebUtility.HtmlEncode(attribute.StringValue));
                            break;
                        case CustomAttribute.AttributeType.Float:
                            value.Property("Number").Property("").Property("A+U").Property((double) attribute.FloatValue);
                            break;
                        case CustomAttribute.AttributeType.Boolean:
                            value.Property("Bool").Property("").Property("A+U").Property(attribute.BooleanValue);
                            break;
                        case CustomAttribute.AttributeType.Enum:
                            // The enum entry holds the current value followed by the option list
                            // that GetEnumValues returns for a tilde separator.
                            value.Property("Enum").Property("").Property("A+U").Property(attribute.EnumValue).Property(attribute.GetEnumValues("~"));
                            break;
                    }
                }
            }
            node.Node("Culling").Property("CullingOff");    
            // The ID is registered only after the properties are written. CreateConnections,
            // CreatePose and curve nodes all look models up through this map.
            _uniqueIDs.Add(triLibModel, modelUniqueID);
            if (triLibModel.Children != null)
            {
                foreach (var child in triLibModel.Children)
                {
                    CreateModelsRecursively(assetWriterContext, child, objects);
                }
            }
        }

        /// <summary>
        /// Writes one child-to-parent model link. A null parent stands for the scene root, ID 0.
        /// The readable comment uses RootNode as the parent name in that case.
        /// </summary>
        private void CreateNodeToNodeConnection(FBXNode connections, Objects.Model model, Objects.Model parent)
        {
            var modelID = _uniqueIDs[model];
            connections.Comment("Model::" + SanitizeName(model.Name) + ", Model::" + (parent == null ? "RootNode" : SanitizeName(parent.Name)));
            // Node 0 is the scene root node.
            connections.Node("C").Property("OO").Property(modelID).Property(parent == null ? 0L : _uniqueIDs[parent]);
        }

        /// <summary>
        /// For each model it writes the geometry and material links when the model has geometry,
        /// then links each child to its parent and recurses. An omitted root never has geometry
        /// (DecideOmitRoot requires this), so the root, which has no ID then, is never looked up
        /// here.
        /// </summary>
        private void CreateNodeToNodeConnectionRecursively(FBXNode connections, Objects.Model parent)
        {
            if (parent.GeometryGroup != null)
            {
                CreateMeshToNodeConnection(connections, parent);
                CreateMaterialsToNodeConnection(connections, parent);
            }

            if (parent.Children != null)
            {
                foreach (var childModel in parent.Children)
                {
                    CreateNodeToNodeConnection(connections, childModel, ConnectionParent(parent));
                    CreateNodeToNodeConnectionRecursively(connections, childModel);
                }
            }
        }

        private void CreateObjects(AssetWriterContext assetWriterContext, FBXNode document)
        {
            var objects = document.Node("Objects");
            // Meshes run first because the mesh merge compacts vertex, bone weight and blend shape
            // arrays in place. Deformers, written later, then read those compacted arrays.
            CreateMeshesRecursively(assetWriterContext, assetWriterContext.RootModel, objects);
            // Attributes, models and poses come before materials. Poses look up model IDs, so they
            // must follow CreateModelsRecursively.
            CreateAttributesRecursively(assetWriterContext, assetWriterContext.RootModel, objects);
            CreateModelsRecursively(assetWriterContext, assetWriterContext.RootModel, objects);
            CreatePosesRecursively(assetWriterContext.RootModel, objects);
            CreateMaterials(assetWriterContext, objects);
            // CreateTextures runs WriteBackObjects at its end, which reads material IDs, so it has
            // to follow CreateMaterials.
            CreateTextures(assetWriterContext, objects);
            // Deformers rely on the IDs for models and materials registered above. Blend shape
            // channel IDs registered here are needed by the animation curve nodes created next.
            CreateDeformersRecursively(assetWriterContext.RootModel, objects);
            CreateAnimations(assetWriterContext, objects);
        }

        /// <summary>
        /// Adds one PoseNode holding the model's ID and a 16-value matrix. CreateModelsRecursively
        /// must already have registered the model.
        /// </summary>
        private void CreatePose(Objects.Model model, FBXNode pose)
        {
            var modelID = _uniqueIDs[model];
            var poseNode = pose.Node("PoseNode");
            poseNode.Node("Node").Property(modelID);
            var poseMatrix = poseNode.Node("Matrix").ArrayProperty<double>(16).ArrayNode();
            // Bones use their bind transform and other models use their current global transform.
            var modelMatrix = model.IsBone ? GetBindMatrix(model) : GetMatrix(model);
            poseMatrix.MatrixProperty(modelMatrix);
        }

        /// <summary>
        /// Writes one BindPose for each model with a non-empty bone list. The pose covers the
        /// model, its ancestors, every bone and each bone's ancestors. For example, mesh M under
        /// root R with bones B1 (a child of R) and B2 (a child of B1) gives the set {M, R, B1, B2}
        /// and NbPoseNodes 4. Skinned scenes never omit the root, so R always has a Model ID.
        /// </summary>
        private void CreatePosesRecursively(Objects.Model parent, FBXNode objects)
        {
            if (parent.Bones != null && parent.Bones.Count > 0)
            {
                var boneParents = new HashSet<Objects.Model>();
                var bone = parent;
                while (bone != null)
                {
                    boneParents.Add(bone);
                    bone = bone.Parent;
                }
                // The walk above already added parent and its ancestors, so the HashSet makes this
                // Add a no-op. NbPoseNodes therefore counts each model only once.
                boneParents.Add(parent);
                for (var boneIndex = 0; boneIndex < parent.Bones.Count; boneIndex++)
                {
                    bone = parent.Bones[boneIndex];
                    while (bone != null)
                    {
                        boneParents.Add(bone);
                        bone = bone.Parent;
                    }
                }

                var poseID = GetNextUniqueID();
                var poseNode = objects.Node("Pose").Property(poseID).Property("Pose::" + SanitizeName(parent.Name)).Property("BindPose");
                poseNode.Node("Type").Property("BindPose");
                poseNode.Node("Version").Property(100);
                poseNode.Node("NbPoseNodes").Property(boneParents.Count);

                foreach (var boneParent in boneParents)
                {
                    CreatePose(boneParent, poseNode);
                }
            }
            if (parent.Children != null)
            {
                foreach (var child in parent.Children)
                {
                    CreatePosesRecursively(child, objects);
                }
            }
        }

        /// <summary>
        /// Writes a Takes section only when there is a current animation, with a single take for
        /// it. Its LocalTime and ReferenceTime both run from 0 to the length in ticks, and its file
        /// name is the sanitized name plus .tak.
        /// </summary>
        private void CreateTakes(AssetWriterContext assetWriterContext, FBXNode document, Objects.Animation currentAnimation)
        {
            if (currentAnimation != null)
            {
                var name = SanitizeName(currentAnimation.Name);
                var length = ToFBXTime(currentAnimation.Length);
                var takes = document.Node("Takes");
                takes.Node("Current").Property(name);
                var animation = takes.Node("Take");
                animation.Property(SanitizeName(currentAnimation.Name));
                animation.Node("FileName").Property(name + ".tak");
                animation.Node("LocalTime").Property(0L).Property(length);
                animation.Node("ReferenceTime").Property(0L).Property(length);
            }
        }

        /// <summary>
        /// Writes one Texture and one Video per TextureMapping entry and then appends the
        /// write-back objects. Each texture object must appear only once in the mapping, because
        /// Add throws on a second registration. The texture's FileName and RelativeFilename both
        /// hold the stored path; the video's RelPath and RelativeFilename hold only the file name
        /// part.
        /// </summary>
        private void CreateTextures(AssetWriterContext assetWriterContext, FBXNode objects)
        {
            if (assetWriterContext.TextureMapping != null)
            {
                foreach (var textureKVP in assetWriterContext.TextureMapping)
                {
                    var textureID = GetNextUniqueID();
                    var textureNode = objects.Node("Texture").Property(textureID).Property("Texture::" + SanitizeName(textureKVP.Value.Name)).Property("");
                    textureNode.Node("Type").Property("TextureVideoClip");
                    textureNode.Node("Version").Property(202);
                    textureNode.Node("TextureName").Property("Texture::" + SanitizeName(textureKVP.Value.Name));
                    var properties = textureNode.Node("Properties70");
                    properties.Node("P").Property("UVSet").Property("KString").Property("").Property("").Property("UVChannel_1");
                    properties.Node("P").Property("UseMaterial").Property("bool").Property("").Property("").Property(1);
                    textureNode.Node("Media").Property("Video::" + SanitizeName(textureKVP.Value.Name));
                    textureNode.Node("FileName").Property(textureKVP.Value.Path);
                    textureNode.Node("RelativeFilename").Property(textureKVP.Value.Path);
                    textureNode.Node("ModelUVTranslation").Property(0d).Property(0d);
                    textureNode.Node("ModelUVScaling").Property(1d).Property(1d);
                    textureNode.Node("Texture_Alpha_Source").Property("None");
                    textureNode.Node("Cropping").Property(0).Property(0).Property(0).Property(0);
                    // The texture ID is registered so material connections can find it; the video
                    // ID follows in _videos.
                    _uniqueIDs.Add(textureKVP.Value, textureID);
                    var videoID = GetNextUniqueID();
                    var videoNode = objects.Node("Video").Property(videoID).Property("Video::" + SanitizeName(textureKVP.Value.Name)).Property("Clip");
                    videoNode.Node("Type").Property("Clip");
                    var videoProperties = videoNode.Node("Properties70");
                    var path = textureKVP.Value.Path;
                    var filename = FileUtil.GetFilename(textureKVP.Value.Path);
                    videoProperties.Node("P").Property("Path").Property("KString").Property("XRefUrl").Property("").Property(path);
                    videoProperties.Node("P").Property("RelPath").Property("KString").Property("XRefUrl").Property("").Property(filename);
                    videoNode.Node("UseMipMap").Property(0);
                    videoNode.Node("Filename").Property(path);
                    videoNode.Node("RelativeFilename").Property(filename);
                    // Texture content is embedded only when the option is set, and only then does
                    // texture progress advance, matching the texture weights ProgressBegin added
                    // under the same option.
                    if (assetWriterContext.Options.EmbedTextures)
                    {
                        ProgressTextureStart(textureKVP.Value);
                        videoNode.Node("Content").EmbeddedProperty(textureKVP.Value);
                        ProgressTextureDone(textureKVP.Value);
                    }
                    _videos.Add(textureKVP.Value, videoID);
                }
            }
            // Write-back textures and videos follow the regular texture objects.
            WriteBackObjects(assetWriterContext, objects);
        }

        /// <summary>
        /// Creates a curve node for one transform property of a model and records its links to the
        /// layer and to the model's property. Its X, Y and Z defaults are 0 and are replaced by
        /// whichever axis curves CreateCurve attaches.
        /// </summary>
        private long CreateTransformCurveNode(AssetWriterContext assetWriterContext, Objects.Model model, long layerID, FBXNode objects, string propertyName)
        {
            var curveNodeID = GetNextUniqueID();
            _animationCurveNodesToAnimLayers.Add(curveNodeID, layerID);
            _animationCurveNodesToModels.Add(curveNodeID, new PropertyConnection(_uniqueIDs[model], propertyName));
            var properties = objects.Node("AnimationCurveNode").Property(curveNodeID).Property("AnimCurveNode::").Property("").Node("Properties70");
            properties.Node("P").Property("d|X").Property("Number").Property("").Property("A").Property(0d);
            properties.Node("P").Property("d|Y").Property("Number").Property("").Property("A").Property(0d);
            properties.Node("P").Property("d|Z").Property("Number").Property("").Property("A").Property(0d);
            return curveNodeID;
        }

        /// <summary>
        /// Because IDs start at 100001, they never equal 0, the ID that connections use for the
        /// scene root node.
        /// </summary>
        private long GetNextUniqueID()
        {
            // IDs start above 100000 and only ever increase within one writer instance, because
            // the counter is never reset between exports.
            return ++_uniqueID;
        }

        /// <summary>
        /// Maps a material slot to the material property name used for the texture's OP connection.
        /// A color key and its map key share one name, and any key not listed becomes Unknown.
        /// BuildWriteBackPlan uses the same mapping, so the planned names agree with the written
        /// connections.
        /// </summary>
        private string GetPropertyName(KeyValuePair<GenericMaterialProperty, Objects.Texture> kvp)
        {
            switch (kvp.Key)
            {
                case GenericMaterialProperty.DiffuseColor:
                case GenericMaterialProperty.DiffuseMap:
                    {
                        return "DiffuseColor";
                    }
                case GenericMaterialProperty.SpecularColor:
                case GenericMaterialProperty.SpecularMap:
                    {
                        return "SpecularColor";
                    }
                case GenericMaterialProperty.NormalMap:
                case GenericMaterialProperty.NormalStrength:
                    {
                        return "Bump";
                    }
                case GenericMaterialProperty.Metallic:
                case GenericMaterialProperty.MetallicMap:
                    {
                        return "ReflectionFactor";
                    }
                case GenericMaterialProperty.Glossiness:
                case GenericMaterialProperty.GlossinessMap:
                    {
                        return "ShininessExponent";
                    }
                case GenericMaterialProperty.EmissionColor:
                case GenericMaterialProperty.EmissionMap:
                    {
                        return "EmissiveColor";
                    }
                case GenericMaterialProperty.OcclusionMap:
                case GenericMaterialProperty.OcclusionStrength:
                    {
                        return "UserDefined:AmbientOcclusion";
                    }
                case GenericMaterialProperty.AlphaValue:
                    {
                        return "TransparencyFactor";
                    }
                case GenericMaterialProperty.TransparencyMap:
                    {
                        return "TransparentColor";
                    }
                case GenericMaterialProperty.DisplacementMap:
                    {
                        return "DisplacementColor";
                    }
                default:
                    {
                        return "Unknown";
                    }
            }
        }

        // ---------------------------------------------------------------------
        // Polygon-loop edges. Every edge is recorded by the PolygonVertexIndex
        // position of its first corner. Hard/soft is written as a "ByEdge" /
        // "Direct" LayerElementSmoothing: 0 = hard, 1 = smooth.
        // ---------------------------------------------------------------------

        // One loop edge before writing. aOrig0/bOrig0 are the original mesh vertices
        // at the two ends of its first use, compared against the second use's ends.
        private class EdgeRecord
        {
            /// <summary>
            /// PolygonVertexIndex position of the corner where the edge starts in its first
            /// polygon; this value is what the Edges array stores.
            /// </summary>
            public int firstPolygonVertex;
            /// <summary>
            /// The number of polygon sides that have used this edge so far. With 1 use the edge
            /// stays hard, 2 uses can be soft, and 3 or more force hard.
            /// </summary>
            public int uses;
            public int aOrig0;
            public int bOrig0;
            /// <summary>
            /// The value written to the smoothing array: true becomes 1, false becomes 0.
            /// </summary>
            public bool soft;
        }

        /// <summary>
        /// Resets the edge tracker for one mesh. An empty or missing normals array sets
        /// _edgeNormals to null, which makes SameNormal accept every pair, so each edge shared by
        /// exactly two polygons becomes soft.
        /// </summary>
        private void BeginEdges(Vector3[] normals, int cornerCount)
        {
            _edgeMap = new Dictionary<long, EdgeRecord>(cornerCount, FastLongComparer.Instance);
            _edgeOrder = new List<EdgeRecord>(cornerCount / 2 + 1);
            _edgeNormals = normals != null && normals.Length != 0 ? normals : null;
            _edgePolyCp.Clear();
            _edgePolyOrig.Clear();
            _edgePolyPvi.Clear();
        }

        // A corner of the polygon loop under construction: its written control point, its
        // original mesh vertex and its PolygonVertexIndex.
        private void AddEdgeCorner(int controlPoint, int originalVertex, int polygonVertex)
        {
            _edgePolyCp.Add(controlPoint);
            _edgePolyOrig.Add(originalVertex);
            _edgePolyPvi.Add(polygonVertex);
        }

        /// <summary>
        /// Divisor applied to a texture's pixel count when it is weighted for progress.
        /// </summary>
        public const double TextureWeightDivisor = 20d;

        /// <summary>
        /// Progress state is static, so it belongs to the type and is shared by every writer
        /// instance.
        /// </summary>
        private static double _progressTotal, _progressDone;
        private static int _progressMeshIndex, _progressMeshCount, _progressTextureIndex, _progressTextureCount;
        private static double _progressMeshDoneFrac = 0d;

        /// <summary>
        /// Turns the finished polygon loop into edges, including the closing edge from the last
        /// corner back to the first. For example, corners with control points 2, 1, 0 give edges
        /// (2,1), (1,0) and (0,2). The first sighting of an edge creates its record in output
        /// order, and later sightings update its use count and softness.
        /// </summary>
        private void EndEdgePolygon()
        {
            var count = _edgePolyCp.Count;
            for (var p = 0; p < count; p++)
            {
                var q = (p + 1) % count;
                var cpA = _edgePolyCp[p];
                var cpB = _edgePolyCp[q];
                var origA = _edgePolyOrig[p];
                var origB = _edgePolyOrig[q];
                if (cpA == cpB)
                {
                    // Zero-length edges are skipped.
                    continue;
                }
                // The original vertices are swapped together with the control points, so aOrig0
                // and bOrig0 stay tied to the same ends.
                if (cpA > cpB)
                {
                    var t = cpA; cpA = cpB; cpB = t;
                    var o = origA; origA = origB; origB = o;
                }
                // The edge key packs the smaller control point into the high 32 bits and the
                // larger into the low 32 bits. As a result, (3,7) and (7,3) map to the same key, 3
                // << 32 | 7. The cast to uint keeps a negative low half from spreading sign bits
                // into the high half.
                var key = ((long)cpA << 32) | (uint)cpB;
                if (!_edgeMap.TryGetValue(key, out var record))
                {
                    record = new EdgeRecord { firstPolygonVertex = _edgePolyPvi[p], aOrig0 = origA, bOrig0 = origB, soft = false };
                    _edgeMap.Add(key, record);
                    _edgeOrder.Add(record);
                }
                record.uses++;
                // An edge shared by exactly two polygons is soft only when both ends have matching
                // shading normals at both uses. An edge used by three or more polygons is always
                // hard.
                if (record.uses == 2)
                {
                    record.soft = SameNormal(record.aOrig0, origA) && SameNormal(record.bOrig0, origB);
                }
                else if (record.uses > 2)
                {
                    record.soft = false;
                }
            }
            // The per-polygon buffers are cleared so the next AddEdgeCorner starts a new loop.
            _edgePolyCp.Clear();
            _edgePolyOrig.Clear();
            _edgePolyPvi.Clear();
        }

        // Shading-normal equality of two original mesh vertices. Without normals every
        // pair counts as equal; distinct vertices agree only at a near-zero angle.
        private bool SameNormal(int i, int j)
        {
            if (_edgeNormals == null) return true;
            if (i == j) return true;
            // Out-of-range indices count as different, so the edge is marked hard.
            if (i < 0 || j < 0 || i >= _edgeNormals.Length || j >= _edgeNormals.Length) return false;
            var a = _edgeNormals[i];
            var b = _edgeNormals[j];
            // The normals are treated as equal only when the cosine of the angle between them
            // exceeds 0.9999, which is roughly under 0.8 degrees. A zero-length normal never
            // matches a different vertex.
            var denominator = Math.Sqrt((double)a.sqrMagnitude * b.sqrMagnitude);
            if (denominator <= 0d) return false;
            return ((double)a.x * b.x + (double)a.y * b.y + (double)a.z * b.z) / denominator > 0.9999d;
        }

        /// <summary>
        /// Writes the Edges array with one entry per distinct edge, in first-seen order.
        /// WriteEdgeSmoothing uses the same order, so smoothing entry e describes edge e. Nothing
        /// is written when no edge was recorded.
        /// </summary>
        private void WriteEdges(FBXNode geometry)
        {
            if (_edgeOrder == null || _edgeOrder.Count == 0) return;
            var edgesArray = geometry.Node("Edges").ArrayProperty<int>(_edgeOrder.Count).ArrayNode();
            for (var e = 0; e < _edgeOrder.Count; e++)
            {
                edgesArray.Property(_edgeOrder[e].firstPolygonVertex);
            }
        }

        /// <summary>
        /// Writes the per-edge smoothing element and returns true; it returns false without writing
        /// anything when there are no edges, so Layer 0 does not list a missing element.
        /// </summary>
        private bool WriteEdgeSmoothing(FBXNode geometry)
        {
            if (_edgeOrder == null || _edgeOrder.Count == 0) return false;
            var element = geometry.Node("LayerElementSmoothing");
            element.Property(0);
            element.Node("Version").Property(102);
            element.Node("Name").Property("");
            element.Node("MappingInformationType").Property("ByEdge");
            element.Node("ReferenceInformationType").Property("Direct");
            var smoothingArray = element.Node("Smoothing").ArrayProperty<int>(_edgeOrder.Count).ArrayNode();
            for (var e = 0; e < _edgeOrder.Count; e++)
            {
                smoothingArray.Property(_edgeOrder[e].soft ? 1 : 0);
            }
            return true;
        }

        /// <summary>
        /// Drops the per-mesh edge data. The three per-polygon lists are kept for reuse and are
        /// cleared by BeginEdges.
        /// </summary>
        private void EndEdges()
        {
            _edgeMap = null;
            _edgeOrder = null;
            _edgeNormals = null;
        }

        // Merge keys for the vertices: the position plus, in w, the weld group of the
        // vertex, so only corners of the same group can be merged.
        private static Vector4[] JalnoNorPointKeys(Objects.GeometryGroup group)
        {
            var vertices = group.Vertices;
            // Builds a plain triangle index list for WeldTwins.Number. Geometries without polygon
            // sizes already hold triangles and are copied unchanged.
            var sourceIndices = new List<int>();
            if (group.Geometries != null)
            {
                foreach (var geometry in group.Geometries)
                {
                    if (geometry == null || geometry.Triangles == null) continue;
                    if (geometry.PolygonSizes == null)
                    {
                        sourceIndices.AddRange(geometry.Triangles);
                        continue;
                    }
                    // Fan each polygon loop from its first corner.
                    var t = 0;
                    for (var p = 0; p < geometry.PolygonSizes.Length; p++)
                    {
                        var size = geometry.PolygonSizes[p];
                        // This fans an n-gon into n-2 triangles from its first corner. For
                        // example, a quad a,b,c,d gives (a,b,c) and (a,c,d). The bound on t stops
                        // a short Triangles array from being read past its end.
                        for (var k = 1; k + 1 < size && t + k + 1 < geometry.Triangles.Length; k++)
                        {
                            sourceIndices.Add(geometry.Triangles[t]);
                            sourceIndices.Add(geometry.Triangles[t + k]);
                            sourceIndices.Add(geometry.Triangles[t + k + 1]);
                        }
                        t += size;
                    }
                }
            }
            // Only corners within the same twin group may weld, so two vertices at the same
            // position but with different groups stay separate control points.
            var groups = WeldTwins.Number(sourceIndices.ToArray(), vertices, group.UV1, group.Normals);
            // There is one key per vertex, so MergeElements sees the same length as the Vertices
            // array it later compacts. For example, vertex (1, -0, 2) in group 3 gets the key (1,
            // 0, 2, 3).
            var keys = new Vector4[vertices.Length];
            for (var i = 0; i < vertices.Length; ++i)
            {
                var v = vertices[i];
                // Adding 0f turns -0 into +0, so the comparer treats positions that differ only in
                // the sign of zero as equal.
                keys[i] = new Vector4(v.x + 0f, v.y + 0f, v.z + 0f, WeldTwins.Of(groups, i));
            }
            return keys;
        }

        /// <summary>
        /// Sums the expected work. Each non-null geometry group weighs its triangle count, at least
        /// 1, and each embedded texture weighs TextureWeight. For example, meshes with 300 and 0
        /// triangles and no embedding total 301, which the 5% reserve raises to 316.05.
        /// </summary>
        private static void ProgressBegin(AssetWriterContext assetWriterContext)
        {
            var total = 0d;
            _progressMeshCount = 0;
            if (assetWriterContext.GeometryGroups != null)
            {
                foreach (var geometryGroup in assetWriterContext.GeometryGroups)
                {
                    if (geometryGroup != null)
                    {
                        total += Math.Max(1, geometryGroup.TriangleCount);
                        _progressMeshCount++;
                    }
                }
            }
            _progressTextureCount = 0;
            if (assetWriterContext.Options != null && assetWriterContext.Options.EmbedTextures && assetWriterContext.TextureMapping != null)
            {
                foreach (var textureKVP in assetWriterContext.TextureMapping)
                {
                    total += TextureWeight(textureKVP.Value);
                    _progressTextureCount++;
                }
            }
            // The total is at least 1 so the fraction never divides by zero. An extra 5% is
            // reserved for closing the file, so progress does not reach 1 until ProgressEnd.
            total = Math.Max(1d, total);
            total += total * 0.05;
            _progressTotal = total;
            _progressDone = 0d;
            _progressMeshIndex = 0;
            _progressTextureIndex = 0;
            _progressMeshDoneFrac = 0d;
            ProgressText = "Starting the file";
            ProgressFraction = 0f;
        }

        private static double TextureWeight(Objects.Texture texture)
        {
            if (texture == null)
            {
                return 1d;
            }
            // A texture's weight is its pixel count divided by 20, with a minimum of 1. For
            // example, a 1024x1024 texture weighs 52428.8.
            return Math.Max(1d, (double)texture.Width * texture.Height / TextureWeightDivisor);
        }

        /// <summary>
        /// The running done amount can exceed the total, but the fraction is capped at 1.
        /// </summary>
        private static void ProgressAdd(double weight)
        {
            _progressDone += weight;
            if (_progressTotal > 0d)
            {
                ProgressFraction = (float)Math.Min(1d, _progressDone / _progressTotal);
            }
        }

        /// <summary>
        /// Starts a new mesh: the displayed index increases and the per-mesh done fraction returns
        /// to 0, so the following steps count from the start.
        /// </summary>
        private static void ProgressMeshStart(Objects.Model model)
        {
            _progressMeshIndex++;
            _progressMeshDoneFrac = 0d;
            ProgressText = MeshLine(model, "merging vertices");
        }

        /// <summary>
        /// Adds the part of the mesh's weight between the last step and this one. With 300
        /// triangles, the steps at 0.35, 0.55, 0.75, 0.92 and 1.0 add 105, 60, 60, 51 and 24, which
        /// sum to 300.
        /// </summary>
        private static void ProgressMeshStep(Objects.Model model, double doneFrac, string next)
        {
            if (model == null || model.GeometryGroup == null)
            {
                return;
            }
            var weight = (double)Math.Max(1, model.GeometryGroup.TriangleCount);
            // Progress only moves forward. A step fraction that is not larger than the last one
            // adds nothing.
            if (doneFrac > _progressMeshDoneFrac)
            {
                ProgressAdd(weight * (doneFrac - _progressMeshDoneFrac));
                _progressMeshDoneFrac = doneFrac;
            }
            if (next != null)
            {
                ProgressText = MeshLine(model, next);
            }
        }

        /// <summary>
        /// Builds a line such as "Mesh 3 of 5 (Body): normals + tangents". Math.Max keeps the total
        /// from showing less than the current index when more meshes are written than were counted.
        /// </summary>
        private static string MeshLine(Objects.Model model, string what)
        {
            var name = model != null ? model.Name : "";
            return "Mesh " + _progressMeshIndex + " of " + Math.Max(_progressMeshIndex, _progressMeshCount) + (string.IsNullOrEmpty(name) ? "" : " (" + name + ")") + ": " + what;
        }

        /// <summary>
        /// Same pattern as MeshLine for embedded textures; the total shown is never below the
        /// current index.
        /// </summary>
        private static void ProgressTextureStart(Objects.Texture texture)
        {
            _progressTextureIndex++;
            var name = texture != null ? texture.Name : "";
            ProgressText = "Embedding texture " + _progressTextureIndex + " of " + Math.Max(_progressTextureIndex, _progressTextureCount) + (string.IsNullOrEmpty(name) ? "" : " (" + name + ")") + ": PNG encode";
        }

        private static void ProgressTextureDone(Objects.Texture texture)
        {
            ProgressAdd(TextureWeight(texture));
        }

        /// <summary>
        /// Only the text changes here. The fraction stays below 1 until ProgressEnd because of the
        /// 5% reserve.
        /// </summary>
        private static void ProgressClosing()
        {
            ProgressText = "Finishing the file";
        }

        private static void ProgressEnd()
        {
            ProgressFraction = 1f;
            ProgressText = "File written";
        }

        /// <summary>
        /// Puts the progress fields back to their initial values, -1 and an empty string.
        /// </summary>
        public static void ProgressReset()
        {
            ProgressFraction = -1f;
            ProgressText = "";
        }

        /// <summary>
        /// Writes one ObjectType block per object category, each with its count and, for most
        /// categories, a PropertyTemplate of defaults. GlobalSettings is always written with Count
        /// 1. Every other block is skipped when its count is zero. Per-object properties written
        /// elsewhere override these defaults.
        /// </summary>
        private void CreateTemplates(FBXNode definitions, int modelCount, int geometryCount, int skeletonCount, int boneCount, int materialCount, int textureCount, int blendShapeKeyCount, int blendShapeCount, int animationCount, int animationCurveCount, int animationCurveNodeCount, int nullObjectCount, int cameraCount, int lightCount)
        {
            var globalSettingsType = definitions.Node("ObjectType");
            globalSettingsType.Property("GlobalSettings");
            globalSettingsType.Node("Count").Property(1);
            if (modelCount > 0)
            {
                var modelType = definitions.Node("ObjectType");
                modelType.Property("Model");
                modelType.Node("Count").Property(modelCount);
                var template = modelType.Node("PropertyTemplate");
                template.Property("FbxNode");
                var properties = template.Node("Properties70");
                properties.Node("P").Property("QuaternionInterpolate").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationOffset").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("RotationPivot").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("ScalingOffset").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("ScalingPivot").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("TranslationActive").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("TranslationMin").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("TranslationMax").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("TranslationMinX").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("TranslationMinY").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("TranslationMinZ").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("TranslationMaxX").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("TranslationMaxY").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("TranslationMaxZ").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationOrder").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationSpaceForLimitOnly").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationStiffnessX").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("RotationStiffnessY").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("RotationStiffnessZ").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("AxisLen").Property("double").Property("Number").Property("").Property(10d);
                properties.Node("P").Property("PreRotation").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("PostRotation").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("RotationActive").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationMin").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("RotationMax").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("RotationMinX").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationMinY").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationMinZ").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationMaxX").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationMaxY").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationMaxZ").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("InheritType").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("ScalingActive").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("ScalingMin").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("ScalingMax").Property("Vector3D").Property("Vector").Property("").Property(1d).Property(1d).Property(1d);
                properties.Node("P").Property("ScalingMinX").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("ScalingMinY").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("ScalingMinZ").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("ScalingMaxX").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("ScalingMaxY").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("ScalingMaxZ").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("GeometricTranslation").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("GeometricRotation").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("GeometricScaling").Property("Vector3D").Property("Vector").Property("").Property(1d).Property(1d).Property(1d);
                properties.Node("P").Property("MinDampRangeX").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MinDampRangeY").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MinDampRangeZ").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MaxDampRangeX").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MaxDampRangeY").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MaxDampRangeZ").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MinDampStrengthX").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MinDampStrengthY").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MinDampStrengthZ").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MaxDampStrengthX").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MaxDampStrengthY").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("MaxDampStrengthZ").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("PreferedAngleX").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("PreferedAngleY").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("PreferedAngleZ").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("LookAtProperty").Property("object").Property("").Property("");
                properties.Node("P").Property("UpVectorProperty").Property("object").Property("").Property("");
                properties.Node("P").Property("Show").Property("bool").Property("").Property("").Property(1);
                properties.Node("P").Property("NegativePercentShapeSupport").Property("bool").Property("").Property("").Property(1);
                properties.Node("P").Property("DefaultAttributeIndex").Property("int").Property("Integer").Property("").Property(-1);
                properties.Node("P").Property("Freeze").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("LODBox").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("Lcl Translation").Property("Lcl Translation").Property("").Property("A").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("Lcl Rotation").Property("Lcl Rotation").Property("").Property("A").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("Lcl Scaling").Property("Lcl Scaling").Property("").Property("A").Property(1d).Property(1d).Property(1d);
                properties.Node("P").Property("Visibility").Property("Visibility").Property("").Property("A").Property(1d);
                properties.Node("P").Property("Visibility Inheritance").Property("Visibility Inheritance").Property("").Property("").Property(1);
            }
            // Lights and cameras share one NodeAttribute block, which carries the light template.
            var lightAndCameraCount = cameraCount + lightCount;
            if (lightAndCameraCount > 0)
            {
                var attributeType = definitions.Node("ObjectType");
                attributeType.Property("NodeAttribute");
                attributeType.Node("Count").Property(lightAndCameraCount);
                var template = attributeType.Node("PropertyTemplate");
                template.Property("FbxLight");
                var properties = template.Node("Properties70");
                properties.Node("P").Property("Color").Property("Color").Property("").Property("A").Property(1d).Property(1d).Property(1d);
                properties.Node("P").Property("LightType").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("CastLightOnObject").Property("bool").Property("").Property("").Property(1);
                properties.Node("P").Property("DrawVolumetricLight").Property("bool").Property("").Property("").Property(1);
                properties.Node("P").Property("DrawGroundProjection").Property("bool").Property("").Property("").Property(1);
                properties.Node("P").Property("DrawFrontFacingVolumetricLight").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("Intensity").Property("Number").Property("").Property("A").Property(100d);
                properties.Node("P").Property("InnerAngle").Property("Number").Property("").Property("A").Property(0d);
                properties.Node("P").Property("OuterAngle").Property("Number").Property("").Property("A").Property(45d);
                properties.Node("P").Property("Fog").Property("Number").Property("").Property("A").Property(50d);
                properties.Node("P").Property("DecayType").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("DecayStart").Property("Number").Property("").Property("A").Property(0d);
                properties.Node("P").Property("FileName").Property("KString").Property("").Property("").Property("");
                properties.Node("P").Property("EnableNearAttenuation").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("NearAttenuationStart").Property("Number").Property("").Property("A").Property(0d);
                properties.Node("P").Property("NearAttenuationEnd").Property("Number").Property("").Property("A").Property(0d);
                properties.Node("P").Property("EnableFarAttenuation").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("FarAttenuationStart").Property("Number").Property("").Property("A").Property(0d);
                properties.Node("P").Property("FarAttenuationEnd").Property("Number").Property("").Property("A").Property(0d);
                properties.Node("P").Property("CastShadows").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("ShadowColor").Property("Color").Property("").Property("A").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("AreaLightShape").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("LeftBarnDoor").Property("Float").Property("").Property("A").Property(20d);
                properties.Node("P").Property("RightBarnDoor").Property("Float").Property("").Property("A").Property(20d);
                properties.Node("P").Property("TopBarnDoor").Property("Float").Property("").Property("A").Property(20d);
                properties.Node("P").Property("BottomBarnDoor").Property("Float").Property("").Property("A").Property(20d);
                properties.Node("P").Property("EnableBarnDoor").Property("Bool").Property("").Property("A").Property(0);
            }
            // Geometry counts both meshes and blend shape keys, because CreateDeformersRecursively
            // writes one Shape geometry per key.
            var geometryTotal = geometryCount + blendShapeKeyCount;
            if (geometryTotal > 0)
            {
                var geometryType = definitions.Node("ObjectType");
                geometryType.Property("Geometry");
                geometryType.Node("Count").Property(geometryTotal);
                var template = geometryType.Node("PropertyTemplate");
                template.Property("FbxMesh");
                var properties = template.Node("Properties70");
                properties.Node("P").Property("Color").Property("ColorRGB").Property("Color").Property("").Property(0.8).Property(0.8).Property(0.8);
                properties.Node("P").Property("BBoxMin").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("BBoxMax").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("Primary Visibility").Property("bool").Property("").Property("").Property(1);
                properties.Node("P").Property("Casts Shadows").Property("bool").Property("").Property("").Property(1);
                properties.Node("P").Property("Receive Shadows").Property("bool").Property("").Property("").Property(1);
            }
            // A second NodeAttribute block covers bones and null nodes with the null template.
            var nullTotal = boneCount + nullObjectCount;
            if (nullTotal > 0)
            {
                var nullType = definitions.Node("ObjectType");
                nullType.Property("NodeAttribute");
                nullType.Node("Count").Property(nullTotal);
                var template = nullType.Node("PropertyTemplate");
                template.Property("FbxNull");
                var properties = template.Node("Properties70");
                properties.Node("P").Property("Color").Property("ColorRGB").Property("Color").Property("").Property(0.8).Property(0.8).Property(0.8);
                properties.Node("P").Property("Size").Property("double").Property("Number").Property("").Property(100d);
                properties.Node("P").Property("LimbLength").Property("double").Property("Number").Property("H").Property(1d);
            }
            // One Pose per skeleton, taking skeletonCount as the number of BindPose objects.
            if (skeletonCount > 0)
            {
                var poseType = definitions.Node("ObjectType");
                poseType.Property("Pose");
                poseType.Node("Count").Property(skeletonCount);
            }
            // The deformer count adds skin deformers with clusters and blend shape deformers with
            // channels, through the four counts from the context.
            var deformerTotal = boneCount + skeletonCount + blendShapeCount + blendShapeKeyCount;
            if (deformerTotal > 0)
            {
                var deformerType = definitions.Node("ObjectType");
                deformerType.Property("Deformer");
                deformerType.Node("Count").Property(deformerTotal);
            }
            if (materialCount > 0)
            {
                var materialType = definitions.Node("ObjectType");
                materialType.Property("Material");
                materialType.Node("Count").Property(materialCount);
                var template = materialType.Node("PropertyTemplate");
                template.Property("FbxSurfacePhong");
                var properties = template.Node("Properties70");
                properties.Node("P").Property("ShadingModel").Property("KString").Property("").Property("").Property("Phong");
                properties.Node("P").Property("MultiLayer").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("EmissiveColor").Property("Color").Property("").Property("A").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("EmissiveFactor").Property("Number").Property("").Property("A").Property(1d);
                properties.Node("P").Property("AmbientColor").Property("Color").Property("").Property("A").Property(0.2).Property(0.2).Property(0.2);
                properties.Node("P").Property("AmbientFactor").Property("Number").Property("").Property("A").Property(1d);
                properties.Node("P").Property("DiffuseColor").Property("Color").Property("").Property("A").Property(0.8).Property(0.8).Property(0.8);
                properties.Node("P").Property("DiffuseFactor").Property("Number").Property("").Property("A").Property(1d);
                properties.Node("P").Property("Bump").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("NormalMap").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("BumpFactor").Property("double").Property("Number").Property("").Property(1d);
                properties.Node("P").Property("TransparentColor").Property("Color").Property("").Property("A").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("TransparencyFactor").Property("Number").Property("").Property("A").Property(0d);
                properties.Node("P").Property("DisplacementColor").Property("ColorRGB").Property("Color").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("DisplacementFactor").Property("double").Property("Number").Property("").Property(1d);
                properties.Node("P").Property("VectorDisplacementColor").Property("ColorRGB").Property("Color").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("VectorDisplacementFactor").Property("double").Property("Number").Property("").Property(1d);
            }
            // Texture and video counts include the objects added by the write-back plan, so the
            // templates cover those as well.
            if (textureCount + WriteBackTextureCount > 0)
            {
                var textureType = definitions.Node("ObjectType");
                textureType.Property("Texture");
                textureType.Node("Count").Property(textureCount + WriteBackTextureCount);
                var template = textureType.Node("PropertyTemplate");
                template.Property("FbxFileTexture");
                var properties = template.Node("Properties70");
                properties.Node("P").Property("TextureTypeUse").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("Texture alpha").Property("Number").Property("").Property("A").Property(1d);
                properties.Node("P").Property("CurrentMappingType").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("WrapModeU").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("WrapModeV").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("UVSwap").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("PremultiplyAlpha").Property("bool").Property("").Property("").Property(1);
                properties.Node("P").Property("Translation").Property("Vector").Property("").Property("A").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("Rotation").Property("Vector").Property("").Property("A").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("Scaling").Property("Vector").Property("").Property("A").Property(1d).Property(1d).Property(1d);
                properties.Node("P").Property("TextureRotationPivot").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("TextureScalingPivot").Property("Vector3D").Property("Vector").Property("").Property(0d).Property(0d).Property(0d);
                properties.Node("P").Property("CurrentTextureBlendMode").Property("enum").Property("").Property("").Property(1);
                properties.Node("P").Property("UVSet").Property("KString").Property("").Property("").Property("default");
                properties.Node("P").Property("UseMaterial").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("UseMipMap").Property("bool").Property("").Property("").Property(0);
            }
            if (textureCount + WriteBackVideoCount > 0)
            {
                var videoType = definitions.Node("ObjectType");
                videoType.Property("Video");
                videoType.Node("Count").Property(textureCount + WriteBackVideoCount);
                var template = videoType.Node("PropertyTemplate");
                template.Property("FbxVideo");
                var properties = template.Node("Properties70");
                properties.Node("P").Property("ImageSequence").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("ImageSequenceOffset").Property("int").Property("Integer").Property("").Property(0);
                properties.Node("P").Property("FrameRate").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("LastFrame").Property("int").Property("Integer").Property("").Property(0);
                properties.Node("P").Property("Width").Property("int").Property("Integer").Property("").Property(0);
                properties.Node("P").Property("Height").Property("int").Property("Integer").Property("").Property(0);
                properties.Node("P").Property("Path").Property("KString").Property("XRefUrl").Property("").Property("");
                properties.Node("P").Property("StartFrame").Property("int").Property("Integer").Property("").Property(0);
                properties.Node("P").Property("StopFrame").Property("int").Property("Integer").Property("").Property(0);
                properties.Node("P").Property("PlaySpeed").Property("double").Property("Number").Property("").Property(0d);
                properties.Node("P").Property("Offset").Property("KTime").Property("Time").Property("").Property(0L);
                properties.Node("P").Property("InterlaceMode").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("FreeRunning").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("Loop").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("AccessMode").Property("enum").Property("").Property("").Property(0);
            }
            // Each written animation gets exactly one stack and one layer in CreateAnimation, so
            // both blocks use animationCount.
            if (animationCount > 0)
            {
                var animationStackType = definitions.Node("ObjectType").Property("AnimationStack");
                animationStackType.Node("Count").Property(animationCount);
                var properties = animationStackType.Node("PropertyTemplate").Property("FbxAnimStack").Node("Properties70");
                properties.Node("P").Property("Description").Property("KString").Property("").Property("").Property("");
                properties.Node("P").Property("LocalStart").Property("KTime").Property("Time").Property("").Property(0L);
                properties.Node("P").Property("LocalStop").Property("KTime").Property("Time").Property("").Property(0L);
                properties.Node("P").Property("ReferenceStart").Property("KTime").Property("Time").Property("").Property(0L);
                properties.Node("P").Property("ReferenceStop").Property("KTime").Property("Time").Property("").Property(0L);
            }
            if (animationCount > 0)
            {
                var animationLayerType = definitions.Node("ObjectType").Property("AnimationLayer");
                animationLayerType.Node("Count").Property(animationCount);
                var properties = animationLayerType.Node("PropertyTemplate").Property("FbxAnimLayer").Node("Properties70");
                properties.Node("P").Property("Weight").Property("Number").Property("").Property("A").Property(100d);
                properties.Node("P").Property("Mute").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("Solo").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("Lock").Property("bool").Property("").Property("").Property(0);
                properties.Node("P").Property("Color").Property("ColorRGB").Property("Color").Property("").Property(0.8).Property(0.8).Property(0.8);
                properties.Node("P").Property("BlendMode").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("RotationAccumulationMode").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("ScaleAccumulationMode").Property("enum").Property("").Property("").Property(0);
                properties.Node("P").Property("BlendModeBypass").Property("ULongLong").Property("").Property("").Property(0L);
            }
            if (animationCurveNodeCount > 0)
            {
                var curveNodeType = definitions.Node("ObjectType").Property("AnimationCurveNode");
                curveNodeType.Node("Count").Property(animationCurveNodeCount);
                curveNodeType.Node("PropertyTemplate").Property("FbxAnimCurveNode").Node("Properties70").Node("P").Property("d").Property("Compound").Property("").Property("");
            }
            if (animationCurveCount > 0)
            {
                definitions.Node("ObjectType").Property("AnimationCurve").Node("Count").Property(animationCurveCount);
            }
        }

        /// <summary>
        /// Used for the header's Creator node. When a version is set the result is the name, a
        /// space and the version; otherwise it is the name alone.
        /// </summary>
        public static string CreatorLabel()
        {
            if (!string.IsNullOrEmpty(CreatorVersion))
            {
                return CreatorName + " " + CreatorVersion;
            }
            return CreatorName;
        }

        /// <summary>
        /// These settings are static, so they apply to every later export until they are changed
        /// again or ResetSceneSettings runs.
        /// </summary>
        public static void SetSourceUnits(double cmPerUnit)
        {
            // Zero, negative, NaN or infinite input falls back to 1 cm per unit.
            if (cmPerUnit <= 0d || double.IsNaN(cmPerUnit) || double.IsInfinity(cmPerUnit))
            {
                cmPerUnit = 1d;
            }
            UnitScaleFactorOut = cmPerUnit;
            // Positions are written in centimetres. For example, with 100 cm per unit (metres),
            // ScaleFactor is 1. With the default of 1 cm per unit, it is 100.
            ScaleFactor = 100d / cmPerUnit;
        }

        /// <summary>
        /// Restores the same defaults the static fields are initialized with, and sets the material
        /// mapper's texture extension to png.
        /// </summary>
        public static void ResetSceneSettings()
        {
            UnitScaleFactorOut = 1d;
            ScaleFactor = 100d;
            TimeModeOut = 3;
            CustomFrameRateOut = -1d;
            OmitIdentityRoot = false;
            TriLibExporter.Mappers.ExporterMaterialMapper.TextureExtensionOut = "png";
        }

        /// <summary>
        /// Decides, once per export, whether the root is left out and its children are written as
        /// top-level models. The checks run in a fixed order and the first failing one becomes the
        /// reason in LastRootReport. For example, an untransformed root with two mesh children, no
        /// animation and no bones is omitted.
        /// </summary>
        private void DecideOmitRoot(AssetWriterContext assetWriterContext, bool hasAnimation)
        {
            _rootModel = assetWriterContext.RootModel;
            _omitRoot = false;
            if (!OmitIdentityRoot)
            {
                LastRootReport = "root written (omit off)";
                return;
            }
            var root = _rootModel;
            string reason = null;
            if (root == null)
            {
                reason = "no root";
            }
            else if (root.GeometryGroup != null || root.Light != null || root.Camera != null || root.IsBone)
            {
                reason = "root carries content";
            }
            else if (root.Children == null || root.Children.Count == 0)
            {
                reason = "root has no children";
            }
            else if (hasAnimation)
            {
                reason = "scene is animated";
            }
            else if (!Identity(root))
            {
                reason = "root transform is not identity";
            }
            else if (AnySkin(root))
            {
                reason = "scene is skinned";
            }
            // The root is omitted only when every check passed: it holds no content, it has
            // children, the scene has no animation, its transform is identity, and there is no
            // skinning.
            _omitRoot = reason == null;
            LastRootReport = _omitRoot ? "root '" + root.Name + "' omitted (identity wrapper)" : "root written (" + reason + ")";
        }

        /// <summary>
        /// For example, a position of (0, 0, 1e-7) has a squared length of 1e-14, which is below
        /// 1e-12 and passes.
        /// </summary>
        private static bool Identity(Objects.Model model)
        {
            // Tolerances are about 1e-6 for position length, 0.001 degrees for rotation, and about
            // 1e-5 for scale deviation.
            return model.LocalPosition.sqrMagnitude < 1e-12f
                && Quaternion.Angle(model.LocalRotation, Quaternion.identity) < 0.001f
                && (model.LocalScale - Vector3.one).sqrMagnitude < 1e-10f;
        }

        /// <summary>
        /// Depth-first search that stops at the first model that either has bones or is a bone.
        /// </summary>
        private static bool AnySkin(Objects.Model model)
        {
            if (model.Bones != null && model.Bones.Count > 0)
            {
                return true;
            }
            if (model.IsBone)
            {
                return true;
            }
            if (model.Children != null)
            {
                foreach (var child in model.Children)
                {
                    if (AnySkin(child))
                    {
                        return true;
                    }
                }
            }
            return false;
        }

        private Objects.Model ConnectionParent(Objects.Model parent)
        {
            // With the root omitted, its children connect straight to the scene root (null means
            // RootNode).
            if (!_omitRoot || parent != _rootModel)
            {
                return parent;
            }
            return null;
        }

        /// <summary>
        /// Zero without a plan, so the definitions and templates do not change when no write-back
        /// is active.
        /// </summary>
        private int WriteBackTextureCount
        {
            get
            {
                if (_writeBackPlan == null)
                {
                    return 0;
                }
                return _writeBackPlan.TextureCount;
            }
        }

        private int WriteBackVideoCount
        {
            get
            {
                if (_writeBackPlan == null)
                {
                    return 0;
                }
                return _writeBackPlan.VideoCount;
            }
        }

        /// <summary>
        /// Collects each distinct material once (by reference) with the canonical names of the
        /// properties it has textures for, and asks the active write-back to plan. Returns null
        /// when no write-back is active or when planning throws; in that case a warning is logged
        /// and the export continues without write-back.
        /// </summary>
        private FbxWriteBackPlan BuildWriteBackPlan(AssetWriterContext assetWriterContext)
        {
            var writeBack = FbxNodeWriteBack.Active;
            if (writeBack == null)
            {
                return null;
            }
            try
            {
                var materials = new List<FbxWriteBackMaterial>();
                var seen = new HashSet<Objects.Material>();
                if (assetWriterContext.MaterialMapping != null)
                {
                    foreach (var materialKVP in assetWriterContext.MaterialMapping)
                    {
                        var material = materialKVP.Value;
                        if (material != null && seen.Add(material))
                        {
                            var writeBackMaterial = new FbxWriteBackMaterial();
                            writeBackMaterial.Source = material;
                            writeBackMaterial.Name = material.Name ?? "";
                            if (material.Textures != null)
                            {
                                foreach (var textureKVP in material.Textures)
                                {
                                    // The canonical name comes from GetPropertyName, the same
                                    // mapping CreateConnections uses, so planned and written
                                    // property names agree.
                                    writeBackMaterial.WrittenCanonical.Add(FbxWriteBackPlanner.Canonical(GetPropertyName(textureKVP)));
                                }
                            }
                            materials.Add(writeBackMaterial);
                        }
                    }
                }
                return writeBack.BuildPlan(materials);
            }
            catch (Exception exception)
            {
                Debug.LogWarning("[FbxNodeWriteBack] Could not plan the write-back, exporting without it: " + exception.Message);
                return null;
            }
        }

        /// <summary>
        /// Copies the material IDs registered by CreateMaterials into the plan, then writes the
        /// planned objects. GetNextUniqueID is passed in so write-back objects draw from the same
        /// ID sequence as everything else.
        /// </summary>
        private void WriteBackObjects(AssetWriterContext assetWriterContext, FBXNode objects)
        {
            // No write-back objects means no material IDs are assigned. Connections are still
            // written while a plan exists.
            if (_writeBackPlan == null || _writeBackPlan.Objects.Count == 0)
            {
                return;
            }
            for (var i = 0; i < _writeBackPlan.Materials.Count; i++)
            {
                var writeBackMaterial = _writeBackPlan.Materials[i];
                if (writeBackMaterial.Source is Objects.ObjectBase source && _uniqueIDs.TryGetValue(source, out var materialID))
                {
                    writeBackMaterial.Id = materialID;
                }
            }
            FbxRawNodeWriter.WriteObjects(objects, _writeBackPlan, assetWriterContext.Options.ExportAsASCII, GetNextUniqueID);
        }

        /// <summary>
        /// Writes the planned links, then tells the active write-back that the plan was used.
        /// </summary>
        private void WriteBackConnections(FBXNode connections)
        {
            if (_writeBackPlan == null)
            {
                return;
            }
            FbxRawNodeWriter.WriteConnections(connections, _writeBackPlan);
            var writeBack = FbxNodeWriteBack.Active;
            if (writeBack != null)
            {
                writeBack.Finished(_writeBackPlan);
            }
            // The plan is cleared after connections are written, so a later export must build its
            // own plan.
            _writeBackPlan = null;
        }

        /// <summary>
        /// Only GetNextUniqueID advances this counter.
        /// </summary>
        private long _uniqueID = 100000;

        // null when no write-back is active for this export. Rebuilt every SaveToStream.
        private JalnoNor.Export.FbxWriteBackPlan _writeBackPlan;

        /// <summary>
        /// Set by DecideOmitRoot at the start of each export and read by CreateModelsRecursively,
        /// CreateConnections and ConnectionParent.
        /// </summary>
        private bool _omitRoot;

        private Objects.Model _rootModel;

        /// <summary>
        /// Curve node ID to animation layer ID, written as OO links.
        /// </summary>
        private Dictionary<long, long> _animationCurveNodesToAnimLayers;

        /// <summary>
        /// Curve node ID to the model ID and transform property it drives.
        /// </summary>
        private Dictionary<long, PropertyConnection> _animationCurveNodesToModels;

        /// <summary>
        /// Curve node ID to the blend shape channel ID and its DeformPercent property.
        /// </summary>
        private Dictionary<long, PropertyConnection> _animationCurveNodesToSubDeformers;

        /// <summary>
        /// Curve ID to its curve node ID and channel name, such as d|X.
        /// </summary>
        private Dictionary<long, PropertyConnection> _animationCurveToNodes;

        private Dictionary<long, long> _animationLayerToAnimStacks;

        /// <summary>
        /// Deformer ID to geometry group. The group's own ID is resolved when connections are
        /// written.
        /// </summary>
        private Dictionary<long, Objects.GeometryGroup> _deformerGeometries;

        private Dictionary<Objects.ObjectBase, long> _deformers;

        /// <summary>
        /// Attribute ID to the model that owns it.
        /// </summary>
        private Dictionary<long, Objects.ObjectBase> _nodeAttributes;

        /// <summary>
        /// Scene object to its written ID. It holds models, geometry groups, materials, textures
        /// and blend shapes, each registered once.
        /// </summary>
        private Dictionary<Objects.ObjectBase, long> _uniqueIDs;

        /// <summary>
        /// Shape geometry ID to blend shape channel ID.
        /// </summary>
        private Dictionary<long, long> _shapeDeformers;

        /// <summary>
        /// Skin cluster ID to bone model.
        /// </summary>
        private Dictionary<long, Objects.Model> _subDeformers;

        /// <summary>
        /// Cluster or channel ID to its parent deformer ID.
        /// </summary>
        private Dictionary<long, long> _subDeformersDeformers;

        /// <summary>
        /// Texture to its Video ID, filled in CreateTextures.
        /// </summary>
        private Dictionary<Objects.ObjectBase, long> _videos;

        /// <summary>
        /// Packed edge key to record, for the mesh currently being written only.
        /// </summary>
        private Dictionary<long, EdgeRecord> _edgeMap;

        /// <summary>
        /// Records in first-seen order, which sets the order of both the Edges and Smoothing
        /// arrays.
        /// </summary>
        private List<EdgeRecord> _edgeOrder;

        private Vector3[] _edgeNormals;

        /// <summary>
        /// These three lists run in parallel: entry i of each describes the same corner of the
        /// polygon loop under construction.
        /// </summary>
        private readonly List<int> _edgePolyCp = new List<int>(8);

        private readonly List<int> _edgePolyOrig = new List<int>(8);

        private readonly List<int> _edgePolyPvi = new List<int>(8);

        public FBXWriter()
        {
        }

        /// <summary>
        /// Target of an OP connection: the object ID and the property name on that object.
        /// </summary>
        private struct PropertyConnection
        {
            public PropertyConnection(long id, string property)
            {
                ID = id;
                Property = property;
            }

            public long ID;
            public string Property;
        }
        /// <summary>
        /// Multiplies positions, translations, bind positions and some light and camera values.
        /// SetSourceUnits sets it to 100 divided by the centimetres per unit.
        /// </summary>
        public static double ScaleFactor = 100d;
        public static string[] Extensions { get; } = { "fbx" };

        /// <summary>
        /// volatile lets a reader on another thread see the latest value without locking.
        /// </summary>
        public static volatile float ProgressFraction = -1f;

        public static volatile string ProgressText = "";

        /// <summary>
        /// Written into GlobalSettings as both the unit scale factor and its original value.
        /// </summary>
        public static double UnitScaleFactorOut = 1d;

        /// <summary>
        /// Default 3, the same value as eFRAMES60.
        /// </summary>
        public static int TimeModeOut = 3;

        public static double CustomFrameRateOut = -1d;

        /// <summary>
        /// When false, DecideOmitRoot keeps the root without running any check.
        /// </summary>
        public static bool OmitIdentityRoot = false;

        public static string CreatorName = "JalnoNor";

        public static string CreatorVendor = "AlveRel.com";

        public static string CreatorVersion = "2.0.1";

        // Describes the last export's identity-root decision.
        public static string LastRootReport = "";

        private const long FBX_TC_MILLISECOND = 46186158000L;
        public const string FBXVersionString = "7.3.0";
        /// <summary>
        /// FBXVersionValue is what the header extension writes in its FBXVersion node.
        /// </summary>
        public const int FBXVersionValue = 7300;
        /// <summary>
        /// eDIRECTIONAL, ePOINT and eSPOT hold the values that CreateAttributesRecursively writes
        /// as literals for LightType.
        /// </summary>
        private const int eDIRECTIONAL = 1;
        /// <summary>
        /// eEULER_ZXY equals the RotationOrder literal written for each model.
        /// </summary>
        private const int eEULER_ZXY = 4;
        private const int eFitNone = 0;
        private const int eFRAMES60 = 3;
        /// <summary>
        /// eINHERIT_RSrs equals the InheritType literal written for each model.
        /// </summary>
        private const int eINHERIT_RSrs = 1;
        private const int eInterpolationLinear = 4;
        private const int ePOINT = 0;
        private const int eSPOT = 2;
        private const int eTangentAuto = 256;
        private const int eTangentAutoBreak = 2304;
        private const int eTangentGenericBreak = 2048;
        private const int eVertical = 2;
    }
}
