// Trailing-edge coalescer for re-running the photo pipeline after a control changes.

namespace JalnoNor.PBR.Photo
{
    /// <summary>
    /// Request marks a re-run wanted; Tick answers true once, when <see cref="delay"/> seconds have
    /// passed since the last request and no pointer is <see cref="holding"/> a control. Requests in
    /// between only push the moment back, so a burst of edits gives one run.
    /// </summary>
    public class PhotoParamRerunScheduler
    {
        public float delay = 0.25f;
        public bool holding;

        private bool pending;
        private float lastRequest;

        public bool Pending => pending;

        public void Request(float now)
        {
            pending = true;
            lastRequest = now;
        }

        public bool Tick(float now)
        {
            if (!pending || holding) return false;
            if (now - lastRequest < delay) return false;
            pending = false;
            return true;
        }

        /// <summary>Drops a queued run; a held pointer stays held.</summary>
        public void CancelPending()
        {
            pending = false;
        }

        /// <summary>Drops a queued run and forgets any held pointer (the panel closed).</summary>
        public void Cancel()
        {
            pending = false;
            holding = false;
        }
    }
}
