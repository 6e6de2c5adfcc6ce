/*
 * Compares floating-point values within an epsilon tolerance supplied to the constructor. The
 * non-generic IEqualityComparer members cast their object arguments to TValue and call the typed
 * overloads.
 */
using System.Collections;
using System.Collections.Generic;
using System.Numerics;

namespace Eltador.ViewModels;

public partial class NearEqualComparer<TValue>(TValue epsilon) : IEqualityComparer<TValue>, IEqualityComparer
    where TValue : struct, IFloatingPoint<TValue>
{
    private readonly TValue _epsilon = epsilon;

    public int GetHashCode(TValue value)
    {
        return value.GetHashCode();
    }

    bool IEqualityComparer.Equals(object? left, object? right) => Equals((TValue)left!, (TValue)right!);

    int IEqualityComparer.GetHashCode(object value) => GetHashCode((TValue)value);
}
