using UnityEngine;

// Where a quad's four corners land on the sheet.

public static class TrimUvMapper
{
    // A quad's four corners in corner space, in the order the mesh builds them.
    static readonly float[] DX = { 0f, 1f, 1f, 0f };
    static readonly float[] DY = { 0f, 0f, 1f, 1f };

    // --- Tile
    //
    // "One repeat = the tile size." The tile is rounded to a whole number of cells, so every repeat
    // comes out the same size and the joins land on cell edges.

    // Rounds a tile down to a whole number of cells, never below one. A tile that already is one
    // comes back unchanged.
    public static float SnapTile(float tile, float cellSize)
    {
        if (cellSize <= 0f) return Mathf.Max(0.0001f, tile);
        // Rounds to the nearest number of cells, not down. For example, with cell 1, tile 2.6
        // becomes 3 and tile 0.3 becomes 1.
        return Mathf.Max(1, Mathf.RoundToInt(tile / cellSize)) * cellSize;
    }

    // --- dispatch

    public static void Compute(TrimQuad q, TrimSurface s, TrimRegion r, Vector2[] uv)
    {
        if (q == null || r == null || uv == null || uv.Length < 4) return;

        // A quad with no surface falls back to Stretch, even in Tile mode.
        if (q.mode == (int)TrimFill.Tile && s != null)
        {
            ComputeTile(q, s, r, uv);
        }
        else
        {
            ComputeStretch(q, r, uv);
        }
    }

    // Stretch: the whole region on every quad, in screen space.
    //
    // When a quad is rotated the corner that sits at the top-left is a different local corner, so
    // each corner is pulled through the inverse of the rotation.
    public static void ComputeStretch(TrimQuad q, TrimRegion r, Vector2[] uv)
    {
        int rot = q.rotation & 3;

        for (int c = 0; c < 4; c++)
        {
            // Undo the transform to find which local corner is in this screen position.
            int local = 0;
            for (int l = 0; l < 4; l++)
            {
                // Rotating moves local corner l to screen corner (l + rot) & 3; this finds the l
                // that lands on c.
                int rr = (l + rot) & 3;
                if (rr == c) { local = l; break; }
            }

            float fu = DX[local];
            float fv = DY[local];

            // The mirror is applied after the rotation lookup, so mirroring works along the
            // sheet's axes, not the quad's.
            if (q.flipU) fu = 1f - fu;
            if (q.flipV) fv = 1f - fv;

            uv[c] = new Vector2(
                r.rect.xMin + fu * r.rect.width,
                r.rect.yMin + fv * r.rect.height);
        }
    }


    // Tile: one repeat of the region per tile size of room.
    //
    // The corners are measured on the same cell grid as the geometry, so two quads on neighbouring
    // cells continue one picture across the join. The tile is snapped to a whole number of cells
    // first - see SnapTile above. The whole quad is shifted by one whole number of repeats, the one
    // just below its lowest corner, and anything outside a single repeat is clamped to the region's
    // edge.
    public static void ComputeTile(TrimQuad q, TrimSurface s, TrimRegion r, Vector2[] uv)
    {
        float cell = s.cellSize > 0f ? s.cellSize : 1f;
        float tileW = SnapTile(r.tileWidth, cell);
        float tileH = SnapTile(r.tileHeight, cell);
        int rot = q.rotation & 3;

        // First pass: each corner's tile coordinate, in order. The transform only reorders the
        // corners, exactly as in ComputeStretch.
        var cu = new Vector2[4];
        float minU = float.MaxValue, minV = float.MaxValue;

        for (int c = 0; c < 4; c++)
        {
            float x = (q.cellX + DX[c]) * cell;
            float z = (q.cellY + DY[c]) * cell;

            float tu, tv;
            switch (rot)
            {
                // Quarter-turn rotations of the cell-grid position; they use world-grid
                // coordinates, so neighbouring quads stay continuous after rotating.
                case 1:  tu = z; tv = -x; break;
                case 2:  tu = -x; tv = -z; break;
                case 3:  tu = -z; tv = x; break;
                default: tu = x; tv = z; break;
            }

            if (q.flipU) tu = -tu;
            if (q.flipV) tv = -tv;

            float a = tu / tileW;
            float b = tv / tileH;
            cu[c] = new Vector2(a, b);

            if (a < minU) minU = a;
            if (b < minV) minV = b;
        }

        // One shift for the whole quad, per axis.
        float shiftU = Mathf.Floor(minU + 0.0001f);
        float shiftV = Mathf.Floor(minV + 0.0001f);

        for (int c = 0; c < 4; c++)
        {
            // A quad larger than one repeat is clamped at the region edge instead of wrapping. For
            // example, a 2-cell quad with a 1-cell tile runs from 0 to 2, which becomes 0 to 1,
            // and the second half sits on the edge.
            float a = Mathf.Clamp01(cu[c].x - shiftU);
            float b = Mathf.Clamp01(cu[c].y - shiftV);
            uv[c] = new Vector2(
                r.rect.xMin + a * r.rect.width,
                r.rect.yMin + b * r.rect.height);
        }
    }

    // True if all four corners land inside the region (within a little slack).
    public static bool InsideRegion(Vector2[] uv, TrimRegion r, float slack)
    {
        for (int c = 0; c < 4; c++)
        {
            if (uv[c].x < r.rect.xMin - slack || uv[c].x > r.rect.xMax + slack) return false;
            if (uv[c].y < r.rect.yMin - slack || uv[c].y > r.rect.yMax + slack) return false;
        }
        return true;
    }
}
