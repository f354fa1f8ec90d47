using System.Collections.Generic;
using UnityEngine;

namespace JalnoNor.Fabric
{
    public static class FabricGeometry
    {
        public static void AddGrid(List<Vector2> xy, List<byte> panel, List<Vector2> uv,
                                    List<int> tris, float x0,float x1,float y0,float y1,
                                    int nx, int ny, byte panelId, float W, float H,
                                    List<Vector3> holes /* x,y,radius */)
        {
            // Asking for zero or fewer cells still gives at least one quad in each direction.
            nx = Mathf.Max(1, nx); ny = Mathf.Max(1, ny);
            // Indices are offset by the vertices already in the list, so several grids can share a
            // single mesh.
            int baseV = xy.Count;
            for (int iy=0; iy<=ny; iy++)
            {
                float y = Mathf.Lerp(y0,y1,iy/(float)ny);
                for (int ix=0; ix<=nx; ix++)
                {
                    float x = Mathf.Lerp(x0,x1,ix/(float)nx);
                    xy.Add(new Vector2(x,y)); panel.Add(panelId);
                    // The cloth's part of the whole picture, as a fraction of its width and height.
                    uv.Add(new Vector2(x / W, y / H));
                }
            }
            int stride = nx + 1;
            bool haveHoles = holes != null && holes.Count > 0;
            // Quads whose centre falls inside a hole are left out; the corners of every quad that
            // is kept are marked, so they can be pulled onto the rim below.
            bool[] leftout = haveHoles ? new bool[stride * (ny+1)] : null;
            for (int iy=0; iy<ny; iy++)
            for (int ix=0; ix<nx; ix++)
            {
                // a is the lower-left corner, b lower-right, d upper-left, e upper-right; a row of
                // vertices is nx+1 wide.
                int a = baseV + iy*stride + ix, b = a+1, d = a+stride, e = d+1;
                if (haveHoles)
                {
                    // Only the quad's centre is tested, so a quad straddling the rim is kept and
                    // its corners get moved instead.
                    Vector2 c = (xy[a] + xy[e]) * 0.5f;
                    if (InsideAny(c, holes)) continue;
                    // The array marks corners of quads that are KEPT, not left out; only those
                    // corners get snapped.
                    leftout[(a - baseV)] = true; leftout[(b - baseV)] = true;
                    leftout[(d - baseV)] = true; leftout[(e - baseV)] = true;
                }
                tris.Add(a); tris.Add(d); tris.Add(e);
                tris.Add(a); tris.Add(e); tris.Add(b);
            }
            if (!haveHoles) return;
            // The cloth has to stop where the grommet does. A kept corner that lies inside a hole
            // is pulled out onto the hole's edge, so the hole reads round rather than as a
            // staircase of quads.
            for (int i=0; i<leftout.Length; i++)
            {
                if (!leftout[i]) continue;
                int v = baseV + i;
                Vector2 p = xy[v];
                for (int h=0; h<holes.Count; h++)
                {
                    Vector2 c = new Vector2(holes[h].x, holes[h].y);
                    float r   = holes[h].z;
                    Vector2 d = p - c;
                    float dist = d.magnitude;
                    if (dist >= r) continue;
                    // A corner sitting right at the hole's centre has no direction to push along,
                    // so it is pushed along +x.
                    if (dist < 1e-6f) d = Vector2.right; else d /= dist;
                    // With overlapping holes the corner is tested against each in turn, starting
                    // from where the previous one moved it.
                    p = c + d * r;   // dead on the rim, whatever side it was drawn from
                    xy[v] = p;
                    // The UV is computed again from the new position, so the picture follows the
                    // snapped corner.
                    uv[v] = new Vector2(p.x / W, p.y / H);
                }
            }
        }

        static bool InsideAny(Vector2 p, List<Vector3> holes)
        {
            for (int i=0; i<holes.Count; i++)
            {
                float dx = p.x - holes[i].x, dy = p.y - holes[i].y;
                if (dx*dx + dy*dy < holes[i].z * holes[i].z) return true;
            }
            return false;
        }

        /// Hub for a round rug: one centre vertex + rings.
        public static void AddDisc(List<Vector2> xy, List<byte> panel, List<Vector2> uv,
                                    List<int> tris, float R, int rings, int segs)
        {
            // At least 2 rings and 12 segments, so the hub fan and a single ring band always
            // exist.
            rings = Mathf.Max(2, rings); segs = Mathf.Max(12, segs);
            float side = 2f * R;
            int baseV = xy.Count;
            // centre
            xy.Add(new Vector2(R,R)); panel.Add(0); uv.Add(new Vector2(0.5f,0.5f));
            for (int r=1; r<=rings; r++)
            {
                float rr = R * r / rings;
                for (int s=0; s<segs; s++)
                {
                    float a = 2f*Mathf.PI * s / segs;
                    float x = R + rr*Mathf.Cos(a), y = R + rr*Mathf.Sin(a);
                    xy.Add(new Vector2(x,y)); panel.Add(0); uv.Add(new Vector2(x/side, y/side));
                }
            }
            for (int s=0; s<segs; s++)
            {
                // The modulo wraps the last segment back to the first, closing the ring without a
                // duplicated seam vertex.
                int a = baseV+1+s, b = baseV+1+((s+1)%segs);
                tris.Add(baseV); tris.Add(b); tris.Add(a);
            }
            for (int r=2; r<=rings; r++)
            {
                // Ring r starts at baseV+1+(r-1)*segs; with 12 segments ring 2 starts 13 after the
                // centre.
                int inner = baseV+1+(r-2)*segs, outer = baseV+1+(r-1)*segs;
                for (int s=0; s<segs; s++)
                {
                    int s2=(s+1)%segs;
                    int a=inner+s,b=inner+s2,d=outer+s,e=outer+s2;
                    tris.Add(a); tris.Add(b); tris.Add(e);
                    tris.Add(a); tris.Add(e); tris.Add(d);
                }
            }
        }
    }
}
