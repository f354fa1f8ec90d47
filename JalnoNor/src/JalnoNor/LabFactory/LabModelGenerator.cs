using System;
using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.LabFactory
{
    /// <summary>
    ///  LabModelGenerator -- one procedural surface shape, producing heightfields
    ///  from a LabModelJob.
    /// </summary>
    public abstract class LabModelGenerator : MonoBehaviour
    {
        /// <summary>Generation progress, 0..1.</summary>
        public volatile float workProgress;
        /// <summary>Set to request that a running generation stop.</summary>
        public volatile bool  abortRequested;
        /// <summary>
        /// Written without volatile, unlike the progress and abort flags.
        /// </summary>
        public long lastMs;

        public abstract string LayerName();

        public abstract LabModelResult Generate(LabModelJob j);

        /// <summary>Names of additional maps this generator produces. Empty = none.</summary>
        public virtual List<string> ExtraMaps() { return new List<string>(); }

        /// <summary>Which axis this generator's output follows.</summary>
        public virtual string FollowsWhat() { return "the tile's down"; }

        /// <summary>Force a direction to lie ON a surface: remove its normal component,
        /// then normalise.</summary>
        public static Vector3 OnSurface(Vector3 d, Vector3 n)
        {
            // Subtracts the part of d along n; n is assumed unit length, otherwise the normal
            // component is not fully removed.
            d = d - n * Vector3.Dot(d, n);
            // If d was parallel to n nothing is left, so a perpendicular is taken from n crossed
            // with right, and with forward when n itself lies along right.
            if (d.sqrMagnitude < 1e-12f) d = Vector3.Cross(n, Vector3.right);
            if (d.sqrMagnitude < 1e-12f) d = Vector3.Cross(n, Vector3.forward);
            return d.normalized;
        }
    }

    public class LabModelJob
    {
        /// <summary>
        /// Grids below are res*res, row-major, index y*res+x.
        /// </summary>
        public int      res;
        public bool[]   mapped;
        public Vector3[] wpos, wnrm, wdir;
        public float    spacing;
        public double   tileWorld;
        public LabSettings s;
        /// <summary>Texels one tile spans (tileWorld / spacing), with spacing clamped
        /// to >= 1e-9 so a zero spacing can't divide by zero.</summary>
        public double TexelsPerTile() { return tileWorld / Math.Max(1e-9, spacing); }
    }

    public class LabModelResult
    {
        public LabJob    job;
        public float[]   height;
        public float[]   relief;
        public bool      overSurface;
        /// <summary>
        /// Strength multiplier passed on as k when a normal map is built from height.
        /// </summary>
        public double    normalK = 1.0;
        public string    note = "";
    }
}
