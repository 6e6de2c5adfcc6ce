using Autofac;
using Autofac.Core;
using Eltador.Host;
using Eltador.RendererApi;
using Eltador.ViewModels.Renderer;
using Xunit;

namespace Eltador.ViewModels.Tests.Start;

public sealed class ContainerTests : IDisposable
{
    private readonly string _root = Directory.CreateTempSubdirectory("eltador-start-").FullName;

    public void Dispose() => Directory.Delete(_root, true);

    [Fact]
    public async Task ResolvesEveryServiceThatTheModulesAndTheBootstrapperRegister()
    {
        using IContainer container = ExampleHost.CreateContainer(_root);
        var dispatcher = container.Resolve<HostDispatcher>();
        container.Resolve<EltadorInstance>().Start();
        await dispatcher.RunAsync(() => container.Resolve<RendererWindowViewModel>().StartCadRenderingSessionAsync(Task.CompletedTask));

        // What ViewModelsModule registers, and every registration that is not the assembly scan's plain
        // "the type as itself and its interfaces, a new one each time" (those are the explicit ones of the
        // Bootstrapper, of the modules and of the host).
        var moduleBuilder = new ContainerBuilder();
        moduleBuilder.RegisterModule<ViewModelsModule>();
        using IContainer moduleOnly = moduleBuilder.Build();
        var services = moduleOnly.ComponentRegistry.Registrations.SelectMany(r => r.Services).OfType<TypedService>()
            .Concat(container.ComponentRegistry.Registrations.Where(r => !IsPlainScan(r)).SelectMany(r => r.Services).OfType<TypedService>())
            .Where(s => !IsMadeWithArguments(container, s))
            .Where(s => !s.ServiceType.ContainsGenericParameters)
            .Distinct()
            .ToList();

        var failures = new List<string>();
        dispatcher.Invoke(() =>
        {
            using ILifetimeScope scope = container.BeginLifetimeScope();
            foreach (TypedService service in services)
            {
                try
                {
                    scope.ResolveService(service);
                }
                catch (DependencyResolutionException e)
                {
                    failures.Add($"{service.ServiceType.FullName}: {e.InnerException?.Message ?? e.Message}");
                }
            }
        });

        // Every class that the container gives for an interface of the library, the assembly scan's ones too, finds the
        // interfaces and abstract classes of the library that it asks for.
        failures.AddRange(container.ComponentRegistry.Registrations
            .Where(r => r.Activator is Autofac.Core.Activators.Reflection.ReflectionActivator && !IsMadeWithArguments(container, r, []))
            .Where(r => r.Services.OfType<TypedService>()
                .Any(s => s.ServiceType.IsInterface && s.ServiceType.Assembly == typeof(ViewModelsModule).Assembly))
            .SelectMany(r => r.Activator.LimitType.GetConstructors().SelectMany(c => c.GetParameters()), (r, p) => (r.Activator.LimitType, p))
            .Where(x => !x.p.HasDefaultValue && IsUnregisteredService(container, x.p.ParameterType))
            .Select(x => $"{x.LimitType.FullName}: nothing registers {x.p.ParameterType.FullName}")
            .Distinct());

        Assert.True(services.Count > 100);
        Assert.True(failures.Count == 0, string.Join(Environment.NewLine, failures));
    }

    // A type whose every constructor takes a value that the program hands in itself is made by its factory with those
    // arguments, not resolved on its own. Such a value is of a type that nothing registers and that is not a service of
    // the library (an id, a CAD document, view or element, a callback), or of a plain class that only the assembly scan
    // picks up and that is itself made with arguments (an issue, a view item).
    private static bool IsMadeWithArguments(IContainer container, TypedService service)
    {
        container.ComponentRegistry.TryGetRegistration(service, out IComponentRegistration? registration);
        return IsMadeWithArguments(container, registration!, []);
    }

    private static bool IsMadeWithArguments(IContainer container, IComponentRegistration registration, HashSet<Type> visiting)
    {
        Type type = registration.Activator.LimitType;
        if (registration.Activator is not Autofac.Core.Activators.Reflection.ReflectionActivator || type.GetConstructors().Length == 0)
        {
            return false;
        }

        if (!visiting.Add(type))
        {
            return true;
        }

        bool result = type.GetConstructors().All(c => c.GetParameters().Any(p => !p.HasDefaultValue && IsArgument(container, p.ParameterType, visiting)));
        visiting.Remove(type);
        return result;
    }

    private static bool IsArgument(IContainer container, Type type, HashSet<Type> visiting)
    {
        if (type.IsGenericType && type.GetGenericTypeDefinition() is var definition &&
            (definition == typeof(Func<>) || definition == typeof(Lazy<>) || definition == typeof(IEnumerable<>)))
        {
            return false;
        }

        var registrations = container.ComponentRegistry.RegistrationsFor(new TypedService(type)).ToList();
        return registrations.Count == 0
            ? !IsUnregisteredService(container, type)
            : registrations.All(r => IsPlainScan(r) && IsMadeWithArguments(container, r, visiting));
    }

    // An interface or abstract class of the library is a service that the program must register, never an argument.
    private static bool IsUnregisteredService(IContainer container, Type type) =>
        type.IsAbstract && type.Assembly == typeof(ViewModelsModule).Assembly && !container.ComponentRegistry.IsRegistered(new TypedService(type));

    // The assembly scan's kind of registration: a class of the library as itself (and its interfaces), a new one each time.
    private static bool IsPlainScan(IComponentRegistration registration) =>
        registration.Activator.LimitType.Assembly == typeof(ViewModelsModule).Assembly
        && registration.Sharing == InstanceSharing.None
        && registration.Services.OfType<TypedService>().Any(s => s.ServiceType == registration.Activator.LimitType);
}
