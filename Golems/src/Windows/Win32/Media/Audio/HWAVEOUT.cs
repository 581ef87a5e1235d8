/*
 * Keeps waveOut device handles distinct from other native integers: a handle converts to nint
 * implicitly but back only by explicit cast, and equality and hashing use the raw value.
 */
using System;
using System.Diagnostics;

namespace Windows.Win32.Media.Audio
{
    [DebuggerDisplay("{Value}")]
    internal readonly struct HWAVEOUT : IEquatable<HWAVEOUT>
    {
        /// <summary>
        /// Zero is not an open device; WaveOutSafeHandle treats a zero value as invalid.
        /// </summary>
        internal readonly nint Value;

        internal HWAVEOUT(nint value)
        {
            Value = value;
        }

        public static implicit operator nint(HWAVEOUT value)
        {
            return value.Value;
        }

        public static explicit operator HWAVEOUT(nint value)
        {
            return new HWAVEOUT(value);
        }

        /// <summary>
        /// Compares raw handle values, so two wrappers of the same device are equal.
        /// </summary>
        public static bool operator ==(HWAVEOUT left, HWAVEOUT right)
        {
            return left.Value == right.Value;
        }

        public static bool operator !=(HWAVEOUT left, HWAVEOUT right)
        {
            return !(left == right);
        }

        public bool Equals(HWAVEOUT other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (obj is HWAVEOUT other)
            {
                return Equals(other);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return Value.GetHashCode();
        }
    }
}
