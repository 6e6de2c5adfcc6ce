/*
 * Edits a light by choosing, on each Initialize, a strategy that matches the concrete light type.
 * The strategy's settings then write changes back through EditedObject. The LightEditStrategy
 * setter detaches the old strategy's observers before the swap and attaches the new one's after
 * it. This way only the current strategy can write. LightEditStrategyType gets its own change
 * notification whenever the strategy changes.
 */
using System;
using Eltador.Cad.CustomObjects;
using Eltador.License.Services;

namespace Eltador.ViewModels.CustomObjects
{
    public sealed class LightEditViewModel : CustomObjectEditViewModelBase<Light>
    {
        private LightEditStrategy _lightEditStrategy;
        
        public LightEditStrategy LightEditStrategy
        {
            get => _lightEditStrategy;
            private set
            {
                // Unregistering and registering run even when the same instance is assigned and
                // SetProperty returns false.
                LightEditStrategy?.UnregisterSettingsObservers();
                if (SetProperty(ref _lightEditStrategy, value))
                {
                    RaisePropertyChanged(nameof(LightEditStrategyType));
                }
                LightEditStrategy?.RegisterSettingsObservers();
            }
        }

        public Type LightEditStrategyType => LightEditStrategy?.GetType();

        public LightEditViewModel(ICadCustomObjects cadCustomObjects, IDispatcher dispatcher, ILogger logger) 
            : base(cadCustomObjects, dispatcher, logger)
        {
        }
        
        public override void Initialize(Light customObject, bool canEnterEditTool)
        {
            // The base call runs first, so EditedObject already holds the new light when the
            // strategy's constructor seeds its settings.
            base.Initialize(customObject, canEnterEditTool);

            // A null light leaves no strategy. An unlisted Light subtype throws, but only after
            // the base class has already stored it.
            LightEditStrategy = customObject switch
            {
                SphericalLight sphericalLight => new SphericalLightStrategy(this, sphericalLight),
                SpotLight spotLight => new SpotLightStrategy(this, spotLight),
                IesLight iesLight => new IesLightEditStrategy(this, iesLight),
                LinearLight linearLight => new LinearLightStrategy(this, linearLight),
                RectangularLight rectangularLight => new RectangularLightStrategy(this, rectangularLight),
                DiskLight diskLight => new DiskLightStrategy(this, diskLight),
                null => null,
                _ => throw new ArgumentOutOfRangeException(nameof(customObject))
            };
        }
    }
}
