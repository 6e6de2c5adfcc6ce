// Replacement for the maker's base library (namespace Eltador): dictionary and collection helpers (GetOrAdd, AddOrUpdate, AddRange) and angle extensions on numbers.
namespace Eltador
{
    public static class DictionaryExtensions
    {
        /// <summary>The value of the key; when the key is missing, the factory's value is added and returned.</summary>
        public static TValue GetOrAdd<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key, Func<TKey, TValue> valueFactory)
        {
            if (dictionary.TryGetValue(key, out var value))
                return value;
            value = valueFactory(key);
            dictionary.Add(key, value);
            return value;
        }

        /// <summary>Adds the factory's value for a missing key, or replaces the value by the update of the existing one; returns the stored value.</summary>
        public static TValue AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key,
            Func<TKey, TValue> addValueFactory, Func<TKey, TValue, TValue> updateValueFactory)
        {
            var value = dictionary.TryGetValue(key, out var existing) ? updateValueFactory(key, existing) : addValueFactory(key);
            dictionary[key] = value;
            return value;
        }

        /// <summary>Adds <paramref name="addValue"/> for a missing key, or replaces the value by the update of the existing one; returns the stored value.</summary>
        public static TValue AddOrUpdate<TKey, TValue>(this IDictionary<TKey, TValue> dictionary, TKey key,
            TValue addValue, Func<TKey, TValue, TValue> updateValueFactory)
            => dictionary.AddOrUpdate(key, _ => addValue, updateValueFactory);
    }

    public static class EltadorCollectionExtensions
    {
        /// <summary>Adds every item to the collection (for sets, items already present are skipped).</summary>
        public static void AddRange<T>(this ICollection<T> collection, IEnumerable<T> items)
        {
            if (collection is null) throw new ArgumentNullException(nameof(collection));
            if (items is null) throw new ArgumentNullException(nameof(items));
            if (collection is List<T> list)
            {
                list.AddRange(items);
                return;
            }
            foreach (var item in items)
                collection.Add(item);
        }
    }

    public static class AngleExtensions
    {
        public static double DegreeToRadian(this double degrees) => Calculator.DegreeToRadian(degrees);

        public static float DegreeToRadian(this float degrees) => Calculator.DegreeToRadian(degrees);

        public static double RadianToDegree(this double radians) => Calculator.RadianToDegree(radians);

        public static float RadianToDegree(this float radians) => Calculator.RadianToDegree(radians);

        /// <summary>The angle in degrees brought into [0, 360).</summary>
        public static double NormalizeDegree(this double degrees) => Calculator.NormalizeDegree(degrees);

        /// <inheritdoc cref="NormalizeDegree(double)"/>
        public static float NormalizeDegree(this float degrees) => (float)Calculator.NormalizeDegree(degrees);
    }
}
