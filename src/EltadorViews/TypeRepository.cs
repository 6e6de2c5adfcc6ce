/*
 * Maps a key made of base type, TypeName and Version to a registered concrete type. Tuple keys
 * compare by value, so a lookup with equal parts finds the entry.
 */
using System;
using System.Collections.Generic;

namespace Eltador.ViewModels.EltadorViews
{
    public class TypeRepository
    {
        public void Add<TBase, TDerived>()
            where TBase : IVersionableData
            where TDerived : TBase, new()
        {
            // TypeName and Version are instance properties, so a throwaway instance is created
            // just to read them.
            var obj = new TDerived();

            var typeName = obj.TypeName;
            var version = obj.Version;
            var key = Tuple.Create(typeof(TBase), typeName, version);

            // Dictionary.Add throws ArgumentException if the same key is registered twice.
            _registeredTypes.Add(key, typeof(TDerived));
        }

        public bool TryGetType(Type objectType, string typeName, int version, out Type type)
        {
            var key = Tuple.Create(objectType, typeName, version);
            return _registeredTypes.TryGetValue(key, out type);
        }

        public void MergeWith(TypeRepository other)
        {
            // Unlike Add, merging overwrites an existing key with the entry from other.
            foreach (var entry in other._registeredTypes)
            {
                _registeredTypes[entry.Key] = entry.Value;
            }
        }

        readonly Dictionary<Tuple<Type, string, int>, Type> _registeredTypes = new Dictionary<Tuple<Type, string, int>, Type>();
    }
}
