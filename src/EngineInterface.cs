using System.Windows.Media;

namespace CorWX
{
    /// <summary>
    /// Callbacks the battle engine makes to its host while a battle runs.
    /// </summary>
    public interface EngineInterface
    {
        // Repaints the specified memory location (core address).
        void Repaint(int address, Color color);

        // Notified when a warrior's task queue is changed.
        //  Can be used to follow the progress of a contest (like the counter formerly
        //  in the status bar of pMars).
        void TaskChange(byte warrior, bool increment);

        // Started: Notified when the battle is started.
        void Started();
        // Finished: Notified when the battle has completed.
        void Finished();

        // Notifies that one process has been executed.
        void Cycle();

        // Reports an error that ended the battle.
        void Error(Engine.ErrorState error);
    }
}
