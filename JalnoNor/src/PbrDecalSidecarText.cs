/*
 * Writes a list of decals out as key=value text and reads such text back into a list of decals.
 * ToText writes a format marker and decalCount, then one block of keys per decal under a
 * "decal.i." prefix, and Parse reads the same keys back from the map built by PbrDecalKv.Map. Keys
 * written here must match the keys Parse and ReadRecord look up, or the values are lost on load. A
 * SkeletonRecord held as generatorState by several decals is written once, under the first decal
 * that holds it. Later decals store that decal's index, and Parse turns those indices back into
 * one shared object.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>Plain key=value serialization of every decal's transform + per-decal style.</summary>
public static class PbrDecalSidecarText
{
    public static string ToText(List<PbrDecalData> list)
    {
        StringBuilder sb = new StringBuilder();
        PbrDecalKv.Line(sb, "decalFormat", "1");
        PbrDecalKv.Line(sb, "decalCount", PbrDecalKv.I(list.Count));
        // Records can be shared between decals; dedupe by reference so the text only holds each unique record once.
        Dictionary<SkeletonRecord, int> recIndex = new Dictionary<SkeletonRecord, int>();
        for (int i = 0; i < list.Count; i++)
        {
            PbrDecalData d = list[i];
            // Every per-decal key carries its position in the list, for example index 3 gives
            // "decal.3.id", and Parse rebuilds the same prefixes from 0 to decalCount - 1.
            string k = "decal." + i + ".";
            PbrDecalKv.Line(sb, k + "id", PbrDecalKv.I(d.id));
            PbrDecalKv.Line(sb, k + "name", PbrDecalKv.Esc(d.decalName));
            PbrDecalKv.Line(sb, k + "layer", PbrDecalKv.Esc(d.layerName));
            PbrDecalKv.Line(sb, k + "vorder", PbrDecalKv.I(d.vectorOrder));
            // uname and generator are left out when null or empty; Parse then falls back to "", so
            // a null value comes back as an empty string.
            if (!string.IsNullOrEmpty(d.userName)) PbrDecalKv.Line(sb, k + "uname", PbrDecalKv.Esc(d.userName));
            if (!string.IsNullOrEmpty(d.generator)) PbrDecalKv.Line(sb, k + "generator", PbrDecalKv.Esc(d.generator));
            PbrDecalKv.Line(sb, k + "pos", PbrDecalKv.V(d.localPos));
            PbrDecalKv.Line(sb, k + "normal", PbrDecalKv.V(d.localNormal));
            PbrDecalKv.Line(sb, k + "right", PbrDecalKv.V(d.localRight));
            PbrDecalKv.Line(sb, k + "rot", PbrDecalKv.N(d.rotationDeg));
            PbrDecalKv.Line(sb, k + "w", PbrDecalKv.N(d.width));
            PbrDecalKv.Line(sb, k + "h", PbrDecalKv.N(d.height));
            PbrDecalKv.Line(sb, k + "depth", PbrDecalKv.N(d.depthFactor));
            PbrDecalKv.Line(sb, k + "maxAngle", PbrDecalKv.N(d.maxAngleDeg));
            PbrDecalKv.Line(sb, k + "flipX", PbrDecalKv.B(d.flipX));
            PbrDecalKv.Line(sb, k + "flipY", PbrDecalKv.B(d.flipY));
            PbrDecalKv.Line(sb, k + "wrap", PbrDecalKv.I(d.wrapMode));
            PbrDecalKv.Line(sb, k + "wrapLength", PbrDecalKv.N(d.wrapLength));
            PbrDecalKv.Line(sb, k + "opacity", PbrDecalKv.N(d.opacity));
            PbrDecalKv.Line(sb, k + "seeThrough", PbrDecalKv.N(d.seeThrough));
            PbrDecalKv.Line(sb, k + "nineSlice", PbrDecalKv.B(d.nineSlice));
            PbrDecalKv.Line(sb, k + "sliceBorder", PbrDecalKv.N(d.sliceBorder));
            PbrDecalKv.Line(sb, k + "sliceCorner", PbrDecalKv.N(d.sliceCorner));
            // The tint is written as one "r,g,b" value so Parse can read it with the Vector3
            // reader, with alpha kept under its own key.
            PbrDecalKv.Line(sb, k + "tint", PbrDecalKv.N(d.tint.r) + "," + PbrDecalKv.N(d.tint.g) + "," + PbrDecalKv.N(d.tint.b));
            PbrDecalKv.Line(sb, k + "tintA", PbrDecalKv.N(d.tint.a));
            // The channel count comes from channelOn's length, and channelAmount is read at the
            // same indices.
            for (int c = 0; c < d.channelOn.Length; c++)
            {
                PbrDecalKv.Line(sb, k + "ch." + c + ".on", PbrDecalKv.B(d.channelOn[c]));
                PbrDecalKv.Line(sb, k + "ch." + c + ".amt", PbrDecalKv.N(d.channelAmount[c]));
            }
            SkeletonRecord r = d.generatorState as SkeletonRecord;
            // Only skeleton records are serialized; other state types are ignored.
            if (r != null)
            {
                int first;
                // Example: if decals 0 and 2 share one record, decal 0 gets "rec" = "own" plus its
                // fields under "decal.0.rec.", and decal 2 gets "rec" = "0".
                if (recIndex.TryGetValue(r, out first)) PbrDecalKv.Line(sb, k + "rec", PbrDecalKv.I(first));
                else
                {
                    // The value stored is the decal index i, because Parse looks shared records up
                    // by decal index.
                    recIndex[r] = i;
                    PbrDecalKv.Line(sb, k + "rec", "own");
                    WriteRecord(sb, k + "rec.", r);
                }
            }
        }
        return sb.ToString();
    }

    static void WriteRecord(StringBuilder sb, string k, SkeletonRecord r)
    {
        PbrDecalKv.Line(sb, k + "seed", PbrDecalKv.I(r.seed));
        PbrDecalKv.Line(sb, k + "settings", PbrDecalKv.Esc(r.settingsText));
        PbrDecalKv.Line(sb, k + "selectedCount", PbrDecalKv.I(r.selectedCount));
        PbrDecalKv.Line(sb, k + "mainId", PbrDecalKv.I(r.mainId));
        PbrDecalKv.Line(sb, k + "twinId", PbrDecalKv.I(r.twinId));
        PbrDecalKv.Line(sb, k + "fromTrack", PbrDecalKv.B(r.fromTrack));
        PbrDecalKv.Line(sb, k + "trackUid", PbrDecalKv.I(r.trackUid));
        PbrDecalKv.Line(sb, k + "fromFence", PbrDecalKv.B(r.fromFence));
        // Only as many parts as both lists hold are written, so extra entries in the longer list
        // are dropped.
        int np = Mathf.Min(r.partNames.Count, r.selectedTris.Count);
        PbrDecalKv.Line(sb, k + "parts", PbrDecalKv.I(np));
        for (int p = 0; p < np; p++)
        {
            PbrDecalKv.Line(sb, k + "part." + p, PbrDecalKv.Esc(r.partNames[p]));
            PbrDecalKv.Line(sb, k + "tris." + p, PbrDecalKv.JoinInts(r.selectedTris[p]));
        }
        // Fence points and normals are paired the same way, by the shorter of the two lists.
        int nf = Mathf.Min(r.fencePoints.Count, r.fenceNormals.Count);
        PbrDecalKv.Line(sb, k + "fence", PbrDecalKv.I(nf));
        for (int f = 0; f < nf; f++)
        {
            PbrDecalKv.Line(sb, k + "fp." + f, PbrDecalKv.V(r.fencePoints[f]));
            PbrDecalKv.Line(sb, k + "fn." + f, PbrDecalKv.V(r.fenceNormals[f]));
        }
    }
    static SkeletonRecord ReadRecord(Dictionary<string, string> m, string k)
    {
        SkeletonRecord r = new SkeletonRecord();
        // A missing seed keeps the new record's own starting value, while the other fields fall
        // back to 0, false or "".
        r.seed = PbrDecalKv.Int(m, k + "seed", r.seed);
        r.settingsText = PbrDecalKv.S(m, k + "settings", "");
        r.selectedCount = PbrDecalKv.Int(m, k + "selectedCount", 0);
        r.mainId = PbrDecalKv.Int(m, k + "mainId", 0);
        r.twinId = PbrDecalKv.Int(m, k + "twinId", 0);
        r.fromTrack = PbrDecalKv.Bo(m, k + "fromTrack", false);
        r.trackUid = PbrDecalKv.Int(m, k + "trackUid", 0);
        r.fromFence = PbrDecalKv.Bo(m, k + "fromFence", false);
        // The count is clamped to 0..100000, so a negative value reads no parts.
        int np = Mathf.Clamp(PbrDecalKv.Int(m, k + "parts", 0), 0, 100000);
        for (int p = 0; p < np; p++)
        {
            r.partNames.Add(PbrDecalKv.S(m, k + "part." + p, ""));
            string ti;
            // A missing tris key passes "" to the integer-list reader.
            r.selectedTris.Add(PbrDecalKv.Ints(m.TryGetValue(k + "tris." + p, out ti) ? ti : ""));
        }
        int nf = Mathf.Clamp(PbrDecalKv.Int(m, k + "fence", 0), 0, 100000);
        for (int f = 0; f < nf; f++)
        {
            Vector3 pt;
            // A point that cannot be read is skipped, so later points move down one index. A
            // missing normal becomes Vector3.up, which keeps the two lists the same length.
            if (!PbrDecalKv.Vec(m, k + "fp." + f, out pt)) continue;
            Vector3 fn;
            if (!PbrDecalKv.Vec(m, k + "fn." + f, out fn)) fn = Vector3.up;
            r.fencePoints.Add(pt);
            r.fenceNormals.Add(fn);
        }
        return r;
    }

    public static List<PbrDecalData> Parse(string text)
    {
        List<PbrDecalData> list = new List<PbrDecalData>();
        Dictionary<string, string> m = PbrDecalKv.Map(text);
        // Missing or negative counts give an empty list, and the upper clamp limits how far the
        // loop runs.
        int n = Mathf.Clamp(PbrDecalKv.Int(m, "decalCount", 0), 0, 100000);
        // Records are stored by decal index, so a later "rec" value can pick up the record an
        // earlier decal read.
        SkeletonRecord[] parsedRecs = new SkeletonRecord[n];
        for (int i = 0; i < n; i++)
        {
            string k = "decal." + i + ".";
            PbrDecalData d = new PbrDecalData();
            d.id = PbrDecalKv.Int(m, k + "id", 0);
            d.decalName = PbrDecalKv.S(m, k + "name", "");
            d.layerName = PbrDecalKv.S(m, k + "layer", "");
            d.vectorOrder = PbrDecalKv.Int(m, k + "vorder", 0);
            d.userName = PbrDecalKv.S(m, k + "uname", "");
            d.generator = PbrDecalKv.S(m, k + "generator", "");
            Vector3 v;
            // Vectors and scalars that are missing or unreadable keep the values a new
            // PbrDecalData starts with.
            if (PbrDecalKv.Vec(m, k + "pos", out v)) d.localPos = v;
            if (PbrDecalKv.Vec(m, k + "normal", out v)) d.localNormal = v;
            if (PbrDecalKv.Vec(m, k + "right", out v)) d.localRight = v;
            d.rotationDeg = PbrDecalKv.F(m, k + "rot", d.rotationDeg);
            d.width = PbrDecalKv.F(m, k + "w", d.width);
            d.height = PbrDecalKv.F(m, k + "h", d.height);
            d.depthFactor = PbrDecalKv.F(m, k + "depth", d.depthFactor);
            d.maxAngleDeg = PbrDecalKv.F(m, k + "maxAngle", d.maxAngleDeg);
            d.flipX = PbrDecalKv.Bo(m, k + "flipX", d.flipX);
            d.flipY = PbrDecalKv.Bo(m, k + "flipY", d.flipY);
            d.wrapMode = PbrDecalKv.Int(m, k + "wrap", d.wrapMode);
            d.wrapLength = PbrDecalKv.F(m, k + "wrapLength", d.wrapLength);
            d.opacity = PbrDecalKv.F(m, k + "opacity", d.opacity);
            d.seeThrough = PbrDecalKv.F(m, k + "seeThrough", d.seeThrough);
            d.nineSlice = PbrDecalKv.Bo(m, k + "nineSlice", d.nineSlice);
            d.sliceBorder = PbrDecalKv.F(m, k + "sliceBorder", d.sliceBorder);
            d.sliceCorner = PbrDecalKv.F(m, k + "sliceCorner", d.sliceCorner);
            Vector3 tc;
            // The tint only changes when its r,g,b value reads, and alpha then defaults to 1 if
            // tintA is missing.
            if (PbrDecalKv.Vec(m, k + "tint", out tc)) d.tint = new Color(tc.x, tc.y, tc.z, PbrDecalKv.F(m, k + "tintA", 1f));
            for (int c = 0; c < d.channelOn.Length; c++)
            {
                d.channelOn[c] = PbrDecalKv.Bo(m, k + "ch." + c + ".on", d.channelOn[c]);
                d.channelAmount[c] = PbrDecalKv.F(m, k + "ch." + c + ".amt", d.channelAmount[c]);
            }
            string tmp;
            if (m.TryGetValue(k + "rec", out tmp))
            {
                if (tmp == "own") parsedRecs[i] = ReadRecord(m, k + "rec.");
                else
                {
                    int owner;
                    // A reference is only followed when it points to an earlier decal. Otherwise
                    // parsedRecs[i] stays null, and generatorState is set to null.
                    if (int.TryParse(tmp, out owner) && owner >= 0 && owner < i) parsedRecs[i] = parsedRecs[owner];
                }
                d.generatorState = parsedRecs[i];
            }
            // Decals with an empty name are dropped only after their record is stored, so later
            // references to this index still resolve. The list positions can then differ from the
            // key indices.
            if (d.decalName.Length == 0) continue;
            list.Add(d);
        }
        return list;
    }
}
