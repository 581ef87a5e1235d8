/*
 * Gives a byte pointer a distinct type for interop, converting implicitly to and from byte* so it
 * can stand in for the pointer directly.
 */
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    /// <summary>
    /// This wraps a pointer to an 8-bit string. Equality compares addresses, not text.
    /// </summary>
    [DebuggerDisplay("{Value}")]
    internal readonly unsafe struct PSTR : IEquatable<PSTR>
    {
        /// <summary>
        /// The struct never reads through, checks or frees this pointer.
        /// </summary>
        internal readonly byte* Value;

        internal PSTR(byte* value)
        {
            Value = value;
        }

        public static implicit operator byte*(PSTR value)
        {
            return value.Value;
        }

        public static implicit operator PSTR(byte* value)
        {
            return new PSTR(value);
        }

        public static bool operator ==(PSTR left, PSTR right)
        {
            return left.Value == right.Value;
        }

        public static bool operator !=(PSTR left, PSTR right)
        {
            return !(left == right);
        }

        public bool Equals(PSTR other)
        {
            return Value == other.Value;
        }

        /// <summary>
        /// A null argument or a boxed value of another type gives false instead of throwing.
        /// </summary>
        public override bool Equals(object obj)
        {
            if (obj is PSTR other)
            {
                return Equals(other);
            }

            return false;
        }

        public override int GetHashCode()
        {
            // Hashing the address matches Equals, so two wrappers of the same pointer always hash
            // alike.
            return ((nint)Value).GetHashCode();
        }
    }
}
