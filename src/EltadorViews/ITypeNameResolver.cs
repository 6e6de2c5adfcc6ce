/*
 * Resolves a type name and version to a Type, which is non-null when the method returns true.
 */
using System;
using System.Diagnostics.CodeAnalysis;

namespace Eltador.ViewModels.EltadorViews;

public interface ITypeNameResolver
{
    bool TryResolve(Type objectType, string typeName, int version, [NotNullWhen(true)] out Type? type);
}
