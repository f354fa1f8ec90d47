// Stand-in for TriLibCore.Fbx.FBXDocument (TriLib FBX reader, not available here).
using System;
using System.Collections.Generic;
using System.IO;
using TriLibCore.Interfaces;

namespace TriLibCore.Fbx
{
    /// <summary>
    /// A whole FBX file: the node tree, its objects by id, its connections, and the raw capture of
    /// the header, objects and connections that the raw view reads.
    /// </summary>
    public class FBXDocument : FBXRootModel
    {
        public const long FBXTimeUnitsPerSecond = 46186158000L;

        public FBXProcessor Processor;
        public FBXNode RootNode;
        public FBXRawCapture RawCapture;
        public Dictionary<long, FBXNode> ObjectNodes = new Dictionary<long, FBXNode>();
        public Dictionary<long, string> ObjectNames = new Dictionary<long, string>();
        public List<FBXRawConnection> Connections = new List<FBXRawConnection>();

        public FBXDocument(Stream stream, string name)
        {
            Document = this;
            Name = name;
            // The constructor only creates these collections and never fills them, so models,
            // animations, materials, meshes and the rest stay empty. TriLib's FBX reader fills
            // them with the file's contents.
            AllModels = new List<IModel>();
            AllAnimations = new List<IAnimation>();
            AllMaterials = new List<IMaterial>();
            AllGeometryGroups = new List<IGeometryGroup>();
            AllTextures = new List<ITexture>();
            AllCameras = new List<ICamera>();
            AllLights = new List<ILight>();
            AllMeshes = new List<IFBXMesh>();
            Processor = new FBXProcessor(this);
            RootNode = Processor.Parse(stream);
            RawCapture = new FBXRawCapture();
            RawCapture.CaptureHeader(RootNode);
            var objects = RootNode.GetNodeByName("Objects");
            if (objects != null)
            {
                foreach (var node in objects)
                {
                    ReadObjectHeader(node, out var id, out var objectName, out var objectClass);
                    ObjectNodes[id] = node;
                    ObjectNames[id] = objectName;
                    RawCapture.NoteObject(node, id, node.Name, objectName, objectClass);
                }
            }
            var connections = RootNode.GetNodeByName("Connections");
            if (connections != null)
            {
                foreach (var node in connections)
                {
                    var properties = node.Properties;
                    if (properties.Values.Count < 3)
                    {
                        continue;
                    }
                    Connections.Add(new FBXRawConnection
                    {
                        Type = properties.GetStringValue(0, false) ?? "",
                        Source = IdOf(properties, 1),
                        Destination = IdOf(properties, 2),
                        Property = properties.Values.Count > 3 ? properties.GetStringValue(3, false) ?? "" : ""
                    });
                }
                RawCapture.CaptureConnections(connections);
            }
        }

        public bool IsASCII => Processor.IsASCII;

        public int Version => Processor.Version;

        public float ConvertFromFBXTime(long time)
        {
            return (float)((double)time / FBXTimeUnitsPerSecond);
        }

        public long ConvertToFBXTime(double seconds)
        {
            return (long)(seconds * FBXTimeUnitsPerSecond);
        }

        /// <summary>
        /// Id, name (without its "Class::" part) and class of an object node. Files of version 6
        /// name objects instead of numbering them; the name's hash is their id.
        /// </summary>
        private static void ReadObjectHeader(FBXNode node, out long id, out string name, out string objectClass)
        {
            var properties = node.Properties;
            var count = properties.Values.Count;
            var numbered = count >= 3 || (count > 0 && !IsText(properties, 0));
            id = IdOf(properties, 0);
            name = count > (numbered ? 1 : 0) ? properties.GetStringValue(numbered ? 1 : 0, false) ?? "" : "";
            objectClass = count > (numbered ? 2 : 1) ? properties.GetStringValue(numbered ? 2 : 1, false) ?? "" : "";
            var separator = name.IndexOf("::", StringComparison.Ordinal);
            if (separator >= 0)
            {
                name = name.Substring(separator + 2);
            }
        }

        private static long IdOf(FBXProperties properties, int index)
        {
            return IsText(properties, index) ? Utils.HashUtils.GetHash(properties.GetStringValue(index, false)) : properties.GetLongValue(index);
        }

        private static bool IsText(FBXProperties properties, int index)
        {
            if (properties.IsASCII)
            {
                var stream = properties.Processor.ActiveASCIIReader.BaseStream;
                var position = properties.Values[index].Position;
                if (position <= 0)
                {
                    return false;
                }
                stream.Position = position - 1;
                return stream.ReadByte() == '"';
            }
            properties.Values[index].GetPropertyData(properties, out var type, out _, out _, out _, out _);
            return type == 'S';
        }
    }
}
