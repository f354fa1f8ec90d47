/*
 * Log channel a plugin uses to send messages back to the host.
 */
namespace JalnoNor.Sdk
{
    /// <summary>Plugin log channel.</summary>
    public interface ILogService
    {
        void Info(string message);
        void Warning(string message);
        void Error(string message);
    }
}
