// Stand-in for XDPaint.States.IStatesController (XDPaint package, not available here).
namespace XDPaint.States
{
    public interface IStatesController
    {
        bool IsEnabled { get; }
        int ChangesCount { get; }
        void Enable();
        void Disable();
        void EnableGrouping(bool custom = false);
        void DisableGrouping(bool custom = false);
        bool CanUndo();
        bool CanRedo();
        void Undo();
        void Redo();
        int GetUndoActionsCount();
    }
}
