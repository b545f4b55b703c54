/*
 * Value object pairing a type with an id, both required to be non-empty. Equality ignores case for
 * both parts, using ordinal comparison. GetHashCode lowercases both parts before hashing, in line
 * with that comparison.
 */
using System;
using Dalledor.Verify;

namespace Recar2.Protection
{
    public sealed class Signature : IEquatable<Signature>
    {
        public string Type { get; }

        public string Id { get; }

        public Signature(string type, string id)
        {
            Argument.IsNeitherNullNorEmpty(type, nameof(type));
            Argument.IsNeitherNullNorEmpty(id, nameof(id));

            Type = type;
            Id = id;
        }

        public bool Equals(Signature other)
        {
            if (ReferenceEquals(other, null))
            {
                return false;
            }
            if (ReferenceEquals(this, other))
            {
                return true;
            }
            // For example, ("Dongle", "ABC") equals ("DONGLE", "abc").
            return string.Equals(Type, other.Type, StringComparison.OrdinalIgnoreCase) && string.Equals(Id, other.Id, StringComparison.OrdinalIgnoreCase);
        }

        public override bool Equals(object obj)
        {
            if (ReferenceEquals(obj, null))
            {
                return false;
            }
            if (ReferenceEquals(this, obj))
            {
                return true;
            }
            var other = obj as Signature;
            // The as cast yields null for any object that is not a Signature, which makes the
            // result false.
            return !ReferenceEquals(other, null) && Equals(other);
        }

        public override int GetHashCode()
        {
            // Multiplying the type hash by 397 before the XOR keeps signatures with swapped type
            // and id from getting the same hash.
            return ((Type != null ? Type.ToLower().GetHashCode() : 0) * 397) ^ (Id != null ? Id.ToLower().GetHashCode() : 0);
        }

        public override string ToString()
        {
            return $"Type: {Type}, Id: {Id}";
        }
    }
}
