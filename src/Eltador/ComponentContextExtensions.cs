/*
 * Adds Autofac helpers that resolve into out parameters; ResolveOptional returns whether a
 * component was found, leaving target null otherwise.
 */
using System.Diagnostics.CodeAnalysis;
using Autofac;

namespace Eltador;

public static class ComponentContextExtensions
{
	public static void Resolve<T>(this IComponentContext context, out T target) => target = context.Resolve<T>();

	public static bool ResolveOptional<T>(this IComponentContext context, [MaybeNullWhen(false)] out T target) where T : class => (target = context.ResolveOptional<T>()) != null;
}
