/*
 * Reinterprets an array, or a jagged array, as ImmutableArray without copying, so later writes to
 * the source array show through the result.
 */
using System.Collections.Immutable;
using System.Runtime.CompilerServices;

namespace Golems;

internal static class ArrayExtensions
{
	public static ImmutableArray<T> UnsafeAsImmutable<T>(this T[] array)
	{
		return Unsafe.As<T[], ImmutableArray<T>>(ref array);
	}

	public static ImmutableArray<ImmutableArray<T>> UnsafeAsImmutable<T>(this T[][] array)
	{
		return Unsafe.As<T[][], ImmutableArray<ImmutableArray<T>>>(ref array);
	}
}
