/*
 * Keeps a list of picked mesh pieces, each holding a renderer, its mesh and the triangle index
 * entries per submesh, and raises OnSelectionChanged whenever that list changes. While the tool is
 * active, Update turns Escape into ClearSelection and a left click into SelectAt, with either
 * Shift key meaning add. SelectAt casts a ray from the camera and lets the MeshComponentResolver
 * expand the hit into its connected piece. It then uses IndexOf to decide whether that piece is
 * already picked.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>
/// The Connected "Select" tool: a click picks the whole connected piece of the model under the
/// pointer; Shift+click adds pieces (or removes one already picked); Escape clears. The fill
/// tools work on the picked pieces.
/// </summary>
public class ConnectedSelectController : MonoBehaviour
{
    public class SelectedPiece
    {
        public Renderer renderer;
        public Mesh mesh;
        /// <summary>Per submesh, the index-buffer entries (three per triangle) of the piece.</summary>
        public List<int>[] trisPerSubmesh;

        public int TriangleCount()
        {
            int n = 0;
            if (trisPerSubmesh == null) return 0;
            // Each triangle takes three entries, so 12 entries in one submesh and 6 in another
            // count as 6 triangles.
            foreach (List<int> t in trisPerSubmesh) if (t != null) n += t.Count / 3;
            return n;
        }
    }

    public PaintEngine paintEngine;
    public Camera viewCamera;
    public MeshComponentResolver components;
    public bool isActive;
    public readonly List<SelectedPiece> selectedPieces = new List<SelectedPiece>();

    public event Action OnSelectionChanged;

    public void SetActive(bool active)
    {
        isActive = active;
    }

    public void ClearSelection()
    {
        // Clearing an already empty list raises no event.
        if (selectedPieces.Count == 0) return;
        selectedPieces.Clear();
        if (OnSelectionChanged != null) OnSelectionChanged();
    }

    /// <summary>Picks the piece under screenPos; with add it toggles that piece in the selection.</summary>
    public bool SelectAt(Vector2 screenPos, bool add)
    {
        Camera cam = viewCamera != null ? viewCamera : Camera.main;
        if (cam == null || components == null) return false;
        Ray ray = cam.ScreenPointToRay(screenPos);
        RaycastHit hit;
        // The paint engine's raycast is used when present; otherwise plain physics is used with
        // the same layer mask.
        bool didHit = paintEngine != null
            ? paintEngine.PaintRaycast(ray, Mathf.Infinity, OrientationGizmo.PaintRaycastMask(), out hit)
            : Physics.Raycast(ray, out hit, Mathf.Infinity, OrientationGizmo.PaintRaycastMask());
        if (!didHit || hit.collider == null)
        {
            // A click on empty space clears the selection, but a Shift+click there leaves it as it
            // is.
            if (!add) ClearSelection();
            return false;
        }
        MeshComponentResolver.HitComponent hc = components.Resolve(hit);
        // A hit that resolves to no triangles changes nothing and raises no event.
        if (hc == null || hc.TriangleCount == 0) return false;
        SelectedPiece piece = new SelectedPiece { renderer = hc.renderer, mesh = hc.mesh, trisPerSubmesh = hc.triangleIndicesPerSubmesh };
        int existing = IndexOf(piece);
        // Shift+click on a picked piece removes it, a plain click replaces the whole selection
        // with this piece, and Shift+click on a new piece appends it.
        if (add && existing >= 0) selectedPieces.RemoveAt(existing);
        else
        {
            if (!add) selectedPieces.Clear();
            if (existing < 0 || !add) selectedPieces.Add(piece);
        }
        if (OnSelectionChanged != null) OnSelectionChanged();
        return true;
    }

    int IndexOf(SelectedPiece p)
    {
        for (int i = 0; i < selectedPieces.Count; i++)
        {
            SelectedPiece s = selectedPieces[i];
            // Two pieces count as the same when they share a renderer and a submesh count, and
            // each submesh list matches in null-ness, length and first entry; no later entries are
            // compared.
            if (s.renderer != p.renderer || s.trisPerSubmesh == null || p.trisPerSubmesh == null
                || s.trisPerSubmesh.Length != p.trisPerSubmesh.Length) continue;
            bool same = true;
            for (int k = 0; k < s.trisPerSubmesh.Length && same; k++)
            {
                List<int> a = s.trisPerSubmesh[k], b = p.trisPerSubmesh[k];
                if ((a == null) != (b == null)) same = false;
                else if (a != null && (a.Count != b.Count || (a.Count > 0 && a[0] != b[0]))) same = false;
            }
            if (same) return i;
        }
        return -1;
    }

    void Update()
    {
        if (!isActive) return;
        // Escape is handled before the click, so pressing both in one frame clears first and then
        // picks.
        if (Input.GetKeyDown(KeyCode.Escape)) ClearSelection();
        if (Input.GetMouseButtonDown(0))
        {
            bool add = Input.GetKey(KeyCode.LeftShift) || Input.GetKey(KeyCode.RightShift);
            SelectAt(Input.mousePosition, add);
        }
    }
}
