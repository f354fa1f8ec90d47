using System;
using System.Collections.Generic;
using UnityEngine;
using TriLibCore.Utils;


namespace TriLibCore.Fbx
{
	/// <summary>An array value of a known type, with how it was stored.</summary>
	public class FBXRawArray
	{
		/// <summary>The type letter of the array, as the loader read it.</summary>
		public char Type;
		public int Length;
		public bool Compressed;
	}

	/// <summary>A byte blob. The first bytes are kept even when the blob is too big
	/// to keep, so the formatter can still name what it is.</summary>
	public class FBXRawBlob
	{
		public byte[] Head = new byte[0];
		/// <summary>The full length of the blob.</summary>
		public long Length;
		/// <summary>Null when the blob was too large to keep.</summary>
		public byte[] Data;
	}

	/// <summary>Everything the raw view needs, copied out of the parsed tree.</summary>
	public class FBXRawCapture
	{
		public string Error = "";
		public string Creator = "";
		public string ApplicationVendor = "";
		public string ApplicationName = "";
		public string ApplicationVersion = "";

		public long BlobBytesKept;

		public List<FBXRawObject> Objects = new List<FBXRawObject>();
		public List<FBXRawConnection> Connections = new List<FBXRawConnection>();

		/// <summary>The kind and name of every object the file has, by Id.</summary>
		public Dictionary<long, string> ObjectNames = new Dictionary<long, string>();

		/// <summary>The names of the Models, in the order they were noted.</summary>
		public List<string> ModelOrder = new List<string>();

		/// <summary>How deep the node tree is copied.</summary>
		public const int MaxDepth = 8;

		/// <summary>How many children of one node are copied.</summary>
		public const int MaxChildren = 4000;

		/// <summary>
		/// The hashes are computed once, since nodes are looked up by name hash.
		/// </summary>
		private static readonly long HeaderExtensionHash = HashUtils.GetHash("FBXHeaderExtension");
		private static readonly long CreatorHash = HashUtils.GetHash("Creator");
		private static readonly long SceneInfoHash = HashUtils.GetHash("SceneInfo");
		private static readonly long Properties70Hash = HashUtils.GetHash("Properties70");

		/// <summary>Reads the creator and the original application's vendor, name and version.</summary>
		public void CaptureHeader(FBXNode root)
		{
			try
			{
				FBXNode header = root == null ? null : root.GetNodeByName(HeaderExtensionHash);
				if (header == null) return;
				FBXNode creator = header.GetNodeByName(CreatorHash);
				if (HasValues(creator, 1)) Creator = creator.Properties.GetStringValue(0, false) ?? "";
				FBXNode scene = header.GetNodeByName(SceneInfoHash);
				FBXNode props = scene == null ? null : scene.GetNodeByName(Properties70Hash);
				if (props == null) return;
				foreach (FBXNode p in props)
				{
					// A Properties70 entry keeps its value at index 4, so entries with fewer than
					// five values are skipped.
					if (!HasValues(p, 5)) continue;
					string name = p.Properties.GetStringValue(0, false);
					string value = p.Properties.GetStringValue(4, false) ?? "";
					if (name == "Original|ApplicationVendor") ApplicationVendor = value;
					else if (name == "Original|ApplicationName") ApplicationName = value;
					else if (name == "Original|ApplicationVersion") ApplicationVersion = value;
				}
			}
			catch (Exception e) { Error += "Header: " + e.Message + "\n"; }
		}

		/// <summary>
		/// Every object is named for connection display. Only Texture, LayeredTexture and Video get
		/// a copied node tree.
		/// </summary>
		public void NoteObject(FBXNode node, long objectId, string kind, string name, string objectClass)
		{
			try
			{
				// A repeated Id overwrites the earlier name.
				ObjectNames[objectId] = (kind ?? "?") + "::" + name;
				if (kind == "Model") ModelOrder.Add(name ?? "");
				if (kind != "Texture" && kind != "LayeredTexture" && kind != "Video") return;
				var o = new FBXRawObject();
				o.Id = objectId; o.Kind = kind; o.Name = name ?? ""; o.ObjectClass = objectClass ?? "";
				o.Node = CaptureNode(node, kind, "", 0);
				Objects.Add(o);
			}
			catch (Exception e) { Error += kind + " " + name + ": " + e.Message + "\n"; }
		}

