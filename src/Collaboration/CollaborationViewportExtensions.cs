using System;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;

namespace Eltador.ViewModels.Collaboration
{
    /// <summary>
    /// Extension methods for dealing with <see cref="IViewport" /> instances.
    /// </summary>
    public static class CollaborationViewportExtensions
    {
        /// <summary>
        /// Returns all resource GUIDs from the provided issue's properties.
        /// </summary>
        public static IEnumerable<Guid> GetResourceGuids<T>(this T issue) where T : Collaboration.IViewport
        {
            // Only Guid properties tagged ResourceGuid on IViewport count; empty GUIDs mean no
            // resource and are skipped.
            return GetResourceProperties()
                .Select(pi => (Guid)pi.GetValue(issue)!)
                .Where(g => g != default);
        }

        /// <summary>
        /// Returns method wrappers that can be used to update the issue's resources.
        /// The method arguments are Tuples:
        /// - parameter 1: action to invoke to set the new resource GUID
        /// - parameter 2: the old resource GUID (or <see cref="Guid.Empty" /> if there was no old resource GUID).
        /// - parameter 3: the new resource's GUID (or <see cref="Guid.Empty" /> if there is no new resource).
        /// </summary>
        public static IEnumerable<Tuple<Action<Guid>, Guid, Guid>> GetResourceUpdateMethods<T>(
            this T issue,
            T? oldIssue
        ) where T : Collaboration.IViewport
        {
            // Yields one entry per resource property even when old and new are equal, so callers
            // decide what changed.
            foreach (var resourceProp in GetResourceProperties())
            {
                // Without an old issue every old resource is Guid.Empty, so everything looks new.
                var oldResource = oldIssue != null ? (Guid)resourceProp.GetValue(oldIssue)! : default;
                var newResource = (Guid)resourceProp.GetValue(issue)!;
                // The setter closes over this issue and this property, and writes to the new issue
                // only.
                yield return Tuple.Create<Action<Guid>, Guid, Guid>(
                    guid => resourceProp.SetValue(issue, guid),
                    oldResource, 
                    newResource
                );
            }
        }

        private static IEnumerable<PropertyInfo> GetResourceProperties()
        {
            // Reads IViewport's declared properties, not T's, so resource properties added only on
            // implementing types are ignored.
            return typeof(IViewport).GetProperties()
                .Where(p => p.PropertyType == typeof(Guid) &&
                            p.GetCustomAttribute<ResourceGuidAttribute>() != null);
        }

        /// <summary>
        /// Copies all public properties (i.e. where CanWrite is set to true) from <paramref name="other">the specified instance</paramref>.
        /// This includes non-virtual properties defined in child classes of <typeparamref name="T"/>.
        /// </summary>
        public static void CopyFrom<T>(this T viewport, T other) where T : IViewport
        {
            // Just copying properties isn't perfect since there might be child classes defining non-public setters for more properties
            // But that should be fine, since:
            // - We don't (yet) know about properties from other viewport types
            // - Doing this through an interface is really hard, since viewport properties are transferred almost with full type information
            //     (IViewport specifies interface type) + we'd not just need to transport the caller type (which we could because it's inferred as an argument)
            //     we'd also need to transport the type of other, which we currently don't do at all.
            foreach (var prop in typeof(T).GetProperties().Where(p => p.SetMethod?.IsPublic ?? false))
                prop.SetValue(viewport, prop.GetValue(other));
        }
    }
}
