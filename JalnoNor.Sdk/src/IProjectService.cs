namespace JalnoNor.Sdk
{
    public interface IProjectService
    {
        /// <summary>True when the host has a user project file selected.</summary>
        bool HasProjectFile { get; }
        /// <summary>
        /// Meaningful only when HasProjectFile is true.
        /// </summary>
        string ProjectPath { get; }
        string ProjectName { get; }
        bool IsDirty { get; }

        /// <summary>
        /// The bool reports whether saving succeeded.
        /// </summary>
        bool Save();
    }
}
