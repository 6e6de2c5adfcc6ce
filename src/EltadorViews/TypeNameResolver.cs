/*
 * Resolves an object type, type name and version to a concrete type through a private
 * TypeRepository. InitializeLocalRepository must run first, and only once, because a duplicate
 * registration throws.
 */
using System;

namespace Eltador.ViewModels.EltadorViews
{
    public class TypeNameResolver : ITypeNameResolver
    {
        public bool TryResolve(Type objectType, string typeName, int version, out Type type)
        {
            return _repository.TryGetType(objectType, typeName, version, out type);
        }

        public void InitializeLocalRepository()
        {
            // Each type is registered under itself as the base type, keyed by its own TypeName and
            // Version.
            _repository.Add<PresetSettingsSource, PresetSettingsSource>();
            _repository.Add<ViewReference, ViewReference>();
            _repository.Add<FavoriteState, FavoriteState>();
            _repository.Add<LightPresetSource, LightPresetSource>();
        }

        readonly TypeRepository _repository = new TypeRepository();
    }
}
