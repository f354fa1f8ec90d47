namespace JalnoNor.Leaf
{
    // What the last leaf build made, for the window's status line.
    public class LeafStampStats
    {
        public int edgePoints;
        public int facePoints;
        public int faceTriangles;
        public int twigTriangles;
        public int vertices;
        public int veins;
        public int midribPoints;
        public int forcedEars;
        // Why the veined mesh could not be made ("" when it was).
        public string veinFail = "";

        public override string ToString()
        {
            return facePoints + " face points, " + faceTriangles + " triangles, " + veins + " veins"
                + (twigTriangles > 0 ? ", twig " + twigTriangles + " triangles" : "")
                + (forcedEars > 0 ? ", " + forcedEars + " forced" : "")
                + (string.IsNullOrEmpty(veinFail) ? "" : " (no veins: " + veinFail + ")");
        }
    }
}
