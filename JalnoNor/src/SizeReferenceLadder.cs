public static class SizeReferenceLadder {
    /// <summary>
    /// Reference ladder for the 3D viewport size-silhouette indicator.
    /// imageName is the Resources file under Assets/Resources/HeightRefImgs; heightMeters is the real-world height of that photo subject.
    /// </summary>
    public class Entry {
        public string imageName;
        public float heightMeters;
        public Entry(string name, float meters) { imageName = name; heightMeters = meters; }
    }

    /// <summary>Returns every entry in the ladder, in ascending order of reference subject height.</summary>
    public static Entry[] All() {
        // Entries ascend by subject height; each call builds new instances, so callers may keep or
        // change the ones they get.
        return new Entry[] {
            new Entry("CreditCard",    0.054f),
            new Entry("banana",        0.19f),
            new Entry("Human",         1.83f),
            new Entry("TRex",          3.8f),
            new Entry("Giraffe",       5.5f),
            new Entry("Brachiosaurus", 13f),
            new Entry("SpaceShuttle",  37f),
            new Entry("ISS",           73f),
            new Entry("EiffelTower",   330f),
        };
    }

    /// <summary>Picks the smallest ladder entry whose upper bound is at least the given model height; never returns null for a valid height.</summary>
    public static Entry Pick(float modelHeightMeters) {
        // Written as a negated comparison so NaN is rejected along with zero and negatives.
        if (!(modelHeightMeters > 0f)) return null;
        // Each bound sits above its subject's height, so the reference is never far larger than
        // the model; a 2 m model gets the 1.83 m human.
        if (modelHeightMeters <= 0.15f) return new Entry("CreditCard", 0.054f);
        if (modelHeightMeters <= 0.6f)  return new Entry("banana", 0.19f);
        if (modelHeightMeters <= 3f)    return new Entry("Human", 1.83f);
        if (modelHeightMeters <= 4f)    return new Entry("TRex", 3.8f);
        if (modelHeightMeters <= 6f)    return new Entry("Giraffe", 5.5f);
        if (modelHeightMeters <= 20f)   return new Entry("Brachiosaurus", 13f);
        if (modelHeightMeters <= 60f)   return new Entry("SpaceShuttle", 37f);
        if (modelHeightMeters <= 150f)  return new Entry("ISS", 73f);
        return new Entry("EiffelTower", 330f);
    }
}
