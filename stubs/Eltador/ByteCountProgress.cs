// Replacement for the maker's base library (namespace Eltador): ByteCountProgress, progress of a transfer in bytes.
namespace Eltador
{
    public readonly record struct ByteCountProgress(long CompletedLength, long TotalLength)
    {
        /// <summary>Completed fraction in [0, 1] (0 when the total is unknown).</summary>
        public double Fraction => TotalLength <= 0 ? 0 : Math.Clamp((double)CompletedLength / TotalLength, 0, 1);
    }
}
