/*
 * Preallocates a spare FeatherCandidate, one candidate per layer and a list of doubles, so work on
 * each row refills them instead of allocating.
 */
using System.Collections.Generic;

namespace JalnoNor.FeatherFactory
{
  // Scratch buffers reused across rows
  public class FeatherRowScratch {
    public FeatherCandidate t = new FeatherCandidate();
    public FeatherCandidate[] lay;
    public List<double> misses = new List<double>();
    public FeatherRowScratch(int layers) {
      lay = new FeatherCandidate[layers];
      for (int a = 0; a < layers; a++) lay[a] = new FeatherCandidate();
    }
  }
}
