using System;
using System.ComponentModel;
using System.Threading.Tasks;

namespace Eltador.ViewModels
{
    /// <summary>
    /// Exposes the current GUI mode and the transitions between modes; raises property change
    /// notifications.
    /// </summary>
    public interface IApplicationState : INotifyPropertyChanged
    {
        /// <summary>
        /// Gets the current GUI mode.
        /// </summary>
        GuiMode GuiMode { get; }

        /// <summary>
        /// Gets whether the application has exited.
        /// </summary>
        bool HasExited { get; }

        /// <summary>
        /// Lifetime tied to the current mode, for subscriptions that should end when the mode is
        /// left.
        /// </summary>
        IWeakSubscriptionLifetime CurrentModeSubscriptionLifetime { get; }

        /// <summary>
        /// An event that is raised before the _guiMode changes
        /// </summary>
        event EventHandler<GuiModeChangingEventArgs> GuiModeChanging;

        /// <summary>
        /// An event that is raised after the _guiMode changed
        /// </summary>
        event EventHandler<GuiModeChangedEventArgs> GuiModeChanged;

        /// <summary>
        /// An event that is raised if the Availability of a GuiMode changes
        /// </summary>
        event EventHandler<GuiModeAvailabilityChangedEventArgs> GuiModeAvailabilityChanged;

        /// <summary>
        /// Checks if the requested <paramref name="mode"/> is available.
        /// </summary>
        /// <param name="mode">Requested mode.</param>
        /// <returns>True if the requested <paramref name="mode"/> is available, otherwise false.</returns>
        bool CanEnterGuiMode(GuiMode mode);
        /// <summary>
        /// Returns false when the mode could not be entered; check CanEnterGuiMode first to avoid a
        /// wasted attempt.
        /// </summary>
        Task<bool> TryEnterGuiModeAsync(GuiMode mode);
        /// <summary>
        /// Returns whether the reset to the default mode succeeded.
        /// </summary>
        Task<bool> ResetGuiModeAsync();
        /// <summary>
        /// After this, HasExited reports true.
        /// </summary>
        void Exit();
    }
}
