/*
 * Prepares and reads back a two-piece lengthwise cut of the roller mesh through the print slicer.
 * Prepare measures the mesh's Y range and fills a PrintSliceJob that cuts at y = 0, a caller runs
 * that job, and Finish checks its outcome and copies the first part into plain arrays. Failures
 * come back as a null job, or as a Result whose why gives the reason.
 */
using UnityEngine;

namespace JalnoNor.Roller {
    public static class RollerSplit {
        /// <summary>
        /// Cut the roller mesh in two halves along its length, at y = 0. The bed is left at zero.
        /// Returns null when there is nothing to cut.
        /// </summary>
        public static PrintSliceJob Prepare(UnityEngine.Vector3[] pos, UnityEngine.Vector3[] nrm, UnityEngine.Vector2[] uv, int[][] tris, float gap) {
            if (pos == null || pos.Length == 0 || tris == null)
                return null;
            float minY = float.PositiveInfinity;
            float maxY = float.NegativeInfinity;
            for (int i = 0; i < pos.Length; i++) {
                float y = pos[i].y;
                if (y < minY)
                    minY = y;
                if (y > maxY)
                    maxY = y;
            }
            float height = maxY - minY;
            // Written as !(height > 0) so that both a flat mesh and a NaN height return null.
            if (!(height > 0f))
                return null;
            PrintSliceMesh part = PrintSliceMesh.From(pos, nrm, uv, null, null, tris);
            PrintSliceJob job = new PrintSliceJob();
            job.parts.Add(part);
            job.doSlice = true;
            job.doLayFlat = true;
            job.axis = 1;
            job.pieces = 2;
            job.alignLong = true;
            // Gives y = 0 as a percent offset from mid-height: a range of -0.01 to 0.02 gives
            // (0.01 / 0.03 - 0.5) * 100 ≈ -16.7, and a centred roller gives 0.
            job.offsetPct = ((0f - minY) / height - 0.5f) * 100f;
            job.spreadPct = 0f;
            job.faceDown = 0;
            job.gap = Mathf.Max(0f, gap);
            job.bedWidth = 0f;
            job.bedDepth = 0f;
            // This UV lies below RollerShape.StripTop, in the atlas's strip rows.
            job.capUv = new Vector2(0.002f, 0.002f);
            return job;
        }

        /// <summary>Turn a finished job into the drawn mesh, with a reason when it did not happen.</summary>
        public static Result Finish(PrintSliceJob job, float ms) {
            Result res = new Result();
            res.ms = ms;
            if (job == null) {
                res.why = "there is no roller to split";
                return res;
            }
            if (!job.ok) {
                res.why = job.why;
                return res;
            }
            // Any count other than two is reported as a failure, even when the job succeeded.
            if (job.pieceCount != 2) {
                res.why = "the cut made " + job.pieceCount + " pieces, not two halves";
                return res;
            }
            // Only the first part is read, and its submeshes become tris.
            PrintSliceMesh piece = job.parts[0];
            res.pos = piece.pos.ToArray();
            res.nrm = piece.nrm.ToArray();
            res.uv = piece.uv.ToArray();
            res.tris = piece.SubmeshTriangles();
            res.pieces = job.pieceCount;
            res.capTriangles = job.capTriangles;
            res.openChains = job.openChains;
            // Zero when the job has no layout.
            res.layoutSize = job.layout != null ? job.layout.size : Vector3.zero;
            res.ok = true;
            return res;
        }

        public class Result {
            public bool ok;
            public string why = "";
            public float ms;
            public Vector3[] pos, nrm;
            public Vector2[] uv;
            public int[][] tris;
            public int pieces, capTriangles, openChains;
            public Vector3 layoutSize;
        }
    }
}
