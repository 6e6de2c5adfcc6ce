/*
 * Tracks live updates in several layers: the effective enabled state, a requested state, whether
 * changes are possible, enforcement started and stopped explicitly, and blocking either by the CAD
 * side or by named reasons.
 */
using System.ComponentModel;

namespace Eltador.ViewModels.WorldTransfer
{
    public enum LiveUpdateBlockingReason
    {
        BatchRendering,
        BimMode,
        Capturing,
        VideoExport,
        StandaloneExport
    }

    public interface ILiveUpdatesState : INotifyPropertyChanged
    {
        //State
        bool LiveUpdatesEnabled { get; }

        //Requested state
        bool AreLiveUpdatesRequested { get; set; }

        //Intermediate States
        bool AreLiveUpdateChangesPossible { get; }
        
        //Enforced / Blocking State
        bool AreLiveUpdatesEnforced { get; }

        bool AreLiveUpdatesBlockedByCad { get; set; }

        /// <summary>
        /// Reasons are added and removed one at a time; IsBlockingReason tests for a single one.
        /// </summary>
        void AddBlockingReason(LiveUpdateBlockingReason reason);
        void RemoveBlockingReason(LiveUpdateBlockingReason reason);
        void ClearBlockingReasons();

        bool IsBlockingReason(LiveUpdateBlockingReason reason);

        void StartEnforcedLiveUpdates();
        void StopEnforcedLiveUpdates();
    }
}
