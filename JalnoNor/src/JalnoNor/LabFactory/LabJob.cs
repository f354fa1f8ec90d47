namespace JalnoNor.LabFactory
{
    /// <summary>
    ///  LabJob — a job record carrying the lab settings it was made from.
    /// </summary>
    public class LabJob
    {
        /// <summary>
        /// The settings this job was built from; job and result records carry them onward.
        /// </summary>
        public LabSettings s;
        public int    N;
        public long   ms;
    }
}