		/// <summary>
		/// Must run after all NoteObject calls, because only connections touching an already-noted
		/// object are kept.
		/// </summary>
		public void CaptureConnections(FBXNode connections)
		{
			try
			{
				if (connections == null || Objects.Count == 0) return;
				var shown = new HashSet<long>();
				for (int i = 0; i < Objects.Count; i++) shown.Add(Objects[i].Id);
				foreach (FBXNode c in connections)
				{
					if (!HasValues(c, 3)) continue;
					long source = c.Properties.GetLongValue(1);
					long destination = c.Properties.GetLongValue(2);
					// A connection is kept if either end is a noted object.
					if (!shown.Contains(source) && !shown.Contains(destination)) continue;
					var conn = new FBXRawConnection();
					conn.Type = c.Properties.GetStringValue(0, false) ?? "";
					conn.Source = source; conn.Destination = destination;
					// Only property connections carry a fourth value, the property name.
					conn.Property = c.Properties.Values.Count > 3 ? (c.Properties.GetStringValue(3, false) ?? "") : "";
					Connections.Add(conn);
				}
			}
			catch (Exception e) { Error += "Connections: " + e.Message + "\n"; }
		}

		public string NameOf(long id)
		{
			string known;
			if (ObjectNames.TryGetValue(id, out known)) return known;
			// Id 0 is shown as the scene root when no object has that Id.
			return id == 0 ? "the scene root" : "object " + id;
		}

		private FBXRawNode CaptureNode(FBXNode node, string kind, string parentName, int depth)
		{
			var copy = new FBXRawNode();
			copy.Name = string.IsNullOrEmpty(node.Name) ? "(unnamed)" : node.Name;
			// The depth-0 object node carries no values of its own in the view, so only deeper
			// nodes are read.
			if (depth > 0)
			{
				copy.Data = FBXRawValueReader.Read(node, copy.Name, depth, this);
				copy.Values = FBXRawValueFormatter.Format(copy.Data);
				for (int i = 0; i < copy.Data.Count; i++)
				{
					FBXRawBlob blob = copy.Data[i] as FBXRawBlob;
					// Arrays and blobs whose data was dropped cannot be written back, so the node
					// is marked read-only.
					if (copy.Data[i] is FBXRawArray || (blob != null && blob.Data == null)) copy.Writable = false;
				}
			}
			if (depth == 1)
			{
				// Depth 1 is judged against the child names, depth 2 under a property block
				// against the property names, and anything deeper is always flagged as not read.
				copy.NotRead = !FBXRawKnownNames.IsKnownChild(kind, copy.Name);
			}
			else if (depth == 2 && (parentName == "Properties70" || parentName == "Properties60"))
			{
				string propName = HasValues(node, 1) ? node.Properties.GetStringValue(0, false) : null;
				copy.NotRead = !FBXRawKnownNames.IsKnownProperty(kind, propName);
			}
			else if (depth >= 2)
			{
				copy.NotRead = true;
			}
			// Nodes deeper than MaxDepth are copied without their children.
			if (node.HasSubNodes && depth < MaxDepth)
			{
				int count = 0;
				foreach (FBXNode child in node)
				{
					// After MaxChildren children, one placeholder node gives the remaining count.
					// With 4005 children it reads "... 5 more".
					if (count++ >= MaxChildren)
					{
						var more = new FBXRawNode();
						more.Name = "... " + (node.Children.Count - MaxChildren) + " more";
						more.Writable = false;
						copy.Children.Add(more);
						break;
					}
					copy.Children.Add(CaptureNode(child, kind, copy.Name, depth + 1));
				}
			}
			return copy;
		}

		/// <summary>
		/// True only when the node, its property list and its values all exist and there are at
		/// least this many values.
		/// </summary>
		private static bool HasValues(FBXNode node, int atLeast)
		{
			return node != null && node.Properties != null && node.Properties.Values != null && node.Properties.Values.Count >= atLeast;
		}
	}
}
