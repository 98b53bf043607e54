using System;
using System.Runtime.CompilerServices;
using System.Runtime.InteropServices;

namespace RibbonCommands
{
	internal sealed class SpanHelper
	{
		/// <summary>Reinterprets the given location as a <see cref="T:System.ReadOnlySpan`1" />.</summary>
		internal static ReadOnlySpan<TTo> AsReadOnlySpan<TFrom, TTo>(in TFrom buffer, int length)
		{
			// Reads length elements of TTo starting at buffer's address. The caller must guarantee
			// that that many elements actually lie there.
			return MemoryMarshal.CreateReadOnlySpan<TTo>(ref Unsafe.As<TFrom, TTo>(ref Unsafe.AsRef<TFrom>(in buffer)), length);
		}

		/// <summary>Returns a reference to the element at a given offset from a reinterpreted base reference.</summary>
		internal static ref TTo ElementRef<TFrom, TTo>(ref TFrom source, int offset)
		{
			// The offset counts in TTo elements, not bytes or TFrom elements.
			return ref Unsafe.Add<TTo>(ref Unsafe.As<TFrom, TTo>(ref source), offset);
		}
	}
}
