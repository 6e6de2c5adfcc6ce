/*
 * Registers collaboration types with an Autofac container. Types registered under only their own
 * type get a new instance on each resolve. A few types are exposed through their interfaces
 * instead. The local settings store and the settings provider are single shared instances.
 */
using Autofac;
using Eltador.ViewModels.Collaboration.Bcf;

namespace Eltador.ViewModels.Collaboration
{
    public sealed class CollaborationModule : Module
    {

        protected override void Load(ContainerBuilder builder)
        {
            builder.RegisterType<BimTrackAuthenticator>();
            // AsImplementedInterfaces alone means this type can be resolved through its interfaces
            // but not by its concrete type.
            builder.RegisterType<CollaborationComponentsMixedFactory>().AsImplementedInterfaces();
            builder.RegisterType<CollaborationImageProvider>().AsImplementedInterfaces();
            builder.RegisterType<CollaborationIssueCameraAdapter>();
            builder.RegisterType<CollaborationIssueConverter>();
            builder.RegisterType<CollaborationIssuesSerializer>().AsSelfAndImplementedInterfaces();
            builder.RegisterType<CollaborationIssueViewModel>();
            // SingleInstance shares one store per container, so every consumer uses the same base
            // path.
            builder.RegisterType<CollaborationLocalSettingsStore>().AsSelf().SingleInstance();
            builder.RegisterType<CollaborationPanelViewModel>();
            // Resolvable only as ICollaborationSettingsProvider, and shared for the container's
            // lifetime.
            builder.RegisterType<CollaborationSettingsProvider>().As<ICollaborationSettingsProvider>()
                .SingleInstance();
            builder.RegisterType<CollaborationSettingsViewModel>();
            builder.RegisterType<DummyCollaborationAuthenticator>();
            builder.RegisterType<EmbeddedCollaborationIssuesProviderFactory>().AsImplementedInterfaces();
            builder.RegisterType<ProjectSelectViewModel>();
            builder.RegisterType<RendererIssuesManager>();
            builder.RegisterType<BcfImporterExporter>();
            builder.RegisterType<BcfSerializer>();
        }
    }
}
