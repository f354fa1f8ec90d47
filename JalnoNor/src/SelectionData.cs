/*
 * Holds one selection outline, world points or, for kind 1, screen points, together with its
 * handle panel placement and an optional camera pose, and converts it to and from a single line of
 * text. Encode writes seventeen pipe-separated fields in a fixed order, with points joined by
 * semicolons and components by commas. Decode reads the line back by position, filling whichever
 * field groups are present once there are at least nine. Clone copies every field into a new
 * instance with its own point lists.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;

/// <summary>One selection outline with its handle panel and camera state, encodable as text.</summary>
public class SelectionData
{
    public string name = "Incredible";
    public List<Vector3> worldPoints = new List<Vector3>();   // the marching-ants outline
    public bool visible = true;
    public bool locked;              // shield: drags won't move it
    public bool anchored = true;
    public float handleWidth = -1f;  // cached panel width (-1 = unknown)
    public bool handleCustom;        // dragged by hand; leave it where it is

    public Vector2 handleOffset;
    public Vector2 handlePanelPos;

    // Screen-space selections (kind 1) keep their outline in screen points.
    public int kind;
    public List<Vector2> screenPoints = new List<Vector2>();
    public bool hasCamera;
    public Vector3 camOffset;
    public float camDistance, camYaw, camPitch;
    public bool camOrtho;
    public float camOrthoSize = 1f;
    public List<Vector2> savedScreenPoints = new List<Vector2>();

    /// <summary>
    /// Only kind 1 counts as screen space; every other kind value, including unknown ones read from
    /// text, is validated by Decode as a world-space outline.
    /// </summary>
    public bool IsScreenSpace
    {
        get { return kind == 1; }
    }

    /// <summary>
    /// The three point lists are rebuilt as new lists of value-type vectors, so adding or moving
    /// points in the clone leaves this instance unchanged.
    /// </summary>
    public SelectionData Clone()
    {
        return new SelectionData
        {
            name = name,
            worldPoints = new List<Vector3>(worldPoints),
            visible = visible,
            locked = locked,
            anchored = anchored,
            handleCustom = handleCustom,
            handleOffset = handleOffset,
            handlePanelPos = handlePanelPos,
            handleWidth = handleWidth,
            kind = kind,
            screenPoints = new List<Vector2>(screenPoints),
            hasCamera = hasCamera,
            camOffset = camOffset,
            camDistance = camDistance,
            camYaw = camYaw,
            camPitch = camPitch,
            camOrtho = camOrtho,
            camOrthoSize = camOrthoSize,
            savedScreenPoints = new List<Vector2>(savedScreenPoints)
        };
    }

    /// <summary>
    /// The round-trip "R" format under the invariant culture makes the decoded float equal the
    /// encoded one and always uses '.' as decimal mark, never a comma that would collide with the
    /// component separator.
    /// </summary>
    static string F(float v)
    {
        return v.ToString("R", System.Globalization.CultureInfo.InvariantCulture);
    }

    /// <summary>
    /// Any text that is not a float parses as 0, so a damaged number becomes 0 instead of failing
    /// the whole decode.
    /// </summary>
    static float P(string s)
    {
        float v;
        return float.TryParse(s, System.Globalization.NumberStyles.Float,
            System.Globalization.CultureInfo.InvariantCulture, out v) ? v : 0f;
    }

    public string Encode()
    {
        // The name is the only free text, so separators and line breaks become spaces to keep the
        // field split intact; for example "a|b;c" is written as "a b c".
        string nm = (name ?? "").Replace("|", " ").Replace(";", " ");
        nm = nm.Replace("\n", " ").Replace("\r", " ");
        StringBuilder s = new StringBuilder();
        s.Append(nm).Append('|');
        s.Append(visible ? '1' : '0').Append('|');
        s.Append(locked ? '1' : '0').Append('|');
        s.Append(anchored ? '1' : '0').Append('|');
        s.Append(handleCustom ? '1' : '0').Append('|');
        s.Append(F(handleOffset.x)).Append(',').Append(F(handleOffset.y)).Append('|');
        s.Append(F(handlePanelPos.x)).Append(',').Append(F(handlePanelPos.y)).Append('|');
        s.Append(F(handleWidth)).Append('|');
        // An empty list leaves field 8 empty, which Decode reads as no points.
        for (int i = 0; i < worldPoints.Count; i++)
        {
            if (i > 0)
                s.Append(';');
            Vector3 v = worldPoints[i];
            s.Append(F(v.x)).Append(',').Append(F(v.y)).Append(',').Append(F(v.z));
        }
        s.Append('|').Append(kind.ToString(System.Globalization.CultureInfo.InvariantCulture)).Append('|');
        for (int i = 0; i < screenPoints.Count; i++)
        {
            if (i > 0)
                s.Append(';');
            s.Append(F(screenPoints[i].x)).Append(',').Append(F(screenPoints[i].y));
        }
        // New fields append AFTER worldPoints/kind/screenPoints so the legacy 9-field split
        // still lines up on read.
        s.Append('|').Append(hasCamera ? '1' : '0');
        s.Append('|').Append(F(camOffset.x)).Append(',').Append(F(camOffset.y)).Append(',').Append(F(camOffset.z));
        s.Append('|').Append(F(camDistance)).Append(',').Append(F(camYaw)).Append(',').Append(F(camPitch));
        s.Append('|').Append(camOrtho ? '1' : '0');
        s.Append('|').Append(F(camOrthoSize));
        // savedScreenPoints is always the last field, number 16, so a full line splits into 17
        // parts even when this list is empty.
        s.Append('|');
        for (int i = 0; i < savedScreenPoints.Count; i++)
        {
            if (i > 0)
                s.Append(';');
            s.Append(F(savedScreenPoints[i].x)).Append(',').Append(F(savedScreenPoints[i].y));
        }
        return s.ToString();
    }

    /// <summary>
    /// Returns null for null or empty text, for fewer than nine fields, and when the outline its
    /// kind uses has fewer than three points; every field not present keeps its constructor
    /// default.
    /// </summary>
    public static SelectionData Decode(string s)
    {
        if (string.IsNullOrEmpty(s))
            return null;
        string[] f = s.Split('|');
        // Example: "sel|1|0|1|0|0,0|0,0|-1|" has nine fields and passes here, but its empty
        // outline gets it rejected by the point-count check at the end.
        if (f.Length < 9)
            return null;
        SelectionData d = new SelectionData();
        d.name = f[0];
        d.visible = f[1] == "1";
        d.locked = f[2] == "1";
        d.anchored = f[3] == "1";
        d.handleCustom = f[4] == "1";
        string[] hp = f[5].Split(',');
        if (hp.Length >= 2)
            d.handleOffset = new Vector2(P(hp[0]), P(hp[1]));
        string[] pp = f[6].Split(',');
        if (pp.Length >= 2)
            d.handlePanelPos = new Vector2(P(pp[0]), P(pp[1]));
        d.handleWidth = P(f[7]);
        if (f[8].Length > 0)
        {
            foreach (string item in f[8].Split(';'))
            {
                string[] c = item.Split(',');
                // Entries with fewer than three components are skipped rather than padded, which
                // can leave too few points and a null result.
                if (c.Length >= 3)
                    d.worldPoints.Add(new Vector3(P(c[0]), P(c[1]), P(c[2])));
            }
        }
        // Kind and screen points are read only as a pair, so a ten-field line leaves kind at 0,
        // world space.
        if (f.Length >= 11)
        {
            int k;
            if (int.TryParse(f[9], System.Globalization.NumberStyles.Integer,
                    System.Globalization.CultureInfo.InvariantCulture, out k))
                d.kind = k;
            if (f[10].Length > 0)
            {
                foreach (string item in f[10].Split(';'))
                {
                    string[] c = item.Split(',');
                    if (c.Length >= 2)
                        d.screenPoints.Add(new Vector2(P(c[0]), P(c[1])));
                }
            }
        }
        // Camera fields: an older save (9 fields) leaves these at defaults.
        if (f.Length >= 17)
        {
            d.hasCamera = f[11] == "1";
            string[] co = f[12].Split(',');
            if (co.Length >= 3)
                d.camOffset = new Vector3(P(co[0]), P(co[1]), P(co[2]));
            string[] cm = f[13].Split(',');
            if (cm.Length >= 3)
            {
                d.camDistance = P(cm[0]);
                d.camYaw = P(cm[1]);
                d.camPitch = P(cm[2]);
            }
            d.camOrtho = f[14] == "1";
            d.camOrthoSize = P(f[15]);
            if (f[16].Length > 0)
            {
                foreach (string item in f[16].Split(';'))
                {
                    string[] c = item.Split(',');
                    if (c.Length >= 2)
                        d.savedScreenPoints.Add(new Vector2(P(c[0]), P(c[1])));
                }
            }
        }
        // A screen-space selection needs three screen points and may have no world points; a world
        // selection ignores its screen points.
        if (d.IsScreenSpace)
        {
            if (d.screenPoints.Count < 3)
                return null;
        }
        else
        {
            if (d.worldPoints.Count < 3)
                return null;
        }
        return d;
    }
}
