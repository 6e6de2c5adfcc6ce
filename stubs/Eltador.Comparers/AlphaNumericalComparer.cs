// Replacement for the maker's library Eltador.Comparers: AlphaNumericalComparer, a culture-aware "natural" string order (digit runs compare by number).
using System.Globalization;

namespace Eltador.Comparers
{
    public sealed class AlphaNumericalComparer : IComparer<string?>, IComparer<object?>, System.Collections.IComparer
    {
        private readonly CompareInfo _compareInfo;
        private readonly CompareOptions _options;

        /// <param name="culture">Culture whose rules order the text parts.</param>
        /// <param name="ignoreCase">Whether letter case is ignored.</param>
        public AlphaNumericalComparer(CultureInfo culture, bool ignoreCase = false)
        {
            _compareInfo = (culture ?? CultureInfo.InvariantCulture).CompareInfo;
            _options = ignoreCase ? CompareOptions.IgnoreCase : CompareOptions.None;
        }

        public int Compare(string? x, string? y)
        {
            if (ReferenceEquals(x, y)) return 0;
            if (x is null) return -1;
            if (y is null) return 1;
            int ix = 0, iy = 0;
            while (ix < x.Length && iy < y.Length)
            {
                if (char.IsDigit(x[ix]) && char.IsDigit(y[iy]))
                {
                    int sx = ix, sy = iy;
                    while (ix < x.Length && char.IsDigit(x[ix])) ix++;
                    while (iy < y.Length && char.IsDigit(y[iy])) iy++;
                    var dx = x.AsSpan(sx, ix - sx).TrimStart('0');
                    var dy = y.AsSpan(sy, iy - sy).TrimStart('0');
                    if (dx.Length != dy.Length) return dx.Length.CompareTo(dy.Length);
                    var c = dx.SequenceCompareTo(dy);
                    if (c != 0) return Math.Sign(c);
                    // equal numbers: fewer leading zeros first
                    var lz = (ix - sx).CompareTo(iy - sy);
                    if (lz != 0) return lz;
                }
                else
                {
                    int sx = ix, sy = iy;
                    while (ix < x.Length && !char.IsDigit(x[ix])) ix++;
                    while (iy < y.Length && !char.IsDigit(y[iy])) iy++;
                    var c = _compareInfo.Compare(x, sx, ix - sx, y, sy, iy - sy, _options);
                    if (c != 0) return c;
                }
            }
            return (x.Length - ix).CompareTo(y.Length - iy);
        }

        public int Compare(object? x, object? y) => Compare(x?.ToString(), y?.ToString());
    }
}
