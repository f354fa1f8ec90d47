using UnityEngine;
using TriLibCore.Fbx;
using TriLibExporter.Fbx.Writer;

namespace JalnoNor.Export
{
    /// <summary>
    /// Turns captured nodes back into writable ones, ids mapped, children in order.
    ///
    /// Done value by value rather than against names and types:
    /// - The same approach must be able to hold any file, without a listing of node types.
    /// - Ids are opaque to the writer; the only requirement is that connections and
    ///   objects agree, which the map guarantees.
    /// </summary>
    public static class FbxRawNodeWriter
    {
        /// <summary>Writes the objects section.</summary>
        public static void WriteObjects(FBXNode objects, FbxWriteBackPlan plan, bool ascii, System.Func<long> nextId)
        {
            if (objects == null || plan == null) return;
            for (int i = 0; i < plan.Objects.Count; i++)
            {
                FBXRawObject o = plan.Objects[i];
                long id = nextId();
                // The old id is mapped to the new one before the children are written, so
                // WriteConnections can resolve every object written here; objects that were not
                // written have no entry and their links are dropped.
                plan.NewIds[o.Id] = id;

                FBXNode n = objects.Node(o.Kind).Property(id).Property(o.Kind + "::" + o.Name).Property(o.ObjectClass ?? "");
                // A captured object with no body is still declared with its id, name and class, so
                // the links that point at it stay valid.
                if (o.Node == null) continue;

                for (int c = 0; c < o.Node.Children.Count; c++) WriteNode(n, o.Node.Children[c], ascii, plan);
            }
        }

        /// <summary>Writes the connections section: the internal links first, then the material links.</summary>
        public static void WriteConnections(FBXNode connections, FbxWriteBackPlan plan)
        {
            if (connections == null || plan == null) return;
            for (int i = 0; i < plan.Internal.Count; i++)
            {
                FBXRawConnection c = plan.Internal[i];
                // An internal link is written only when both ends were given new ids in this
                // export.
                if (!plan.NewIds.TryGetValue(c.Source, out long s) || !plan.NewIds.TryGetValue(c.Destination, out long d)) continue;
                connections.Comment(plan.Raw.NameOf(c.Source) + ", " + plan.Raw.NameOf(c.Destination));
                FBXNode node = connections.Node("C").PlainStringProperty(string.IsNullOrEmpty(c.Type) ? "OO" : c.Type).Property(s).Property(d);
                if (!string.IsNullOrEmpty(c.Property)) node.PlainStringProperty(c.Property);
            }
            for (int i = 0; i < plan.Links.Count; i++)
            {
                FbxWriteBackLink l = plan.Links[i];
                // An id of 0 means the material has no id in the written file, so it cannot be
                // linked to.
                if (l.Material == null || l.Material.Id == 0) continue;
                if (!plan.NewIds.TryGetValue(l.Texture.Id, out long s)) continue;
                connections.Comment(l.Texture.Kind + "::" + l.Texture.Name + ", Material::" + l.Material.Name);
                // Property "" is the material's own input slot.
                FBXNode node = connections.Node("C").PlainStringProperty(l.Type).Property(s).Property(l.Material.Id);
                if (!string.IsNullOrEmpty(l.Property)) node.PlainStringProperty(l.Property);
            }
        }

        /// <summary>One node: its values, then its children.</summary>
        private static void WriteNode(FBXNode parent, FBXRawNode r, bool ascii, FbxWriteBackPlan plan)
        {
            if (r == null) return;
            // Nodes that cannot be written or have no name are counted as skipped, and their whole
            // subtree is dropped with them.
            if (!r.Writable || string.IsNullOrEmpty(r.Name) || r.Name == "(unnamed)") { plan.SkippedNodes++; return; }
            FBXNode n = parent.Node(r.Name);
            for (int i = 0; i < r.Data.Count; i++) WriteValue(n, r.Data[i], ascii);
            for (int c = 0; c < r.Children.Count; c++) WriteNode(n, r.Children[c], ascii, plan);
            // A node with no values and no children is written explicitly as empty, so it still
            // appears in the file.
            if (r.Data.Count == 0 && r.Children.Count == 0) n.Empty();
        }

        /// <summary>One value, by what it is.</summary>
        private static void WriteValue(FBXNode n, object v, bool ascii)
        {
            // Only ASCII output escapes strings; binary output stores them unchanged.
            if (v is string s) { n.PlainStringProperty(ascii ? FBXRawValueReader.Escape(s) : s); return; }
            if (v is FBXRawName name) { n.Property(name.Text); return; }
            if (v is bool b) { n.Property(b); return; }
            if (v is int i) { n.Property(i); return; }
            if (v is long l) { n.Property(l); return; }
            if (v is float f) { n.Property(f); return; }
            if (v is double dd) { n.Property(dd); return; }
            // A value of a type not listed here, or a blob with no data, is silently left out,
            // which shortens the node's value list.
            if (v is FBXRawBlob blob && blob.Data != null) { n.RawProperty(blob.Data); return; }
        }
    }
}
