/*
 * Base for the editors of each light type. It holds the owning LightEditViewModel and requires
 * subclasses to attach and detach their setting change handlers.
 */
namespace Eltador.ViewModels.CustomObjects
{
    public abstract class LightEditStrategy : ObservableObject
    {
        protected LightEditStrategy(LightEditViewModel lightEditViewModel)
        {
            LightEditViewModel = lightEditViewModel;
        }

        protected LightEditViewModel LightEditViewModel { get; }

        public abstract void RegisterSettingsObservers();
        public abstract void UnregisterSettingsObservers();
    }
}
