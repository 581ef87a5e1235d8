/*
 * Wraps a pointer to a null-terminated UTF-16 string for interop, as used for the buffer argument
 * of waveOutGetErrorText; equality and hashing compare addresses, not text.
 */
using System;
using System.Diagnostics;

namespace Windows.Win32.Foundation
{
    [DebuggerDisplay("{Value}")]
    internal readonly unsafe struct PWSTR : IEquatable<PWSTR>
    {
        internal readonly char* Value;

        internal PWSTR(char* value)
        {
            Value = value;
        }

        public static implicit operator char*(PWSTR value)
        {
            return value.Value;
        }

        public static implicit operator PWSTR(char* value)
        {
            return new PWSTR(value);
        }

        public static bool operator ==(PWSTR left, PWSTR right)
        {
            return left.Value == right.Value;
        }

        public static bool operator !=(PWSTR left, PWSTR right)
        {
            return !(left == right);
        }

        public bool Equals(PWSTR other)
        {
            return Value == other.Value;
        }

        public override bool Equals(object obj)
        {
            if (obj is PWSTR other)
            {
                return Equals(other);
            }

            return false;
        }

        public override int GetHashCode()
        {
            return ((nint)Value).GetHashCode();
        }

        /// <summary>
        /// Counts chars up to the terminator on every call; a null pointer gives 0, and a length
        /// above int.MaxValue throws OverflowException from the checked cast.
        /// </summary>
        internal int Length
        {
            get
            {
                char* ptr = Value;
                if (ptr == default(PWSTR))
                {
                    return 0;
                }

                while (*ptr != 0)
                {
                    ptr++;
                }

                return checked((int)(ptr - Value));
            }
        }

        /// <summary>
        /// Returns null, not an empty string, for a null pointer; otherwise it copies up to the
        /// terminator.
        /// </summary>
        public override string ToString()
        {
            if (Value != default(PWSTR))
            {
                return new string(Value);
            }

            return null;
        }

        /// <summary>
        /// The span points into the native memory without copying, so it is valid only while that
        /// memory is; a null pointer gives an empty span.
        /// </summary>
        internal Span<char> AsSpan()
        {
            if (Value != default(PWSTR))
            {
                return new Span<char>(Value, Length);
            }

            return default(Span<char>);
        }
    }
}
