// Replacement for the maker's library Eltador.Getters: IProgress<double>.CreateRange, a sub-progress mapped onto a part of a parent progress.
namespace Eltador.Getters
{
    public static class ProgressExtensions
    {
        /// <summary>
        /// Returns a progress whose reports of 0..1 are passed on to <paramref name="progress"/> as
        /// <paramref name="from"/>..<paramref name="to"/>.
        /// </summary>
        public static IProgress<double> CreateRange(this IProgress<double>? progress, double from, double to)
            => new RangeProgress(progress, from, to);

        private sealed class RangeProgress(IProgress<double>? parent, double from, double to) : IProgress<double>
        {
            public void Report(double value) => parent?.Report(from + (to - from) * Math.Clamp(value, 0, 1));
        }
    }
}
