using System.Collections.Generic;
using UnityEngine;
using Xunit;

public class RetopoOctreeTests
{
    [Fact]
    public void AdjacentTakesTheFinerLeavesThatTouchTheCell()
    {
        RetopoOctree tree = new GameObject("octree").AddComponent<RetopoOctree>();
        RetopoOctreeNode cell = tree.Paint(1, 0, 0, 0, RetopoOctree.OverlapLastWins);
        // Painting one finer cell splits the neighbour at +x into eight leaves, four of them at i = 2 against the cell.
        tree.Paint(2, 3, 0, 0, RetopoOctree.OverlapLastWins);

        List<RetopoOctreeNode> adjacent = new List<RetopoOctreeNode>();
        tree.Adjacent(cell, adjacent);

        List<RetopoOctreeNode> finer = adjacent.FindAll(n => n.level == 2);
        Assert.Equal(4, finer.Count);
        Assert.All(finer, n => Assert.Equal(2, n.i));
        Object.DestroyImmediate(tree.gameObject);
    }
}
