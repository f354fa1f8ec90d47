using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using UnityEngine;

/// Saving and loading a retopo cage, as its own file.
///
/// The format is plain, self-describing TEXT, so a file sitting next to the
/// project can be checked simply by opening it.
///
/// Format (version 1) - one record per line, '#' starts a comment:
///   JALNONOR_RETOPO 1
///   source <path of the model it was drawn over>        (informational)
///   lift <metres the overlay sits above the surface>    (informational)
///   weld <metres, the weld distance in force>           (informational)
///   p <x> <y> <z>   <nx> <ny> <nz>                      one cage corner
///   f <i> <i> [<i>] ...                                  a quad (4) or tri (3), ZERO-based
/// Points are UNLIFTED (on the original surface); the lift is a display thing
/// and is recorded only so a reader can tell what the view offset was.
public static class RetopoSceneFile
{
    public const string Extension = "retopo";

    /// Writes `builder`'s cage to `path`. `lift` is recorded only.
    public static bool Write(RetopoMeshBuilder builder, float lift,
                             string sourceModelPath, string path)
    {
        // Cleared first so a success never reports a failure left over from an earlier call.
        LastError = "";
        if (builder == null || builder.FaceCount == 0 || builder.VertexCount == 0)
        {
            LastError = "The retopo cage is empty - there is nothing to save.";
            return false;
        }
        if (string.IsNullOrEmpty(path))
        {
            LastError = "No file path.";
            return false;
        }

        // The invariant culture keeps the decimal point a '.', so files read back the same on any
        // locale.
        CultureInfo inv = CultureInfo.InvariantCulture;
        // Capacity is only a size estimate; the builder grows if it is too small.
        StringBuilder sb = new StringBuilder(builder.VertexCount * 80 +
                                             builder.FaceCount * 20);
        sb.Append("JALNONOR_RETOPO 1\n");
        sb.Append("# Saved by JalnoNor. Points are UNLIFTED - the lift below is a note,\n");
        sb.Append("# not part of the geometry. Load this back with Load Retopo.\n");
        sb.Append("source ").Append(sourceModelPath == null ? "" : sourceModelPath).Append('\n');
        // The round-trip "R" format writes enough digits for each float to parse back to the same
        // value.
        sb.Append("lift ").Append(lift.ToString("R", inv)).Append('\n');
        sb.Append("weld ").Append(builder.weldDistance.ToString("R", inv)).Append('\n');

        for (int i = 0; i < builder.VertexCount; i++)
        {
            RetopoVertex v = builder.vertices[i];
            sb.Append("p ").Append(v.basePosition.x.ToString("R", inv)).Append(' ')
              .Append(v.basePosition.y.ToString("R", inv)).Append(' ')
              .Append(v.basePosition.z.ToString("R", inv)).Append(' ')
              .Append(v.normal.x.ToString("R", inv)).Append(' ')
              .Append(v.normal.y.ToString("R", inv)).Append(' ')
              .Append(v.normal.z.ToString("R", inv)).Append('\n');
        }

        for (int f = 0; f < builder.FaceCount; f++)
        {
            int[] idx = builder.faces[f].indices;
            // Faces with fewer than three indices are left out, so written face count can be lower
            // than FaceCount.
            if (idx == null || idx.Length < 3)
            {
                continue;
            }
            sb.Append('f');
            for (int k = 0; k < idx.Length; k++)
            {
                // Indices are written as stored, which is zero-based in the file.
                sb.Append(' ').Append(idx[k]);
            }
            sb.Append('\n');
        }

        try
        {
            string dir = Path.GetDirectoryName(path);
            // Missing parent folders are created so a save into a new folder does not fail.
            if (!string.IsNullOrEmpty(dir) && !Directory.Exists(dir))
            {
                Directory.CreateDirectory(dir);
            }
            File.WriteAllText(path, sb.ToString());
            return true;
        }
        catch (Exception e)
        {
            LastError = e.Message;
            Debug.LogWarning("[RetopoSceneFile] Failed to write '" + path + "': " + e.Message);
            return false;
        }
    }

