/*
 * Picks an iteration count and a batch size whose product stays within 5% of the requested total,
 * preferring the iteration count closest to the total raised to the weight. Invalid input logs an
 * error and yields (0, 0, 0).
 */
using UnityEngine;

public class BatchCalculator
{
    // Tuple to return optimal (iter, batch, effective)
    public static (int iter, int batch, int effective) CalculateBatch(int _totalIterations, float _weight)
    {
        if (_totalIterations <= 0)
        {
            Debug.LogError("Total iterations must be positive.");
            return (0, 0, 0);
        }
        if (_weight < 0f || _weight > 1f)
        {
            Debug.LogError("Weight must be between 0.0 and 1.0.");
            return (0, 0, 0);
        }

        // Weight 0 targets 1 iteration and weight 1 targets the full total; a total of 100 with
        // weight 0.5 targets 10 iterations.
        float targetIter = Mathf.Pow(_totalIterations, _weight);
        float minDiff = float.MaxValue;
        int optIter = 0, optBatch = 0, optEffective = 0;

        // Search iter from 1 to total
        for (int iter = 1; iter <= _totalIterations; iter++)
        {
            int batch = Mathf.RoundToInt((float)_totalIterations / iter);
            if (batch <= 0) continue;
            int effective = iter * batch;
            if (Mathf.Abs(effective - _totalIterations) <= 0.05f * _totalIterations)
            {
                float currentDiff = Mathf.Abs(iter - targetIter);
                // The strict comparison keeps the smaller iter when two candidates tie.
                if (currentDiff < minDiff)
                {
                    minDiff = currentDiff;
                    optIter = iter;
                    optBatch = batch;
                    optEffective = effective;
                }
            }
        }

        return (optIter, optBatch, optEffective);
    }
}
