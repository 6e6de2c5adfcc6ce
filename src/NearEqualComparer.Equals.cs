using System.Numerics;

namespace Eltador.ViewModels;

public partial class NearEqualComparer<TValue>
{
    /// <summary>
    /// Two values are equal when they differ by at most the epsilon given to the constructor.
    /// </summary>
    public bool Equals(TValue left, TValue right)
    {
        return TValue.Abs(left - right) <= _epsilon;
    }
}
