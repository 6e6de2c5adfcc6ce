/*
 * Identifies a preset by Id and Name, but equality, inequality and hashing all depend on Id alone.
 */
using System;

namespace Eltador.EltadorSettings
{
    /// <summary>
    /// References a saved Eltador preset.
    /// </summary>
    public struct PresetReference : IEquatable<PresetReference>
    {
        public Guid Id { get; }
        /// <summary>
        /// Name can still be set and plays no part in equality or hashing, so two references with
        /// the same Id and different names compare equal.
        /// </summary>
        public string Name { get; set; }

        public PresetReference(Guid id, string name)
        {
            Id = id;
            Name = name;
        }

        public override bool Equals(object obj)
        {
            if (!(obj is PresetReference reference))
            {
                return false;
            }
            return this == reference;
        }

        public bool Equals(PresetReference other)
        {
            return this == other;
        }

        /// <summary>
        /// Hashes Id only, matching the == operator, so lookups in dictionaries and sets ignore
        /// Name.
        /// </summary>
        public override int GetHashCode()
        {
            return Id.GetHashCode();
        }

        public static bool operator ==(PresetReference left, PresetReference right)
        {
            return left.Id == right.Id;
        }

        public static bool operator !=(PresetReference left, PresetReference right)
        {
            return !(left == right);
        }
    }
}
