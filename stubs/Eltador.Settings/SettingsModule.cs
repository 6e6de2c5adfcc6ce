// Replacement for the maker's settings library (Eltador.Settings): its Autofac module, which registers the settings objects that library owns.
using Autofac;

namespace Eltador.Settings;

public sealed class SettingsModule : Module
{
    protected override void Load(ContainerBuilder builder)
    {
        // One proxy-settings object per container: the project settings expose it, WebProxyProvider watches it.
        // A host that registers its own instance keeps it.
        builder.RegisterType<WebProxySettings>().AsSelf().SingleInstance().PreserveExistingDefaults();
    }
}
