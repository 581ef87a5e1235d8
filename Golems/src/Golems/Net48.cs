// Members that the code calls on .NET 8 and that net48 and the packages referenced by the
// project file lack, as C# 14 static extension members so that the call sites stay as they are.

using System.Numerics;
using System.Runtime.CompilerServices;

namespace Golems;

internal static class Net48
{
    extension(int)
    {
        public static int Min(int x, int y) => Math.Min(x, y);
        public static int Max(int x, int y) => Math.Max(x, y);
        public static int Abs(int value) => Math.Abs(value);
        public static int Clamp(int value, int min, int max) => Math.Clamp(value, min, max);
    }

    extension(BinaryWriter writer)
    {
        public void Write(ReadOnlySpan<byte> buffer) => writer.Write(buffer.ToArray());
    }

    extension(float)
    {
        public static float Round(float x) => MathF.Round(x);
        public static float SinPi(float x) => MathF.Sin(x * MathF.PI);
    }

    extension<T>(Span<T> span)
    {
        /// <summary>
        /// Compares with Equals, also for types that do not implement IEquatable.
        /// </summary>
        public bool SequenceEqual(ReadOnlySpan<T> other, IEqualityComparer<T>? comparer = null)
        {
            if (span.Length != other.Length)
            {
                return false;
            }

            comparer ??= EqualityComparer<T>.Default;

            for (var i = 0; i < span.Length; i++)
            {
                if (!comparer.Equals(span[i], other[i]))
                {
                    return false;
                }
            }

            return true;
        }
    }

    extension(FolderBrowserDialog dialog)
    {
        /// <summary>
        /// The net48 dialog keeps its own title and shows the description inside, so there is
        /// nothing to switch.
        /// </summary>
        public bool UseDescriptionForTitle
        {
            get => false;
            set { }
        }
    }

    extension(GC)
    {
        // Callers pin the array with a GCHandle right after, so the flag needs no runtime support.
        public static T[] AllocateArray<T>(int length, bool pinned = false) => new T[length];
    }

    extension<T>(ReadOnlySpan<T> span) where T : IEquatable<T>
    {
        public ReadOnlySpan<T> Trim(ReadOnlySpan<T> trimElements)
        {
            var start = 0;
            var end = span.Length;
            while (start < end && trimElements.IndexOf(span[start]) >= 0)
                start++;
            while (end > start && trimElements.IndexOf(span[end - 1]) >= 0)
                end--;
            return span[start..end];
        }
    }

    extension(nint)
    {
        public static nint Zero => IntPtr.Zero;
    }

    extension(Volatile)
    {
        public static bool Read(in bool location) => Volatile.Read(ref Unsafe.AsRef(in location));
        public static byte Read(in byte location) => Volatile.Read(ref Unsafe.AsRef(in location));
        public static ulong Read(in ulong location) => Volatile.Read(ref Unsafe.AsRef(in location));
    }

    extension(Interlocked)
    {
        public static ulong CompareExchange(ref ulong location, ulong value, ulong comparand) =>
            (ulong)Interlocked.CompareExchange(ref Unsafe.As<ulong, long>(ref location), (long)value, (long)comparand);
    }

    extension(BitOperations)
    {
        public static int LeadingZeroCount(ulong value)
        {
            int count = 0;
            for (ulong bit = 1UL << 63; bit != 0 && (value & bit) == 0; bit >>= 1) count++;
            return count;
        }
    }
}

/// <summary>
/// A set of values to look for, as .NET 8 has it; a plain array search serves the few values here.
/// </summary>
internal static class SearchValues
{
    public static SearchValues<char> Create(ReadOnlySpan<char> values) => new(values.ToArray());
}

internal sealed class SearchValues<T>(T[] values)
{
    public bool Contains(T value) => Array.IndexOf(values, value) >= 0;
}