    /// Reads a cage. The returned snapshot's points are UNLIFTED, so applying it
    /// with the current lift puts it back exactly where it was saved.
    /// The recorded source model is left in LastSourceModel.
    public static RetopoSnapshot Read(string path)
    {
        LastError = "";
        // Cleared up front so a failed read does not leave the previous file's source model
        // behind.
        LastSourceModel = "";

        if (string.IsNullOrEmpty(path) || !File.Exists(path))
        {
            LastError = "That retopo file is not there any more.";
            return null;
        }

        string[] lines;
        try
        {
            lines = File.ReadAllLines(path);
        }
        catch (Exception e)
        {
            LastError = e.Message;
            return null;
        }

        // Only the magic word is checked; the version number after it is not read.
        if (lines.Length == 0 || !lines[0].StartsWith("JALNONOR_RETOPO"))
        {
            LastError = "That is not a JalnoNor retopo file.";
            return null;
        }

        CultureInfo inv = CultureInfo.InvariantCulture;
        RetopoSnapshot snap = new RetopoSnapshot();
        snap.label = "load";

        // Faces are DEFERRED until every point has been read, so they are
        // validated against what the file actually contains - which makes
        // "p" and "f" records free to appear in any order.
        List<int[]> rawFaces = new List<int[]>();

        // Starts at 1 because line 0 holds the header; reported line numbers are li + 1, counting
        // from one.
        for (int li = 1; li < lines.Length; li++)
        {
            string line = lines[li];
            // Only a '#' in the first column marks a comment.
            if (string.IsNullOrEmpty(line) || line[0] == '#')
            {
                continue;
            }

            if (line.StartsWith("source "))
            {
                // Substring(7) skips "source " exactly; the path may itself contain spaces.
                LastSourceModel = line.Substring(7).Trim();
                continue;
            }

            if (line.StartsWith("p "))
            {
                // Splitting on single spaces means doubled spaces make empty tokens that fail to
                // parse.
                string[] t = line.Split(' ');
                // Extra tokens after the sixth number are ignored.
                if (t.Length < 7)
                {
                    LastError = "Broken point on line " + (li + 1) + ".";
                    return null;
                }
                Vector3 pos;
                Vector3 nor;
                if (!Vec(t, 1, inv, out pos) || !Vec(t, 4, inv, out nor))
                {
                    LastError = "Broken number on line " + (li + 1) + ".";
                    return null;
                }
                snap.positions.Add(pos);
                // A zero normal cannot be normalised, so it becomes up instead.
                snap.normals.Add(nor.sqrMagnitude > 1e-12f ? nor.normalized : Vector3.up);
                continue;
            }

            if (line.StartsWith("f "))
            {
                string[] t = line.Split(' ');
                // The token count after "f" is the corner count, so only 3 or 4 indices are
                // accepted.
                int n = t.Length - 1;
                if (n != 3 && n != 4)
                {
                    LastError = "A face on line " + (li + 1) + " is not a triangle or a quad.";
                    return null;
                }
                int[] idx = new int[n];
                for (int k = 0; k < n; k++)
                {
                    if (!int.TryParse(t[k + 1], NumberStyles.Integer, inv, out idx[k]))
                    {
                        LastError = "Broken face index on line " + (li + 1) + ".";
                        return null;
                    }
                }
                rawFaces.Add(idx);
                continue;
            }
            // Unknown records are skipped, not fatal.
        }

        // A file with points but no faces, or faces but no points, counts as empty.
        if (snap.positions.Count == 0 || rawFaces.Count == 0)
        {
            LastError = "That retopo file has no cage in it.";
            return null;
        }

        for (int f = 0; f < rawFaces.Count; f++)
        {
            int[] idx = rawFaces[f];
            for (int k = 0; k < idx.Length; k++)
            {
                // Every index must name a point read from this file, which is why this check waits
                // for the whole file.
                if (idx[k] < 0 || idx[k] >= snap.positions.Count)
                {
                    LastError = "That retopo file is damaged - a face points at a point that is not in it.";
                    return null;
                }
            }
            snap.faces.Add(idx);
        }

        return snap;
    }

    private static bool Vec(string[] t, int at, CultureInfo ci, out Vector3 v)
    {
        v = Vector3.zero;
        float x;
        float y;
        float z;
        // Each call reads three tokens from `at`; the caller has already checked there are enough.
        if (!float.TryParse(t[at], NumberStyles.Float, ci, out x)) return false;
        if (!float.TryParse(t[at + 1], NumberStyles.Float, ci, out y)) return false;
        if (!float.TryParse(t[at + 2], NumberStyles.Float, ci, out z)) return false;
        v = new Vector3(x, y, z);
        return true;
    }

    /// A suggested cage path for a model: the same folder as the model, with
    /// its name.
    public static string BesideModel(string modelPath)
    {
        if (string.IsNullOrEmpty(modelPath))
        {
            return "";
        }
        string dir = Path.GetDirectoryName(modelPath);
        string name = Path.GetFileNameWithoutExtension(modelPath) + "_retopo." + Extension;
        // Example: a model at models/robot.fbx suggests models/robot_retopo.retopo.
        return string.IsNullOrEmpty(dir) ? name : Path.Combine(dir, name);
    }

    /// The reason the last Write/Read failed, or "". Overwritten at the start
    /// of every call.
    public static string LastError = "";

    /// Set by Read: the model the cage was drawn over, as recorded in the file
    /// (it may no longer exist, may have moved, or may be a different mesh -
    /// the caller decides what to do about that, because only the caller knows
    /// what is loaded).
    public static string LastSourceModel = "";
}
