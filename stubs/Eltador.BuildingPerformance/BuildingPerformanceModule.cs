// Replacement for the maker's building-performance library (Eltador.BuildingPerformance): its Autofac module, which registers the local stand-in analysis engine.
using Autofac;

namespace Eltador.BuildingPerformance;

public sealed class BuildingPerformanceModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One engine per container: it keeps the room configurations and the last detection for every view model scope.
        builder.RegisterType<LocalBuildingPerformanceDriver>().As<IBuildingPerformanceDriver>().SingleInstance().PreserveExistingDefaults();
    }
}
